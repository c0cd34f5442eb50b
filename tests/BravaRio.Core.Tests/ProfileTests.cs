/*
 * Tests the encrypted profile vault and the profile store. A vault is made by writing files into a
 * work folder and saving that folder with a key derived from a password and a new header. Opening
 * needs the key derived again from the header stored in the vault file. The store tests create,
 * list and delete profile folders under their own root.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using BravaRio.Core.Profiles;

namespace BravaRio.Core.Tests;

public sealed class ProfileTests : IDisposable
{
    private const string Password = "geheim";
    private readonly string _dir = Directory.CreateTempSubdirectory("brava-profile").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Vault => Path.Combine(_dir, "daten.neoweb");
    private string Target => Path.Combine(_dir, "offen");

    /// <summary>Writes the files into a work folder and saves it as a vault with a low iteration count.</summary>
    private void SaveFolder(params (string Path, byte[] Data)[] files)
    {
        var source = Path.Combine(_dir, "arbeit");
        foreach (var (rel, data) in files)
        {
            var file = Path.Combine(source, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllBytes(file, data);
        }
        // A count of 10_000 keeps key derivation quick; the header theory shows that 9_999 is
        // refused, so this is the lowest count Read accepts.
        var header = ProfileVault.NewHeader(10_000);
        ProfileVault.Save(source, Vault, ProfileVault.DeriveKey(Password, header), header);
    }

    /// <summary>
    /// Reads the header back from the saved vault, so the derived key uses the vault's own
    /// parameters.
    /// </summary>
    private byte[] KeyFor(string password) => ProfileVault.DeriveKey(password, ProfileVault.ReadHeader(Vault));

    [Fact]
    public void Saved_folder_opens_again_without_caches_and_locks()
    {
        // A file that opens but fails to read, as a range locked by a running browser does, is left out.
        var unreadable = Path.Combine(_dir, "arbeit", "Default", "History");
        Directory.CreateDirectory(Path.GetDirectoryName(unreadable)!);
        // On Linux the link target opens but cannot be read from its start. Elsewhere no file is
        // created, and the History assertion holds either way.
        if (OperatingSystem.IsLinux())
            File.CreateSymbolicLink(unreadable, "/proc/self/mem");
        // A Cache folder and a LOCK file are put into the work folder so that their absence after
        // opening can be checked.
        SaveFolder(("Default/Bookmarks", "{}"u8.ToArray()), ("prefs.json", "[1]"u8.ToArray()),
            ("Default/Cache/data_0", [1, 2]), ("Default/LOCK", []));

        ProfileVault.Open(Vault, KeyFor(Password), Target);

        Assert.Equal("{}", File.ReadAllText(Path.Combine(Target, "Default", "Bookmarks")));
        Assert.Equal("[1]", File.ReadAllText(Path.Combine(Target, "prefs.json")));
        Assert.False(Directory.Exists(Path.Combine(Target, "Default", "Cache")));
        Assert.False(File.Exists(Path.Combine(Target, "Default", "LOCK")));
        Assert.False(File.Exists(Path.Combine(Target, "Default", "History")));
        // Neither the temporary archive in the target nor the .neu file beside the vault may
        // remain after saving and opening.
        Assert.False(File.Exists(Path.Combine(Target, ".profil.zip.tmp")));
        Assert.False(File.Exists(Vault + ".neu"));
    }

    [Fact]
    public void Wrong_password_is_refused_before_anything_is_unpacked()
    {
        SaveFolder(("prefs.json", "[1]"u8.ToArray()));
        var wrong = KeyFor("falsch");

        // The key is checked before any extraction, so a wrong key leaves the target without
        // files. CheckKey gives the same answer without opening.
        var ex = Assert.Throws<VaultAuthenticationException>(() => ProfileVault.Open(Vault, wrong, Target));
        Assert.Equal("Passwort falsch", ex.Message);
        Assert.False(File.Exists(Path.Combine(Target, "prefs.json")));
        Assert.False(ProfileVault.CheckKey(Vault, wrong));
        Assert.True(ProfileVault.CheckKey(Vault, KeyFor(Password)));
    }

    [Fact]
    public void Changed_or_cut_off_file_is_refused()
    {
        // Random data does not compress, so the vault holds a full first chunk and a final one.
        SaveFolder(("Default/History", RandomNumberGenerator.GetBytes(1_200_000)));
        var key = KeyFor(Password);
        var original = File.ReadAllBytes(Vault);

        var changed = (byte[])original.Clone();
        // Flipping one bit near the end makes the last chunk fail authentication.
        changed[^20] ^= 1;
        File.WriteAllBytes(Vault, changed);
        var ex = Assert.Throws<VaultAuthenticationException>(() => ProfileVault.Open(Vault, key, Target));
        Assert.Equal("Profildatei ist beschädigt oder manipuliert", ex.Message);

        // Cut after the first chunk: every remaining tag is valid, but the final chunk is missing.
        var firstChunk = VaultHeader.Size + 4 + BinaryPrimitives.ReadInt32LittleEndian(original.AsSpan(VaultHeader.Size)) + 16;
        File.WriteAllBytes(Vault, original[..firstChunk]);
        ex = Assert.Throws<VaultAuthenticationException>(() => ProfileVault.Open(Vault, key, Target));
        Assert.Equal("Profildatei ist unvollständig", ex.Message);
        // A truncated vault leaves no partially written file.
        Assert.False(File.Exists(Path.Combine(Target, "Default", "History")));
    }

    [Theory]
    [InlineData(0, 10_000)]
    [InlineData(-1, 9_999)]
    public void Header_with_foreign_magic_or_iteration_count_is_refused(int magicIndex, int iterations)
    {
        var bytes = ProfileVault.NewHeader(iterations).ToBytes();
        // Index 0 overwrites the first magic byte with X. Index -1 leaves the magic intact, so
        // only the iteration count below 10_000 is wrong.
        if (magicIndex >= 0) bytes[magicIndex] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => VaultHeader.Read(new MemoryStream(bytes)));
    }

    [Fact]
    public void Profiles_are_created_listed_and_deleted()
    {
        var store = new ProfileStore(Path.Combine(_dir, "profile"));
        Assert.Empty(store.List());

        // The id is lowercase, with the non-ASCII letter and the space of the trimmed name each
        // turned into a hyphen. The name keeps its letters and loses only its outer spaces.
        var work = store.Create(" Büro 2 ", ProfileProtection.Password);
        var home = store.Create("Büro 2", ProfileProtection.WindowsAccount);
        Assert.Equal(("b-ro-2", "Büro 2"), (work.Id, work.Name));
        // A second profile whose id would collide gets the suffix -2.
        Assert.Equal("b-ro-2-2", home.Id);
        // The last used profile comes first.
        work.LastUsedUtc = DateTime.UtcNow.AddMinutes(1);
        store.Save(work);
        var listed = store.List();
        // List puts the most recently used profile first and keeps each profile's protection.
        Assert.Equal(["b-ro-2", "b-ro-2-2"], listed.Select(p => p.Id));
        Assert.Equal(ProfileProtection.WindowsAccount, listed[1].Protection);

        store.Delete(work.Id);
        Assert.Equal(["b-ro-2-2"], store.List().Select(p => p.Id));
        // Delete also removes the profile's folder.
        Assert.False(Directory.Exists(store.DirOf(work.Id)));
    }

    [Fact]
    public void Folders_without_a_readable_profile_are_skipped()
    {
        var store = new ProfileStore(Path.Combine(_dir, "profile"));
        Directory.CreateDirectory(store.DirOf("leer"));
        Directory.CreateDirectory(store.DirOf("kaputt"));
        // Both an empty folder and one whose profil.json cannot be parsed are skipped by List.
        File.WriteAllText(Path.Combine(store.DirOf("kaputt"), "profil.json"), "{ kein json");

        var profile = store.Create("!!!", ProfileProtection.Password);
        // A name with no usable characters gives the id profil.
        Assert.Equal("profil", profile.Id);
        Assert.Equal(["profil"], store.List().Select(p => p.Id));
    }
}
