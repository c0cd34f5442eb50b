/*
 * Builds and holds the one browser engine for a profile session: Start loads the saved shields
 * settings, configures CEF with privacy-oriented switches and a custom scheme, initializes it,
 * publishes the instance as Current, then applies preferences and builds the filter engine. Tabs
 * ask EngineFor whether a URL runs in Chromium or in the Edge runtime, and private tabs share one
 * lazily created in-memory request context. Every shields change is written back through the
 * store's Changed event. Cookies are exported to a JSON file and imported again on request.
 * AutoSaveAsync and ShutdownAsync run the same persistence steps, and shutdown then also stops
 * Edge and CEF before closing the session.
 */
using System.IO;
using System.Net.Http;
using CefSharp;
using CefSharp.Enums;
using CefSharp.Wpf;
using BravaRio.Browser;
using BravaRio.Core.Filters;
using BravaRio.Core.Data;
using BravaRio.Core.Extensions;
using BravaRio.Core.Shields;


namespace BravaRio.Services;

public sealed class BrowserEngine
{
    public const string UserAgentProduct = "BravaRio";

    /// <summary>
    /// One shared client serves every filter list download: it sends no cookies, decompresses any
    /// supported encoding and gives up after 60 seconds.
    /// </summary>
    static readonly HttpClient Http = CreateHttp();

    private BrowserEngine(ProfileSession session)
    {
        Session = session;
        Data = new BrowserData(session.DataDir);
        // If the shields file does not exist yet, Deserialize receives null instead of file text.
        var store = ShieldsStore.Deserialize(File.Exists(Data.ShieldsFile) ? File.ReadAllText(Data.ShieldsFile) : null);
        Policy = new ShieldsPolicy(store);
        Filters = new FilterListManager(AppPaths.FiltersDir);
        // The handler is attached after Policy wraps the store, so each later store change
        // rewrites the shields file through SaveShields.
        store.Changed += SaveShields;
        Extensions = new ExtensionCatalog(session.DataDir);
        // Edge gets this instance directly because Current is only assigned later in Start, after
        // CEF has initialized.
        Edge = new EdgeRuntime(this);
    }

    public static BrowserEngine Current { get; private set; } = null!;
    public ProfileSession Session { get; }
    public BrowserData Data { get; }
    public ShieldsPolicy Policy { get; }
    public FilterListManager Filters { get; }
    public IRequestContext? PrivateContext { get; private set; }
    public ExtensionCatalog Extensions { get; }
    public EdgeRuntime Edge { get; }
    public int TotalBlocked;
    public FingerprintGuard Fingerprint { get; } = new();
    public DownloadManager Downloads { get; } = new();

    public Action<string>? OpenPrivateRequested;
    public Action<string>? SearchRequested;
    public event Action? FiltersReloaded;

