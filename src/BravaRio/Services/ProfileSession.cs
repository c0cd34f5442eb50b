using System.IO;
using System.Security.Cryptography;
using BravaRio.Core.Profiles;

namespace BravaRio.Services;

/// <summary>
/// An opened profile: its vault decrypted into a work folder while the program runs, held by an
/// exclusively opened lock file so that no second window opens it. The lock file holds a mark while
/// the session is open; Close clears it once the vault is saved.
/// </summary>
public sealed class ProfileSession
{
    public static ProfileStore Store { get; } = new(AppPaths.ProfilesDir);

    private readonly byte[] _key;
    private readonly VaultHeader _header;
    private readonly FileStream _lock;
    private readonly object _gate = new();
    private bool _closed;

    private ProfileSession(ProfileInfo info, byte[] key, VaultHeader header, FileStream lockFile, bool recovered)
    {
        Info = info;
        _key = key;
        _header = header;
        _lock = lockFile;
        Recovered = recovered;
        _lock.WriteByte(1);
        _lock.Flush(true);
        Directory.CreateDirectory(DataDir);
        Directory.CreateDirectory(CefDir);
    }

    public ProfileInfo Info { get; }
    public string WorkDir => WorkDirOf(Info.Id);
    public string DataDir => Path.Combine(WorkDir, "Daten");
    public string CefDir => Path.Combine(WorkDir, "Chromium");

    /// <summary>The work folder of a session that never closed was found and used instead of the vault.</summary>
    public bool Recovered { get; }

    public DateTime? LastSavedUtc { get; private set; }

    private static string WorkDirOf(string id) => Path.Combine(AppPaths.WorkRoot, id);
    private static string LockOf(string id) => Path.Combine(Store.DirOf(id), "sitzung.lock");

    /// <summary>IOException while another session holds the profile.</summary>
    private static FileStream Hold(string id) =>
        new(LockOf(id), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    public static bool IsInUse(string id)
    {
        if (!Directory.Exists(Store.DirOf(id))) return false;
        try
        {
            using var probe = Hold(id);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
    }

    public static ProfileSession Create(string name, ProfileProtection protection, string? password)
    {
        var info = Store.Create(name, protection);
        FileStream? held = null;
        try
        {
            held = Hold(info.Id);
            var header = ProfileVault.NewHeader();
            byte[] key;
            if (protection == ProfileProtection.Password)
            {
                key = ProfileVault.DeriveKey(password ?? throw new ArgumentNullException(nameof(password)), header);
            }
            else
            {
                key = RandomNumberGenerator.GetBytes(32);
                File.WriteAllBytes(Store.KeyFileOf(info.Id), ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
            }
            // A leftover work folder of a deleted profile with the same id must not pass into the new one.
            if (Directory.Exists(WorkDirOf(info.Id))) Directory.Delete(WorkDirOf(info.Id), true);
            ProfileVault.Save(WorkDirOf(info.Id), Store.VaultOf(info.Id), key, header);
            return new ProfileSession(info, key, header, held, recovered: false);
        }
        catch
        {
            held?.Dispose();
            Store.Delete(info.Id);
            throw;
        }
    }

    /// <summary>
    /// <paramref name="password"/> is null for a Windows-account profile. Throws
    /// VaultAuthenticationException for a wrong password, CryptographicException for another
    /// Windows account and IOException while the profile is in use.
    /// </summary>
    public static ProfileSession Open(ProfileInfo info, string? password)
    {
        var held = Hold(info.Id);
        try
        {
            var vault = Store.VaultOf(info.Id);
            var header = ProfileVault.ReadHeader(vault);
            var key = info.Protection == ProfileProtection.Password
                ? ProfileVault.DeriveKey(password ?? "", header)
                : ProtectedData.Unprotect(File.ReadAllBytes(Store.KeyFileOf(info.Id)), null, DataProtectionScope.CurrentUser);
            // Checked before a leftover is taken, so a crashed session never opens without its key.
            if (!ProfileVault.CheckKey(vault, key)) throw new VaultAuthenticationException("Passwort falsch");

            var work = WorkDirOf(info.Id);
            // The lock is ours, so a mark left in it belongs to a session that never closed, and its
            // work folder is newer than the vault. Without the mark, a folder still there is what a
            // clean Close could not delete.
            var recovered = held.Length > 0 && Directory.Exists(work) && Directory.EnumerateFileSystemEntries(work).Any();
            if (!recovered)
            {
                if (Directory.Exists(work)) Directory.Delete(work, true);
                try { ProfileVault.Open(vault, key, work); }
                catch
                {
                    if (Directory.Exists(work)) Directory.Delete(work, true);
                    throw;
                }
            }
            return new ProfileSession(info, key, header, held, recovered);
        }
        catch
        {
            held.Dispose();
            throw;
        }
    }

    /// <summary>Encrypts the work folder back into the vault.</summary>
    public void Save()
    {
        lock (_gate)
        {
            // After Close the work folder is gone; saving then would write an empty vault.
            if (_closed) return;
            ProfileVault.Save(WorkDir, Store.VaultOf(Info.Id), _key, _header);
            LastSavedUtc = DateTime.UtcNow;
        }
    }

    /// <summary>Saves, deletes the work folder, records the use and lets go of the profile.</summary>
    public void Close()
    {
        lock (_gate)
        {
            if (_closed) return;
            Save();
            _lock.SetLength(0);
            _lock.Flush(true);
            _closed = true;
            try { Directory.Delete(WorkDir, true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { App.Log(e); }
            Info.LastUsedUtc = DateTime.UtcNow;
            Store.Save(Info);
            _lock.Dispose();
        }
    }
}
