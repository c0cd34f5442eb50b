/*
 * Hosts one browser tab in a WebView2 control, whose core is created asynchronously from the
 * constructor and exposed through Ready. Once the core exists, Configure wires its events to the
 * owning BrowserTab, which receives title, address, progress, status, audio and find updates.
 * Top-level navigations are checked against the tab's filter policy in OnNavigationStarting, while
 * the remaining http(s) requests pass through OnWebResourceRequested, which can answer them with a
 * 403 or a 307. A URL passed to Load before the core exists is parked in _pendingUrl and navigated
 * after startup; if startup fails, the runtime is marked failed and the parked URL is handed to a
 * Chromium tab.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using BravaRio.Core.Filters;
using BravaRio.Core.Shields;
using BravaRio.Services;

namespace BravaRio.Browser;

/// <summary>Tab-Ansicht auf Basis der vorinstallierten Edge-WebView2-Runtime.</summary>
public sealed class EdgeTabView : ITabView, IDisposable
{
    private readonly BrowserTab _tab;
    private readonly WebView2 _view;
    /// <summary>
    /// RunContinuationsAsynchronously queues code awaiting Ready instead of running it inline
    /// inside TrySetResult, TrySetException or TrySetCanceled, so InitializeAsync and Dispose
    /// finish their own steps first.
    /// </summary>
    private readonly TaskCompletionSource<CoreWebView2> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Stays null until InitializeAsync assigns it, despite the non-nullable type;
    /// OnWebResourceRequested and Find check for null for that reason.
    /// </summary>
    private CoreWebView2Environment _env = null!;
    /// <summary>
    /// Last top-level URL accepted by OnNavigationStarting: OnWebResourceRequested skips the
    /// matching Document request so it is not evaluated twice, and OnNavigationCompleted uses it to
    /// find a failed HTTPS upgrade.
    /// </summary>
    private string _mainNavigationUrl = "";
    /// <summary>
    /// Set only by Load while the core does not exist yet; consumed after startup, or used as the
    /// fallback URL for a Chromium switch if startup fails.
    /// </summary>
    private string? _pendingUrl;
    /// <summary>
    /// Id of the one document-created script currently registered for this tab, or null when none
    /// is registered.
    /// </summary>
    private string? _scriptId;
    /// <summary>
    /// Bumped on each UpdatePageScript call so an older call still awaiting registration can tell
    /// that its script is outdated.
    /// </summary>
    private int _scriptVersion;
    private bool _disposed;

    public EdgeTabView(BrowserTab tab)
    {
        _tab = tab;
        _view = new WebView2 { DefaultBackgroundColor = System.Drawing.Color.White };
        // Started without awaiting; failures inside its try block are logged and surfaced through
        // Ready rather than thrown here.
        _ = InitializeAsync();
    }

    public TabEngine Kind => TabEngine.Edge;
    public FrameworkElement Element => _view;
    public Task<CoreWebView2> Ready => _ready.Task;
    public CoreWebView2? Core => _view.CoreWebView2;
    public bool CanGoBack => Core?.CanGoBack == true;
    public bool CanGoForward => Core?.CanGoForward == true;
    public double ZoomLevel
    {
        // Maps the linear ZoomFactor to a logarithmic level with base 1.2: factor 1.44 gives
        // log(1.44)/log(1.2) = 2, factor 1 gives 0. The factor is clamped to at least 0.05 so the
        // logarithm never sees zero or a negative value.
        get => Math.Log(Math.Max(0.05, _view.ZoomFactor)) / Math.Log(1.2);
        // Inverse of the getter: level -1 sets 1.2^-1, about 0.83.
        set => _view.ZoomFactor = Math.Pow(1.2, value);
    }

    private async Task InitializeAsync()
    {
        var edge = _tab.Engine.Edge;
        try
        {
            _env = await edge.GetEnvironmentAsync();
            await _view.EnsureCoreWebView2Async(_env, edge.ControllerOptions(_env, _tab.IsPrivate));
            // Dispose may have run during either await; it already cancelled _ready, so the core
            // is left untouched.
            if (_disposed) return;
            var core = _view.CoreWebView2!;
            Configure(core);
            // Both branches apply the profile settings; only non-private tabs also run
            // OnTabReadyAsync, whose failure is logged without stopping startup.
            if (_tab.IsPrivate)
            {
                edge.ApplyProfileSettings(core.Profile);
            }
            else
            {
                edge.ApplyProfileSettings(core.Profile);
                try { await edge.OnTabReadyAsync(core, false); }
                catch (Exception ex) { App.Log(ex); }
            }
            // Completed only after Configure, so code awaiting Ready sees a fully wired core.
            _ready.TrySetResult(core);
            // Cleared before navigating so the same URL is not loaded again by a later path.
            if (_pendingUrl is { } u) { _pendingUrl = null; Navigate(u); }
        }
        catch (Exception ex)
        {
            App.Log(ex);
            // Has no effect when Dispose already cancelled the task.
            _ready.TrySetException(ex);
            // A tab closed while starting fails with it; that says nothing about the runtime.
            if (_disposed) return;
            EdgeRuntime.MarkFailed();
            _tab.SetStatus("Edge-Engine konnte nicht starten: " + ex.Message);
            // A tab moves to Chromium only when Load supplied a URL before the failure; otherwise
            // it just shows the status text.
            if (_pendingUrl is { } fallbackUrl && !_disposed)
                _tab.RequestEngineSwitch(fallbackUrl, TabEngine.Chromium);
        }
    }

    private void Configure(CoreWebView2 core)
    {
        // Disables the built-in status bar, password and form autofill and reputation checks,
        // keeping DevTools, context menus, accelerator keys and zoom.
        var s = core.Settings;
        s.IsStatusBarEnabled = false;
        s.AreDevToolsEnabled = true;
        s.AreDefaultContextMenusEnabled = true;
        s.IsPasswordAutosaveEnabled = false;
        s.IsGeneralAutofillEnabled = false;
        s.IsReputationCheckingRequired = false;
        s.AreBrowserAcceleratorKeysEnabled = true;
        s.IsZoomControlEnabled = true;

        // Null or empty titles are ignored so the tab keeps its previous title.
        core.DocumentTitleChanged += (_, _) => { var t = core.DocumentTitle; if (t?.Length > 0) _tab.Title = t; };
        core.SourceChanged += (_, _) => _tab.OnAddressChanged(core.Source);
        core.HistoryChanged += (_, _) => { _tab.Changed(nameof(CanGoBack)); _tab.Changed(nameof(CanGoForward)); };
        core.NavigationStarting += OnNavigationStarting;
        // Raises progress to at least 0.5 without lowering a higher value already reached.
        core.ContentLoading += (_, _) => _tab.Progress = Math.Max(_tab.Progress, 0.5);
        core.NavigationCompleted += OnNavigationCompleted;
        core.NewWindowRequested += OnNewWindowRequested;
        core.WindowCloseRequested += (_, _) => _tab.RequestClose();
        core.ContainsFullScreenElementChanged += (_, _) => _tab.SetFullscreen(core.ContainsFullScreenElement);
        core.StatusBarTextChanged += (_, _) => _tab.SetStatus(core.StatusBarText ?? "");
        core.FaviconChanged += (_, _) => { if (!string.IsNullOrEmpty(core.FaviconUri)) _tab.LoadFavicon([core.FaviconUri]); };
        core.IsDocumentPlayingAudioChanged += (_, _) => _tab.IsAudible = core.IsDocumentPlayingAudio;
        core.PermissionRequested += OnPermissionRequested;
        core.DownloadStarting += OnDownloadStarting;
        core.ProcessFailed += (_, e) =>
        {
            // Only these three failure kinds produce the crash message; other kinds are ignored.
            if (e.ProcessFailedKind is CoreWebView2ProcessFailedKind.BrowserProcessExited or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or CoreWebView2ProcessFailedKind.RenderProcessExited)
                _tab.SetStatus("Die Seite ist abgestürzt (" + e.ProcessFailedKind + "). F5 lädt sie neu.");
        };
        // Seitensuche über den nativen WebView2-Find-Treiber.
        core.Find.MatchCountChanged += (_, _) => _tab.SetFindResult(Math.Max(0, core.Find.ActiveMatchIndex), core.Find.MatchCount);
        // A negative active index is reported as 0, so the tab never receives a negative position.
        core.Find.ActiveMatchIndexChanged += (_, _) => _tab.SetFindResult(Math.Max(0, core.Find.ActiveMatchIndex), core.Find.MatchCount);

        // Resource-Blocking am Netzwerkrand (alle Ressourcen inkl. Service Worker)
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        core.WebResourceRequested += OnWebResourceRequested;

        // Copied once at setup; later changes go through SetMuted.
        core.IsMuted = _tab.IsMuted;
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Scheme neo: pages cannot be shown by this engine, so the navigation is cancelled and the
        // tab is asked to reopen it in Chromium.
        var core = Core!;
        var url = e.Uri;
        if (url.StartsWith("neo:", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            _tab.RequestEngineSwitch(url, TabEngine.Chromium);
            return;
        }
        var policy = _tab.Engine.Policy;
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            // Only http(s) URLs are evaluated, with the navigation URL serving as both request and
            // page URL.
            var v = policy.Evaluate(url, url, ResourceType.Document);
            if (v.Kind == VerdictKind.Block)
            {
                e.Cancel = true;
                _tab.CountBlocked(url);
                // Replaces the cancelled page with a local explanation page instead of leaving the
                // previous content.
                core.NavigateToString(BlockedPage(url));
                return;
            }
            // redirect != url prevents a redirect onto itself from cancelling and renavigating forever.
            if (v.Kind == VerdictKind.Redirect && v.RedirectUrl is { } redirect && redirect != url)
            {
                e.Cancel = true;
                // The upgrade pair is remembered so OnNavigationCompleted can fall back to the
                // original URL if the upgraded one fails.
                if (v.Upgraded) { _tab.Stats.AddUpgraded(); _tab.RememberUpgrade(redirect, url); }
                if (v.ParamsRemoved > 0) _tab.Stats.AddParamsRemoved(v.ParamsRemoved);
                // The new navigation raises NavigationStarting again, so the redirect target is
                // evaluated in turn.
                Navigate(redirect);
                return;
            }
            // Adds the privacy headers to the top-level request; subresources get them in
            // OnWebResourceRequested.
            if (_tab.Engine.Data.Prefs.SendGpc) { e.RequestHeaders.SetHeader("Sec-GPC", "1"); e.RequestHeaders.SetHeader("DNT", "1"); }
        }
        // State is updated only after the block and redirect checks, so cancelled navigations
        // leave _mainNavigationUrl and progress unchanged.
        _mainNavigationUrl = url;
        _tab.OnMainFrameNavigation(url);
        _tab.IsLoading = true;
        _tab.Progress = 0.1;
        var shields = policy.Store.For(Domains.HostOf(url));
        // Script permission is set per host before the page loads, following that host's shield
        // settings.
        core.Settings.IsScriptEnabled = !shields.EffectiveBlockScripts;
        UpdatePageScript(core, url);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        var core = Core!;
        _tab.IsLoading = false;
        _tab.Progress = 1;
        _tab.Changed(nameof(CanGoBack)); _tab.Changed(nameof(CanGoForward));
        // Cancelled navigations do not count as failures; any other error checks whether
        // _mainNavigationUrl was an HTTPS upgrade.
        if (!e.IsSuccess && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            // HTTPS-Upgrade scheiterte (z. B. DNS/TLS) → sauberer Fallback + Lerneintrag.
            var back = _tab.UpgradedFrom(_mainNavigationUrl);
            // For an upgraded URL the host is reported to the policy and the remembered original
            // URL is loaded; other failures end here.
            if (back is not null)
            {
                _tab.Engine.Policy.ReportHttpsFailure(Domains.HostOf(back));
                Navigate(back);
            }
            return;
        }
        // History records only successful, non-private http(s) pages, using the current tab title.
        if (e.IsSuccess && !_tab.IsPrivate && core.Source.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            _tab.Engine.Data.AddVisit(core.Source, _tab.Title);
    }

    /// <summary>
    /// Builds the per-page injection from the fingerprint script (when enabled for the host) and
    /// cosmetic selectors, then registers it to run on each new document. Runs as async void from
    /// OnNavigationStarting, so its exceptions are caught and logged here.
    /// </summary>
    private async void UpdatePageScript(CoreWebView2 core, string pageUrl)
    {
        var version = ++_scriptVersion;
        var engine = _tab.Engine;
        var script = "";

        if (pageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var shields = engine.Policy.Store.For(Domains.HostOf(pageUrl));

            if (shields.EffectiveFingerprinting)
                script += engine.Fingerprint.ScriptFor(Domains.RegistrableDomain(Domains.HostOf(pageUrl)));

            var cosmetic = engine.Policy.CosmeticFor(pageUrl);
            if (cosmetic.Selectors.Count > 0)
                script += CosmeticScript.Build(cosmetic.Selectors);
        }

        try
        {
            // The previous script is removed before anything new is added, so an empty result
            // leaves no script registered.
            if (_scriptId is { } existing) { _scriptId = null; core.RemoveScriptToExecuteOnDocumentCreated(existing); }
            if (script.Length == 0) return;
            // The protocol test keeps the injected code from running in non-http(s) documents such
            // as the local blocked page.
            var id = await core.AddScriptToExecuteOnDocumentCreatedAsync("if(/^https?:$/.test(location.protocol)){" + script + "}");
            // If navigation A (version 1) finishes registering after navigation B (version 2), 1
            // differs from 2, so A's script is removed instead of replacing B's id; a disposed tab
            // also drops it.
            if (version == _scriptVersion && !_disposed) _scriptId = id; else core.RemoveScriptToExecuteOnDocumentCreated(id);
        }
        catch (Exception ex) { App.Log(ex); }
    }

    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var url = e.Request.Uri;
        // Non-http(s) requests, and any arriving before _env is set, pass through unchanged
        // because no response can be built without it.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase) || _env == null) return;
        if (e.ResourceContext == CoreWebView2WebResourceContext.Document && url == _mainNavigationUrl)
            return; // gehandhabt in OnNavigationStarting

        var engine = _tab.Engine;
        // Subresources are judged against the tab's page URL, with the WebView2 context mapped to
        // the filter resource type.
        var v = engine.Policy.Evaluate(url, _tab.PageUrl, Map(e.ResourceContext));
        switch (v.Kind)
        {
            case VerdictKind.Block:
                // Blocks with reason "script" go to a separate counter instead of the blocked-URL
                // count.
                if (v.Reason == "script") _tab.Stats.AddScriptBlocked(); else _tab.CountBlocked(url);
                // Answers locally with an empty 403, so the request never reaches the network.
                e.Response = _env.CreateWebResourceResponse(null, 403, "Blocked", "Content-Type: text/plain");
                return;
            // A redirect onto the same URL is ignored and falls through to the header step,
            // avoiding an endless loop.
            case VerdictKind.Redirect when v.RedirectUrl is { } redirect && redirect != url:
                if (v.Upgraded) _tab.Stats.AddUpgraded();
                if (v.ParamsRemoved > 0) _tab.Stats.AddParamsRemoved(v.ParamsRemoved);
                // The 307 response's Location header makes the engine request the target, which
                // raises this event again for it.
                e.Response = _env.CreateWebResourceResponse(null, 307, "Temporary Redirect", "Location: " + redirect);
                return;
        }
        if (engine.Data.Prefs.SendGpc)
        {
            // Header failures are swallowed so the request still proceeds.
            try { e.Request.Headers.SetHeader("Sec-GPC", "1"); e.Request.Headers.SetHeader("DNT", "1"); } catch { }
        }
    }

    /// <summary>
    /// Document context maps to Subdocument because the main-frame request for _mainNavigationUrl
    /// has already returned earlier; unlisted contexts become Other.
    /// </summary>
    private static ResourceType Map(CoreWebView2WebResourceContext c) => c switch
    {
        CoreWebView2WebResourceContext.Document => ResourceType.Subdocument,
        CoreWebView2WebResourceContext.Image => ResourceType.Image,
        CoreWebView2WebResourceContext.Media => ResourceType.Media,
        CoreWebView2WebResourceContext.XmlHttpRequest or CoreWebView2WebResourceContext.Fetch or CoreWebView2WebResourceContext.EventSource or CoreWebView2WebResourceContext.Websocket => ResourceType.Xhr,
        CoreWebView2WebResourceContext.Stylesheet => ResourceType.Stylesheet,
        CoreWebView2WebResourceContext.Script => ResourceType.Script,
        CoreWebView2WebResourceContext.Font => ResourceType.Font,
        CoreWebView2WebResourceContext.Ping or CoreWebView2WebResourceContext.CspViolationReport => ResourceType.Ping,
        _ => ResourceType.Other
    };

    private static string BlockedPage(string url) =>
        "<!doctype html><html lang=de><meta charset=utf-8><title>Blockiert</title><body style=\"font-family:Segoe UI,sans-serif;background:#0b0f1a;color:#e6f1ff;display:grid;place-items:center;height:100vh;margin:0\"><div style=\"max-width:560px\"><h2 style=\"color:#00e5ff\">Vom Schutzschild blockiert</h2><p>" +
        WebUtility.HtmlEncode(url) + "</p><p style=\"color:#8aa0b8\">Die Adresse steht auf einer Filterliste (Werbung/Tracker/Schadseite). Über das Schild-Symbol lässt sich der Schutz für die Seite ausschalten.</p></div>";

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Popups not started by the user are swallowed and counted as blocked.
        if (!e.IsUserInitiated)
        {
            e.Handled = true;
            _tab.CountBlocked(e.Uri);
            return;
        }
        // The deferral keeps WebView2 waiting while the tab decides how to open the popup;
        // RequestEdgePopup receives both the arguments and the deferral.
        var deferral = e.GetDeferral();
        _tab.RequestEdgePopup(e, deferral);
    }

    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var what = e.PermissionKind switch
        {
            CoreWebView2PermissionKind.Camera => "die Kamera verwenden",
            CoreWebView2PermissionKind.Microphone => "das Mikrofon verwenden",
            CoreWebView2PermissionKind.Geolocation => "deinen Standort abfragen",
            CoreWebView2PermissionKind.Notifications => "Benachrichtigungen anzeigen",
            CoreWebView2PermissionKind.ClipboardRead => "die Zwischenablage lesen",
            CoreWebView2PermissionKind.MultipleAutomaticDownloads => "mehrere Dateien herunterladen",
            CoreWebView2PermissionKind.LocalFonts => "deine installierten Schriften lesen",
            CoreWebView2PermissionKind.OtherSensors => "Bewegungssensoren lesen",
            CoreWebView2PermissionKind.MidiSystemExclusiveMessages => "MIDI-Geräte steuern",
            CoreWebView2PermissionKind.WindowManagement => "Fenster auf mehreren Bildschirmen anordnen",
            _ => (string?)null
        };
        // Permission kinds not listed above return without touching the request, leaving
        // WebView2's default handling in place.
        if (what is null) return;
        var deferral = e.GetDeferral();
        var host = Domains.HostOf(e.Uri);
        // The deferral lets the answer come later from the dialog on the UI thread; SavesInProfile
        // false keeps the choice from being stored, so the site asks again next time.
        BrowserTab.Dispatch(() =>
        {
            var ok = Dialogs.MessageDialog.Show(Application.Current.MainWindow, "Berechtigung", host + " möchte " + what + ".",
                MessageBoxButton.YesNo, Dialogs.DialogIcon.Question) == MessageBoxResult.Yes;
            e.State = ok ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            e.SavesInProfile = false;
            deferral.Complete();
        });
    }

    private void OnDownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        var deferral = e.GetDeferral();
        BrowserTab.Dispatch(() =>
        {
            try
            {
                // A null path cancels the download; otherwise the chosen path is applied and
                // Handled suppresses WebView2's own download UI.
                var path = _tab.Engine.Downloads.PrepareEdgeDownload(e.ResultFilePath, e.DownloadOperation);
                if (path is null) { e.Cancel = true; return; }
                e.ResultFilePath = path;
                e.Handled = true;
            }
            finally { deferral.Complete(); }
        });
    }

    // --- API ---
    public void Load(string url)
    {
        // A later call before startup replaces an earlier parked URL.
        if (Core is null) { _pendingUrl = url; return; }
        Navigate(url);
    }
    private void Navigate(string url)
    {
        // A malformed URL raises ArgumentException, which is shown as status text instead of
        // propagating.
        try { Core?.Navigate(url); }
        catch (ArgumentException) { _tab.SetStatus("Ungültige Adresse: " + url); }
    }
    public void Back() => Core?.GoBack();
    public void Forward() => Core?.GoForward();
    public void Reload(bool ignoreCache = false)
    {
        if (Core is null) return;
        // The DevTools Page.reload call with ignoreCache bypasses the cache; its task is not
        // awaited.
        if (ignoreCache) _ = Core.CallDevToolsProtocolMethodAsync("Page.reload", "{\"ignoreCache\":true}");
        else Core.Reload();
    }
    public void Stop() => Core?.Stop();
    public void FocusPage() => _view.Focus();
    public void Print() => Core?.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
    public async Task<bool> PrintToPdfAsync(string path)
    {
        if (Core is null) return false;
        // Errors are logged and reported as false, as is a missing core.
        try { return await Core.PrintToPdfAsync(path, null); }
        catch (Exception ex) { App.Log(ex); return false; }
    }
    public void ShowDevTools() => Core?.OpenDevToolsWindow();
    public void SetMuted(bool muted) { if (Core != null) Core.IsMuted = muted; }

    /// <summary>
    /// Seitensuche über den nativen WebView2-Treiber (Find). Weitersuchen vor/zurück nutzt die laufende Suche.
    /// </summary>
    public async void Find(string text, bool forward, bool findNext)
    {
        var core = Core;
        // Exits when the core or _env is missing, since _env is needed to create the find options.
        if (core is null || _env is null) return;
        try
        {
            if (text.Length == 0)
            {
                core.Find.Stop();
                return;
            }
            // With matches from a running search, steps through them; otherwise starts a new
            // search, which also happens for findNext when nothing matched yet.
            if (findNext && core.Find.MatchCount > 0)
            {
                if (forward) core.Find.FindNext();
                else core.Find.FindPrevious();
                return;
            }
            var opts = _env.CreateFindOptions();
            opts.FindTerm = text;
            // The built-in find dialog is suppressed because results are reported through the tab.
            opts.SuppressDefaultFindDialog = true;
            opts.ShouldHighlightAllMatches = true;
            await core.Find.StartAsync(opts);
        }
        catch (Exception ex) { App.Log(ex); }
    }
    public void StopFind()
    {
        try { Core?.Find.Stop(); } catch { }
    }

    public void Dispose()
    {
        // Repeated calls do nothing; the flag also stops InitializeAsync after its awaits.
        if (_disposed) return;
        _disposed = true;
        // Cancels Ready so anyone awaiting startup is released.
        _ready.TrySetCanceled();
        _view.Dispose();
    }
}