    /// Meldet einmal pro Sitzung, dass Edge für Streaming-Seiten fehlt.
    public Action? EdgeMissing;
    /// <summary>
    /// The value stays 0 until the first notification. Interlocked.Exchange lets only one caller
    /// ever read 0, even when tabs on different threads report at the same time.
    /// </summary>
    int _edgeMissingShown;
    public void NotifyEdgeMissing(string url)
    {
        // The notice applies only when Edge is unavailable, the streaming-in-Edge preference is on
        // and the URL is a streaming site.
        if (EdgeRuntime.IsAvailable || !Data.Prefs.StreamingInEdge || !StreamingSites.IsStreaming(url))
            return;
        if (Interlocked.Exchange(ref _edgeMissingShown, 1) == 0)
            EdgeMissing?.Invoke();
    }
    /// <summary>
    /// The rules are checked in order and the first match wins. A "neo:" URL, or any URL while Edge
    /// is unavailable, goes to Chromium. A "chrome-extension:" URL goes to Edge, and a tab already
    /// in Edge stays there. For example, an https streaming URL goes to Edge when StreamingInEdge
    /// is on, even in a private tab. The extension rule, however, never moves private tabs.
    /// </summary>
    public TabEngine EngineFor(string url, bool isPrivate, TabEngine current)
    {
        if (url.StartsWith("neo:", StringComparison.OrdinalIgnoreCase) || !EdgeRuntime.IsAvailable)
            return TabEngine.Chromium;
        // chrome-extension:// gibt es nur im Edge-Profil, dorthin gehört auch die Seite.
        if (url.StartsWith("chrome-extension:", StringComparison.OrdinalIgnoreCase))
            return TabEngine.Edge;
        // Wer für eine Streaming-Seite Edge gestartet hat, bleibt drin.
        if (current == TabEngine.Edge) return TabEngine.Edge;
        // Other schemes, such as "about:blank" or "file:", stay in Chromium from here on.
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return TabEngine.Chromium;
        var p = Data.Prefs;
        if (p.StreamingInEdge && StreamingSites.IsStreaming(url)) return TabEngine.Edge;
        if (!isPrivate && p.EdgeTabsWithExtensions && Extensions.AnyEnabled) return TabEngine.Edge;
        return TabEngine.Chromium;
    }

    public static BrowserEngine Start(ProfileSession session)
    {
        var engine = new BrowserEngine(session);

        // Subprocesses relaunch this same executable. The user agent uses only the first word of
        // DisplayVersion, so "1.2 beta" yields "BravaRio/1.2 Chrome/" followed by the CEF Chromium
        // version.
        var settings = new CefSettings
        {
            BrowserSubprocessPath = Environment.ProcessPath!,   // Single-File-EXE
            RootCachePath = session.CefDir,
            CachePath = Path.Combine(session.CefDir, "Default"),
            PersistSessionCookies = true,
            Locale = "de",
            AcceptLanguageList = "de-DE,de,en-US,en",
            UserAgentProduct = UserAgentProduct + "/" + UpdateService.DisplayVersion.Split(' ')[0] + " Chrome/" + Cef.ChromiumVersion,
            LogSeverity = LogSeverity.Error,
            LogFile = Path.Combine(session.WorkDir, "cef.log"),
            BackgroundColor = Cef.ColorSetARGB(0xFF, 0xFF, 0xFF, 0xFF),
        };
        // Each of these switches is passed with the value "1".
        foreach (var sw in new[] {
            "disable-background-networking", "disable-component-update", "disable-domain-reliability",
            "no-pings", "disable-client-side-phishing-detection", "disable-sync", "no-default-browser-check",
            "no-first-run", "disable-breakpad", "disable-crash-reporter", "metrics-recording-only",
            "disable-default-apps", "safebrowsing-disable-auto-update", "disable-spell-checking-service" })
            settings.CefCommandLineArgs[sw] = "1";
        settings.CefCommandLineArgs["disable-features"] =
            "OptimizationHints,OptimizationGuideModelDownloading,MediaRouter,DialMediaRouteProvider," +
            "Translate,AutofillServerCommunication,InterestFeedContentSuggestions," +
            "CertificateTransparencyComponentUpdater,PrivacySandboxSettings4,FedCm,BrowsingTopics," +
            "AttributionReportingCrossAppWeb,InterestGroupStorage,Fledge,SpareRendererForSitePerProcess";
        settings.CefCommandLineArgs["force-webrtc-ip-handling-policy"] = "default_public_interface_only";
        settings.CefCommandLineArgs["enable-features"] = "ReduceUserAgentMinorVersion";

        // Setting the environment variable to "1" turns off the GPU and the sandbox together.
        if (Environment.GetEnvironmentVariable("BRAVARIO_NO_GPU") == "1")
        {
            settings.CefCommandLineArgs["disable-gpu"] = "1";
            settings.CefCommandLineArgs["no-sandbox"] = "1";
        }
        // This registers the neo scheme for the global context only. The private context adds its
        // own handler factory in GetPrivateContext.
        settings.RegisterScheme(new CefCustomScheme
        {
            SchemeName = NeoScheme.Name,
            SchemeHandlerFactory = new NeoScheme(engine),
            IsStandard = true,
            IsSecure = true,
            IsCorsEnabled = true,
            IsCSPBypassing = false
        });

        // When initialization fails, the exception is thrown before Current is set, so Current
        // never points to an engine whose CEF did not start.
        if (!Cef.Initialize(settings, performDependencyCheck: false, browserProcessHandler: null))
            throw new InvalidOperationException("Chromium konnte nicht gestartet werden.");
        Current = engine;
        engine.ApplyGlobalPreferences(Cef.GetGlobalRequestContext());
        // The filter engine is built synchronously on the calling thread, while the preferences
        // above are only queued on the CEF UI thread.
        engine.Policy.Engine = engine.Filters.BuildEngine();
        return engine;
    }

