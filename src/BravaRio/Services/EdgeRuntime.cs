using System.IO;
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
using BravaRio.Core.Extensions;

namespace BravaRio.Services;

/// <summary>
/// Die Edge-Engine (WebView2) eines Profils: Umgebung, Profil-Einstellungen und die Erweiterungen
/// aus dem Katalog.
/// </summary>
public sealed class EdgeRuntime
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>Version of the installed runtime, or null when there is none.</summary>
    static readonly Lazy<string?> Version = new(() =>
    {
        try { return CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch { return null; }
    });
    static bool _failed;

    readonly BrowserEngine _engine;
    Task<CoreWebView2Environment>? _env;
    Task<CoreWebView2Controller>? _host;
    Task? _extensionsLoaded;
    TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public EdgeRuntime(BrowserEngine engine) => _engine = engine;

    /// <summary>The runtime is installed and has not failed to start in this run.</summary>
    public static bool IsAvailable => !_failed && !string.IsNullOrEmpty(Version.Value);

    public static void MarkFailed() => _failed = true;

    /// <summary>Adresse einer Seite aus dem Paket einer Erweiterung.</summary>
    public static string PageUrl(string id, string path) => $"chrome-extension://{id}/{path.TrimStart('/')}";

    /// <summary>The Edge data lives in the profile's work folder, so it is encrypted with the profile.</summary>
    string DataFolder => Path.Combine(_engine.Session.WorkDir, "Edge");

    /// <summary>One environment per run, shared by all Edge tabs.</summary>
    public Task<CoreWebView2Environment> GetEnvironmentAsync() => _env ??= CreateEnvironmentAsync();

    async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        var env = await CoreWebView2Environment.CreateAsync(null, DataFolder,
            new CoreWebView2EnvironmentOptions { AreBrowserExtensionsEnabled = true, Language = "de" });
        env.BrowserProcessExited += (_, _) => _exited.TrySetResult();
        return env;
    }

    public CoreWebView2ControllerOptions ControllerOptions(CoreWebView2Environment env, bool isPrivate)
    {
        // A new controller starts the browser process again if it had exited, so ShutdownAsync
        // must wait for the new process.
        if (_exited.Task.IsCompleted) _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var options = env.CreateCoreWebView2ControllerOptions();
        options.IsInPrivateModeEnabled = isPrivate;
        return options;
    }

    /// <summary>Passwords and form data are not stored, as in the Chromium engine.</summary>
    public void ApplyProfileSettings(CoreWebView2Profile profile)
    {
        profile.IsPasswordAutosaveEnabled = false;
        profile.IsGeneralAutofillEnabled = false;
    }

    /// <summary>
    /// Loads the enabled extensions of the catalog into the profile once per run. The work folder
    /// is written anew at every start, and the engine drops extensions whose files changed.
    /// </summary>
    public async Task OnTabReadyAsync(CoreWebView2 core, bool isPrivate)
    {
        if (isPrivate) return;
        await (_extensionsLoaded ??= LoadExtensionsAsync(core.Profile));
    }

    async Task LoadExtensionsAsync(CoreWebView2Profile profile)
    {
        var loaded = (await profile.GetBrowserExtensionsAsync()).ToDictionary(e => e.Id);
        foreach (var ext in _engine.Extensions.Items)
        {
            // One broken extension does not keep the others out.
            try
            {
                if (loaded.TryGetValue(ext.Id, out var have)) { if (have.IsEnabled != ext.Enabled) await have.EnableAsync(ext.Enabled); }
                else if (ext.Enabled) await profile.AddBrowserExtensionAsync(_engine.Extensions.FolderOf(ext));
            }
            catch (Exception ex) { App.Log(ex); }
        }
    }

    /// <summary>
    /// Without an open Edge tab, an invisible controller (HWND_MESSAGE) reaches the profile. It
    /// stays until ShutdownAsync.
    /// </summary>
    async Task<CoreWebView2Profile> ProfileAsync()
    {
        var env = await GetEnvironmentAsync();
        _host ??= env.CreateCoreWebView2ControllerAsync(new IntPtr(-3), ControllerOptions(env, false));
        return (await _host).CoreWebView2.Profile;
    }

    public async Task ClearBrowsingDataAsync(bool history, bool cookies, bool cache)
    {
        var kinds = (history ? CoreWebView2BrowsingDataKinds.BrowsingHistory : 0)
                    | (cookies ? CoreWebView2BrowsingDataKinds.AllSite : 0)
                    | (cache ? CoreWebView2BrowsingDataKinds.DiskCache : 0);
        // Without Edge data there is nothing to clear; a failure must not stop the Chromium part.
        if (kinds == 0 || !IsAvailable || !Directory.Exists(DataFolder)) return;
        try { await (await ProfileAsync()).ClearBrowsingDataAsync(kinds); }
        catch (Exception ex) { App.Log(ex); }
    }

    /// <summary>The session encrypts the work folder next, so the Edge processes must have let go of it.</summary>
    public async Task ShutdownAsync()
    {
        if (_env is not { IsCompletedSuccessfully: true }) return;
        if (_host is { IsCompletedSuccessfully: true }) _host.Result.Close();
        await Task.WhenAny(_exited.Task, Task.Delay(5000));
    }

    public async Task<InstalledExtension> InstallFromStoreAsync(string text)
    {
        var id = Crx.IdFromStoreInput(text)
                 ?? throw new CrxFormatException("Das ist weder die Adresse einer Erweiterung im Web Store noch ihre ID.");
        var data = await Http.GetByteArrayAsync(Crx.StoreDownloadUrl(id, int.Parse(Version.Value!.Split('.')[0])));
        var package = Crx.Parse(data);
        return await InstallAsync(folder => Crx.ExtractTo(package, folder), "Chrome Web Store");
    }

    public async Task<InstalledExtension> InstallFromFileAsync(string path)
    {
        var package = Crx.Parse(await File.ReadAllBytesAsync(path));
        return await InstallAsync(folder => Crx.ExtractTo(package, folder), "Datei");
    }

    public Task<InstalledExtension> InstallFromFolderAsync(string source)
    {
        // Checked before copying, so a wrong folder is not copied into the profile.
        ExtensionManifest.Read(source, "de");
        return InstallAsync(folder => CopyFolder(source, folder), "Ordner");
    }

    /// <summary>
    /// Fills a fresh folder under the catalog, adds it to the profile and records the ID the
    /// engine gives it (a package without a key gets its ID only there).
    /// </summary>
    async Task<InstalledExtension> InstallAsync(Action<string> fill, string source)
    {
        var catalog = _engine.Extensions;
        var name = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(catalog.Root, name);
        try
        {
            fill(folder);
            var added = await (await ProfileAsync()).AddBrowserExtensionAsync(folder);
            var ext = new InstalledExtension
            {
                Id = added.Id, Name = added.Name, Source = source, Folder = name,
                Version = ExtensionManifest.Read(folder, "de").Version,
            };
            // An update replaces the entry, and the old version's folder goes with it.
            catalog.Add(ext);
            return ext;
        }
        catch
        {
            try { Directory.Delete(folder, true); } catch { }
            throw;
        }
    }

    public async Task RemoveAsync(string id)
    {
        var profile = await ProfileAsync();
        foreach (var e in await profile.GetBrowserExtensionsAsync())
            if (e.Id == id) await e.RemoveAsync();
        _engine.Extensions.Remove(id);
    }

    public async Task SetEnabledAsync(string id, bool enabled)
    {
        var catalog = _engine.Extensions;
        catalog.SetEnabled(id, enabled);
        var profile = await ProfileAsync();
        var have = (await profile.GetBrowserExtensionsAsync()).FirstOrDefault(e => e.Id == id);
        if (have is not null) await have.EnableAsync(enabled);
        // A disabled extension is not loaded at start, so switching it on adds it.
        else if (enabled && catalog.Find(id) is { } ext) await profile.AddBrowserExtensionAsync(catalog.FolderOf(ext));
    }

    static void CopyFolder(string source, string target)
    {
        Directory.CreateDirectory(target);
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, dir)));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(target, Path.GetRelativePath(source, file)));
    }
}