    /// <summary>
    /// CEF accepts preference changes only on its UI thread. The work is queued there and the
    /// returned task is discarded, so callers do not wait for it.
    /// </summary>
    public void ApplyGlobalPreferences(IRequestContext ctx) => Cef.UIThreadTaskFactory.StartNew(() =>
    {
        void Pref(string name, object value)
        {
            // A preference that cannot be set, or that throws, is skipped silently so the
            // remaining ones are still applied.
            try { if (ctx.CanSetPreference(name)) ctx.SetPreference(name, value, out _); } catch { }
        }
        Pref("profile.cookie_controls_mode", 1);
        Pref("profile.block_third_party_cookies", true);
        // The GPC user setting is mapped onto Chromium's Do-Not-Track preference.
        Pref("enable_do_not_track", Data.Prefs.SendGpc);
        Pref("credentials_enable_service", false);
        Pref("profile.password_manager_enabled", false);
        Pref("translate.enabled", false);
        Pref("search.suggest_enabled", false);
        Pref("alternate_error_pages.enabled", false);
        Pref("safebrowsing.enabled", false);
        Pref("net.network_prediction_options", 2);
        Pref("webrtc.ip_handling_policy", "default_public_interface_only");
        Pref("privacy_sandbox.apis_enabled", false);
        Pref("privacy_sandbox.m1.topics_enabled", false);
        Pref("privacy_sandbox.m1.fledge_enabled", false);
        Pref("privacy_sandbox.m1.ad_measurement_enabled", false);
        // Without a configured folder, the download directory preference is left as it is.
        if (!string.IsNullOrEmpty(Data.Prefs.DownloadFolder))
            Pref("download.default_directory", Data.Prefs.DownloadFolder);
    });

    /// <summary>
    /// The context is created on the first call and reused afterwards, so every private tab shares
    /// one cookie jar and cache. Scheme handler factories belong to a single context, so neo is
    /// registered again here and the same preferences are applied.
    /// </summary>
    public IRequestContext GetPrivateContext()
    {
        if (PrivateContext != null) return PrivateContext;
        PrivateContext = new RequestContext(new RequestContextSettings
        {
            CachePath = "",                     // in-memory
            PersistSessionCookies = false,
            AcceptLanguageList = "de-DE,de,en-US,en"
        });
        PrivateContext.RegisterSchemeHandlerFactory(NeoScheme.Name, "", new NeoScheme(this));
        ApplyGlobalPreferences(PrivateContext);
        return PrivateContext;
    }

    /// Cookie-Controls und Skript-Steuerung leben als ContentSettings an der
    /// Herkunft der Seite, nicht an der angefragten URL.
    public void ApplyContentSettings(IRequestContext ctx, string pageUrl)
    {
        // Relative URLs and non-web schemes such as neo: pages are ignored.
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var u)
            || (u.Scheme != "http" && u.Scheme != "https")) return;
        var origin = u.GetLeftPart(UriPartial.Authority) + "/";
        var shields = Policy.Store.For(u.Host);
        // Shields are read on the calling thread and applied on the UI thread. Any CEF error is
        // swallowed, which leaves the previous settings in place.
        Cef.UIThreadTaskFactory.StartNew(() =>
        {
            try
            {
                ctx.SetContentSetting(origin, null, ContentSettingTypes.Javascript,
                    shields.EffectiveBlockScripts ? ContentSettingValues.Block : ContentSettingValues.Default);
                // BlockAll blocks cookies wherever this origin is the primary (cookie) pattern.
                // All other modes reset that pattern to Default.
                var siteCookies = shields.EffectiveCookies == CookieMode.BlockAll ? ContentSettingValues.Block : ContentSettingValues.Default;
                ctx.SetContentSetting(origin, null, ContentSettingTypes.Cookies, siteCookies);
                // Here the origin is the secondary (top-level) pattern. AllowAll sets Allow there;
                // every other mode resets to Default.
                ctx.SetContentSetting(null, origin, ContentSettingTypes.Cookies,
                    shields.EffectiveCookies == CookieMode.AllowAll
                        ? ContentSettingValues.Allow : ContentSettingValues.Default);
            }
            catch { }
        });
    }

    /// <summary>
    /// Writing to a .tmp file first and then moving it over the real file means an interrupted
    /// write leaves the old file intact. IO errors are ignored, but other exceptions still
    /// propagate.
    /// </summary>
    void SaveShields()
    {
        try
        {
            File.WriteAllText(Data.ShieldsFile + ".tmp", Policy.Store.Serialize());
            File.Move(Data.ShieldsFile + ".tmp", Data.ShieldsFile, overwrite: true);
        }
        catch (IOException) { }
    }

    static HttpClient CreateHttp()
    {
        var h = new HttpClient(new HttpClientHandler { UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.All })
        { Timeout = TimeSpan.FromSeconds(60) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("BravaRio-Filterlisten/1.0");
        return h;
    }

    /// <summary>
    /// UpdateAsync receives a download delegate that uses the shared client and returns how many
    /// lists changed. The engine is rebuilt off the caller's thread when any list changed or when
    /// force is set, then swapped in before listeners are told.
    /// </summary>
    public async Task UpdateFiltersAsync(bool force, CancellationToken ct = default)
    {
        var changed = await Filters.UpdateAsync(async (url, token) =>
            await Http.GetStringAsync(url, token), force, ct);
        if (changed > 0 || force)
        {
            Policy.Engine = await Task.Run(Filters.BuildEngine, ct);
            FiltersReloaded?.Invoke();
        }
    }

    /// <summary>
    /// Synchronous counterpart of the update path, for list changes that need no download. The
    /// engine is built on the caller's thread.
    /// </summary>
    public void RebuildFilters()
    {
        Policy.Engine = Filters.BuildEngine();
        FiltersReloaded?.Invoke();
    }

    /// Cookie-Export: Flush auf Platte, getrennt davon über den Speicher iterieren
    /// statt die Dateiformat-Details von CEF nachzubauen.
    sealed record CookieDto(string Name, string Value, string Domain, string Path,
        bool Secure, bool HttpOnly, DateTime? Expires, int SameSite, int Priority);

    /// <summary>
    /// The store is flushed before it is read. Cookies already expired are dropped, while session
    /// cookies with no expiry are kept. The file is replaced through a temp file, and any failure
    /// is swallowed so shutdown and autosave carry on.
    /// </summary>
    public async Task ExportCookiesAsync()
    {
        try
        {
            var mgr = Cef.GetGlobalCookieManager(null);
            await mgr.FlushStoreAsync();
            var cookies = (await mgr.VisitAllCookiesAsync())
                .Where(c => !(c.Expires is { } e && e < DateTime.UtcNow))
                .Select(c => new CookieDto(c.Name, c.Value, c.Domain, c.Path,
                    c.Secure, c.HttpOnly, c.Expires,
                    (int)c.SameSite, (int)c.Priority))
                .ToList();
            File.WriteAllText(Data.CookiesFile + ".tmp", System.Text.Json.JsonSerializer.Serialize(cookies));
            File.Move(Data.CookiesFile + ".tmp", Data.CookiesFile, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// A cookie already present with the same domain, path and name is skipped, so the import never
    /// overwrites live cookies. Expired entries are skipped as well.
    /// </summary>
    public async Task ImportCookiesAsync()
    {
        try
        {
            if (!File.Exists(Data.CookiesFile)) return;
            var json = await File.ReadAllTextAsync(Data.CookiesFile);
            var cookies = System.Text.Json.JsonSerializer.Deserialize<List<CookieDto>>(json) ?? new();
            var mgr = Cef.GetGlobalCookieManager(null);
            var existing = (await mgr.VisitAllCookiesAsync())
                .Select(c => (c.Domain, c.Path, c.Name)).ToHashSet();
            foreach (var c in cookies)
            {
                if (c.Expires is { } e && e < DateTime.UtcNow) continue;
                if (existing.Contains((c.Domain, c.Path, c.Name))) continue;
                var host = c.Domain.TrimStart('.');
                var url = (c.Secure ? "https://" : "http://") + host + c.Path;
                await mgr.SetCookieAsync(url, new Cookie
                {
                    Name = c.Name, Value = c.Value,
                    Domain = c.Domain.StartsWith('.') ? c.Domain : null,
                    Path = c.Path, Secure = c.Secure, HttpOnly = c.HttpOnly,
                    Expires = c.Expires,
                    SameSite = (CookieSameSite)c.SameSite,
                    Priority = (CookiePriority)c.Priority,
                });
            }
        }
        catch { }
    }

    public async Task ClearBrowsingDataAsync(bool history, bool cookies, bool cache)
    {
        // History is cleared locally, then Edge clears its own data, then CEF clears cookies and
        // cache.
        if (history) Data.ClearHistory();
        await Edge.ClearBrowsingDataAsync(history, cookies, cache);
        var ctx = Cef.GetGlobalRequestContext();
        if (cookies)
        {
            await Cef.GetGlobalCookieManager(null).DeleteCookiesAsync(null, null);
            // Removing the exported file keeps a later ImportCookiesAsync from restoring the
            // cookies that were just deleted.
            try { File.Delete(Data.CookiesFile); } catch { }
        }
        if (cache)
        {
            var tcs = new TaskCompletionSource<bool>();
            ctx.ClearHttpCache(new CompletionCallback(() => tcs.TrySetResult(true)));
            // If CEF never reports completion, clearing moves on after 5 seconds.
            await Task.WhenAny(tcs.Task, Task.Delay(5000));
        }
    }

    /// <summary>
    /// Cookies are exported while CEF is still running. Edge is stopped before CEF shuts down, and
    /// the session is closed last on a pool thread before Current is reset.
    /// </summary>
    public async Task ShutdownAsync()
    {
        await ExportCookiesAsync();
        if (Data.Prefs.ClearHistoryOnExit) Data.ClearHistory();
        Data.Flush();
        SaveShields();
        await Edge.ShutdownAsync();
        Cef.Shutdown();
        await Task.Run(Session.Close);
        Current = null!;
    }

    /// <summary>
    /// Runs the same persistence steps as shutdown but keeps the engine running.
    /// </summary>
    public async Task AutoSaveAsync()
    {
        await ExportCookiesAsync();
        Data.Flush();
        SaveShields();
        await Task.Run(Session.Save);
    }

    /// <summary>
    /// Turns CEF's completion callback into a plain action. Dispose only records the flag.
    /// </summary>
    sealed class CompletionCallback(Action done) : ICompletionCallback
    {
        public bool IsDisposed { get; private set; }
        public void OnComplete() => done();
        public void Dispose() => IsDisposed = true;
    }
}
