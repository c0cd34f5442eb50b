/*
 * Connects one browser tab to CefSharp's callbacks. The request handler decides, for each
 * main-frame navigation, whether the page stays in Chromium or moves to an Edge tab. It opens
 * pop-ups as tabs and gives every resource request to one shared resource handler, which blocks
 * requests, redirects them or adds privacy headers according to the tab engine's policy. The load
 * handler reads back the HTTPS upgrades that the resource handler recorded, so a failed upgraded
 * page can fall back to plain HTTP. The other handlers pass CEF events on to the tab or to modal
 * dialogs, and most of them defer that work through BrowserTab.Dispatch, where they also complete
 * and dispose CEF's callback.
 */
using System;
using System.Collections.Generic;
using CefSharp;
using CefSharp.Handler;
using BravaRio.Core.Filters;

namespace BravaRio.Browser;

/// <summary>
/// Handles navigation-level events for a single tab. Each instance creates exactly one resource
/// handler and reuses it for every request the tab makes.
/// </summary>
internal sealed class NeoRequestHandler : RequestHandler
{
    private BrowserTab _tab;
    /// <summary>
    /// GetResourceRequestHandler returns this same instance for every request, so it must hold no
    /// per-request state.
    /// </summary>
    private readonly NeoResourceHandler _resources;

    public NeoRequestHandler(BrowserTab tab)
    {
        _tab = tab;
        _resources = new NeoResourceHandler(_tab);
    }

    protected override bool OnBeforeBrowse(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IRequest request, bool userGesture, bool isRedirect)
    {
        // Only main-frame navigations choose the engine or apply content settings. Subframe
        // navigations skip all of this and reach the final return false, which lets them proceed.
        if (frame.IsMain)
        {
            // The engine is chosen before Blink loads a byte. For Edge, RequestEngineSwitch opens
            // the URL in an Edge tab and this navigation is cancelled.
            var targetEngine = _tab.Engine.EngineFor(request.Url, _tab.IsPrivate, TabEngine.Chromium);
            if (targetEngine == TabEngine.Edge)
            {
                _tab.RequestEngineSwitch(request.Url, TabEngine.Edge);
                // Returning true cancels the navigation in CEF, so Chromium never loads the page.
                return true;
            }
            // This order matters: the Edge notice and the tab's navigation bookkeeping run first.
            // Content settings are then applied to this browser's request context while the
            // navigation is still pending.
            _tab.Engine.NotifyEdgeMissing(request.Url);
            _tab.OnMainFrameNavigation(request.Url);
            _tab.Engine.ApplyContentSettings(
                browser.GetHost().RequestContext, request.Url);
        }
        // False lets CEF continue the navigation unchanged.
        return false;
    }

    protected override bool OnOpenUrlFromTab(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        string targetUrl, WindowOpenDisposition targetDisposition,
        bool userGesture)
    {
        // Pop-ups & new tabs open as tabs of our own.
        if (targetDisposition is WindowOpenDisposition.NewForegroundTab
            or WindowOpenDisposition.NewBackgroundTab
            or WindowOpenDisposition.NewWindow)
        {
            // Only NewBackgroundTab opens the tab in the background; NewForegroundTab and
            // NewWindow both open in the foreground. Returning true stops CEF from creating its
            // own window. Any other disposition returns false and is left to CEF.
            _tab.RequestNewTab(
                targetUrl,
                targetDisposition == WindowOpenDisposition.NewBackgroundTab);
            return true;
        }
        return false;
    }

    /// <summary>
    /// disableDefaultHandling is left untouched. Every request, including downloads and
    /// navigations, goes through the shared handler.
    /// </summary>
    protected override IResourceRequestHandler GetResourceRequestHandler(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IRequest request, bool isNavigation, bool isDownload,
        string requestInitiator, ref bool disableDefaultHandling)
        => _resources;

    protected override void OnRenderProcessTerminated(
        IWebBrowser chromiumWebBrowser, IBrowser browser,
        CefTerminationStatus status, int errorCode, string errorMessage)
    {
        // The page URL is read here, at crash time, so the error page keeps the address that
        // crashed even though the load runs later through Dispatch. The termination status is
        // written into the message as its enum name.
        var url = _tab.PageUrl;
        BrowserTab.Dispatch(() => _tab.Load(NeoScheme.ErrorUrl(
            url,
            "Die Seite ist abgestürzt (" + status + "). " +
            "„Erneut versuchen“ lädt sie neu.",
            errorMessage)));
    }
}

/// <summary>
/// Blocks at BeforeResourceLoad: adblock verdict, then HTTPS upgrade.
/// Runs on CEF's IO thread -- never touch UI state here; the policy's
/// session helpers are thread-safe.
/// </summary>
internal sealed class NeoResourceHandler : ResourceRequestHandler
{
    private BrowserTab _tab;

    public NeoResourceHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override CefReturnValue OnBeforeResourceLoad(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IRequest request, IRequestCallback callback)
    {
        var url = request.Url;
        // Handlers.Map turns CEF's resource type into the type the policy evaluates.
        var type = Handlers.Map(request.ResourceType);
        var main = request.ResourceType == CefSharp.ResourceType.MainFrame;
        var engine = _tab.Engine;

        // A main-frame request is judged against its own URL, because the tab's PageUrl still
        // holds the previous page at this point. Subresources are judged against the tab's current
        // page.
        var verdict = engine.Policy.Evaluate(url, main ? url : _tab.PageUrl, type);

        switch (verdict.Kind)
        {
            case Core.Shields.VerdictKind.Block:
                // Blocks whose reason is "script" go to their own statistic, and all other blocks
                // are counted per URL. Both paths cancel the request.
                if (verdict.Reason == "script")
                    _tab.Stats.AddScriptBlocked();
                else
                    _tab.CountBlocked(url);
                return CefReturnValue.Cancel;
            case Core.Shields.VerdictKind.Redirect:
                // A redirect is applied only when the request is writable and the verdict carries
                // a URL. Otherwise the verdict is ignored and the original URL continues.
                if (!request.IsReadOnly && verdict.RedirectUrl is { } redirect)
                {
                    if (verdict.Upgraded)
                    {
                        _tab.Stats.AddUpgraded();
                        // The new HTTPS address is mapped back to the original URL.
                        // NeoLoadHandler.UpgradedFrom looks this up if the upgraded load later
                        // fails.
                        _tab.RememberUpgrade(redirect, url);
                    }
                    // Removed tracking parameters are counted by how many were stripped, so a
                    // verdict with ParamsRemoved of 3 adds 3.
                    if (verdict.ParamsRemoved > 0)
                        _tab.Stats.AddParamsRemoved(verdict.ParamsRemoved);
                    request.Url = redirect; // CEF's CancelWithRedirect equivalent
                }
                break;
        }

        // GPC/DNT request headers.
        if (engine.Data.Prefs.SendGpc && !request.IsReadOnly)
        {
            request.SetHeaderByName("Sec-GPC", "1", overwrite: true);
            request.SetHeaderByName("DNT", "1", overwrite: true);
        }

        // Both redirected and allowed requests end here with Continue; only Block returns Cancel.
        return CefReturnValue.Continue; // cosmetic CSS hide runs at context-created
    }
}

/// <summary>
/// Error pages (real CEF codes, no webview shim) and the HTTPS-upgrade
/// fallback to plain HTTP.
/// </summary>
internal sealed class NeoLoadHandler : LoadHandler
{
    private BrowserTab _tab;

    public NeoLoadHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override void OnLoadError(
        IWebBrowser chromiumWebBrowser, LoadErrorEventArgs e)
    {
        // Subframe errors and Aborted errors (for example, navigations cancelled elsewhere)
        // produce no error page.
        if (!e.Frame.IsMain || e.ErrorCode == CefErrorCode.Aborted)
            return;

        // HTTPS upgrade fallback: a connection failure on an auto-upgraded
        // site retries in http:// + report (per-host opt-out).
        var http = _tab.UpgradedFrom(e.FailedUrl);
        // UpgradedFrom returns non-null only for URLs the resource handler upgraded. Any error
        // other than Aborted on such a URL reports the host to the policy and reloads the original
        // plain-HTTP address instead of showing an error page.
        if (http != null)
        {
            _tab.Engine.Policy.ReportHttpsFailure(Domains.HostOf(http));
            BrowserTab.Dispatch(() => _tab.Load(http));
            return;
        }

        // Maps CEF error codes to a German message for the user. Any code not listed gets the
        // generic text.
        var text = e.ErrorCode switch
        {
            CefErrorCode.NameNotResolved or CefErrorCode.AddressUnreachable
                => "Der Server wurde nicht gefunden. Stimmt die Adresse? " +
                   "Besteht eine Internetverbindung?",
            CefErrorCode.InternetDisconnected => "Keine Internetverbindung.",
            CefErrorCode.ConnectionRefused => "Der Server hat die Verbindung abgelehnt.",
            CefErrorCode.ConnectionTimedOut or CefErrorCode.TimedOut
                => "Der Server antwortet nicht (Zeitüberschreitung).",
            CefErrorCode.CertCommonNameInvalid or CefErrorCode.CertDateInvalid
                or CefErrorCode.CertAuthorityInvalid or CefErrorCode.CertInvalid
                => "Das Sicherheitszertifikat der Seite ist ungültig. " +
                   "Die Verbindung wurde zu deinem Schutz abgebrochen.",
            CefErrorCode.BlockedByClient =>
                "Diese Adresse wurde vom Schutzschild blockiert " +
                "(Werbung/Tracker/Schadseite). Über das Schild-Symbol lässt er sich " +
                "für die Seite ausschalten.",
            _ => "Die Seite konnte nicht geladen werden.",
        };
        // The frame is released when this callback returns, so the error page goes through the
        // tab, built here while the event's values are still at hand.
        var page = NeoScheme.ErrorUrl(e.FailedUrl, text, $"{e.ErrorCode} ({(int)e.ErrorCode})");
        // The detail line shows the enum name and its number, for example "NameNotResolved
        // (-105)".
        BrowserTab.Dispatch(() => _tab.Load(page));
    }
}

/// <summary>
/// Page scripts injected when a frame's JavaScript context is created:
/// fingerprinting randomization and cosmetic hiding.
/// </summary>
internal sealed class NeoRenderHandler : IRenderProcessMessageHandler
{
    private BrowserTab _tab;

    public NeoRenderHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    public void OnContextCreated(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
    {
        var url = frame.Url;
        // Only URLs that begin with "http" get scripts. Schemes such as about:, data: or neo: are
        // skipped.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return;

        var engine = _tab.Engine;
        // Subframes use the tab's page URL, so both the fingerprinting setting and the cosmetic
        // rules follow the top-level site, not the embedded one.
        var topPage = frame.IsMain ? url : _tab.PageUrl;

        // Fingerprinting randomization, per top-level registrable domain.
        if (engine.Policy.Store.For(Domains.HostOf(topPage))
            .EffectiveFingerprinting)
        {
            frame.ExecuteJavaScriptAsync(
                engine.Fingerprint.ScriptFor(Domains.RegistrableDomain(
                    Domains.HostOf(topPage))), "neo://schutz/fp.js", 1);
        }

        // uBlock cosmetic filtering: hide what is statically known.
        CosmeticResult cosmetic = engine.Policy.CosmeticFor(topPage);
        // No script is injected when the page has no cosmetic selectors.
        if (cosmetic.Selectors.Count > 0)
        {
            frame.ExecuteJavaScriptAsync(
                CosmeticScript.Build(cosmetic.Selectors), "neo://schutz/ausblenden.js", 1);
        }
    }

    /// <summary>
    /// These empty members exist only to satisfy the interface; nothing happens on context release,
    /// focus changes or uncaught exceptions.
    /// </summary>
    public void OnContextReleased(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame) { }

    public void OnFocusedNodeChanged(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IDomNode? node) { }

    public void OnUncaughtException(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        JavascriptException exception) { }
}

/// <summary>
/// Favicon, fullscreen, status text and load progress for the tab.
/// </summary>
internal sealed class NeoDisplayHandler : DisplayHandler
{
    private BrowserTab _tab;

    public NeoDisplayHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override void OnFaviconUrlChange(
        IWebBrowser chromiumWebBrowser, IBrowser browser,
        IList<string> urls)
    {
        // Favicon loading and progress go through Dispatch. Fullscreen and status text below call
        // the tab directly on the thread CEF uses.
        BrowserTab.Dispatch(() => _tab.LoadFavicon(urls));
    }

    protected override void OnFullscreenModeChange(
        IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen)
    {
        _tab.SetFullscreen(fullscreen);
    }

    protected override void OnStatusMessage(
        IWebBrowser chromiumWebBrowser, StatusMessageEventArgs statusMessageArgs)
    {
        // A null status message is passed on as an empty string, which clears the status text.
        _tab.SetStatus(statusMessageArgs.Value ?? string.Empty);
    }

    protected override void OnLoadingProgressChange(
        IWebBrowser chromiumWebBrowser, IBrowser browser, double progress)
    {
        // CEF reports progress as a fraction from 0.0 to 1.0.
        BrowserTab.Dispatch(() => _tab.Progress = progress);
    }
}

/// <summary>In-page find results → the toolbar flyout.</summary>
internal sealed class NeoFindHandler : FindHandler
{
    private BrowserTab _tab;

    public NeoFindHandler(BrowserTab tab)
    {
        _tab = tab;
    }

    protected override void OnFindResult(
        IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier,
        int count, CefSharp.Structs.Rect selectionRect,
        int activeMatchOrdinal, bool finalUpdate)
    {
        // Intermediate results are ignored. The toolbar receives only the final active match
        // ordinal and total count.
        if (finalUpdate)
            _tab.SetFindResult(activeMatchOrdinal, count);
    }
}

/// <summary>
/// Native Neo dialogs for page JavaScript. Must return true always,
/// or CEF shows its own window.
/// </summary>
internal sealed class NeoJsDialogHandler : JsDialogHandler
{
    protected override bool OnJSDialog(
        IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl,
        CefJsDialogType dialogType, string messageText, string defaultPromptText,
        IJsDialogCallback callback, ref bool suppressMessage)
    {
        // Returning true tells CEF the dialog is handled asynchronously. The callback is completed
        // later inside Dispatch, after the user answers.
        suppressMessage = false;
        // The host is extracted before dispatching, and dialog titles show only the host, not the
        // full origin URL.
        var host = Core.Filters.Domains.HostOf(originUrl);
        BrowserTab.Dispatch(() =>
        {
            var owner = System.Windows.Application.Current.MainWindow;
            switch (dialogType)
            {
                case CefJsDialogType.Alert:
                    Dialogs.MessageDialog.Show(owner, $"{host} meldet", messageText,
                        System.Windows.MessageBoxButton.OK,
                        Dialogs.DialogIcon.Info);
                    callback.Continue(true);
                    break;
                case CefJsDialogType.Confirm:
                    var ok = Dialogs.MessageDialog.Show(owner, $"{host} fragt",
                        messageText, System.Windows.MessageBoxButton.OKCancel,
                        Dialogs.DialogIcon.Question) == System.Windows.MessageBoxResult.OK;
                    callback.Continue(ok);
                    break;
                // The default branch covers the prompt dialog. A cancelled input returns null,
                // which becomes Continue(false, "").
                default:
                    var answer = Dialogs.InputDialog.Show(owner, $"{host} fragt",
                        messageText, defaultPromptText, null, false);
                    callback.Continue(answer != null, answer ?? string.Empty);
                    break;
            }
            // The callback is disposed only after Continue, once for each dialog type.
            callback.Dispose();
        });
        return true;
    }

    protected override bool OnBeforeUnloadDialog(
        IWebBrowser chromiumWebBrowser, IBrowser browser, string messageText,
        bool isReload, IJsDialogCallback callback)
    {
        // The same question is asked whether the page is reloading or being left, because isReload
        // is not used.
        BrowserTab.Dispatch(() =>
        {
            var leave = Dialogs.MessageDialog.Show(System.Windows.Application.Current.MainWindow,
                "Seite verlassen?", "Auf dieser Seite gibt es eventuell ungespeicherte " +
                "Änderungen. Trotzdem verlassen?",
                System.Windows.MessageBoxButton.YesNo,
                Dialogs.DialogIcon.Question) == System.Windows.MessageBoxResult.Yes;
            callback.Continue(leave);
            callback.Dispose();
        });
        return true;
    }
}

/// <summary>
/// Camera/microphone/screen capture and other site permissions
/// (location, notifications, clipboard, downloads, fonts): a native Neo
/// dialog asks the user each time.
/// </summary>
internal sealed class NeoPermissionHandler : PermissionHandler
{
    protected override bool OnRequestMediaAccessPermission(
        IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        string requestingOrigin, MediaAccessPermissionType requestedPermissions,
        IMediaAccessCallback callback)
    {
        // Collects names for the four media flags. A request carrying none of them produces a
        // message with an empty list.
        var what = new List<string>();
        if (requestedPermissions.HasFlag(MediaAccessPermissionType.VideoCapture)) what.Add("Kamera");
        if (requestedPermissions.HasFlag(MediaAccessPermissionType.AudioCapture)) what.Add("Mikrofon");
        if (requestedPermissions.HasFlag(MediaAccessPermissionType.DesktopVideoCapture)) what.Add("Bildschirm");
        if (requestedPermissions.HasFlag(MediaAccessPermissionType.DesktopAudioCapture)) what.Add("System-Audio");

        BrowserTab.Dispatch(() =>
        {
            var allow = Dialogs.MessageDialog.Show(System.Windows.Application.Current.MainWindow,
                "Zugriff erlauben?",
                $"{Core.Filters.Domains.HostOf(requestingOrigin)} möchte auf {string.Join(", ", what)} zugreifen.",
                System.Windows.MessageBoxButton.YesNo,
                Dialogs.DialogIcon.Question) == System.Windows.MessageBoxResult.Yes;
            // The choice is all or nothing: either every requested flag is granted, or the whole
            // request is cancelled.
            if (allow)
                callback.Continue(requestedPermissions);
            else
                callback.Cancel();
            callback.Dispose();
        });
        return true;
    }

    protected override bool OnShowPermissionPrompt(
        IWebBrowser chromiumWebBrowser, IBrowser browser, ulong promptId,
        string requestingOrigin, PermissionRequestType requestedPermissions,
        IPermissionPromptCallback callback)
    {
        // Only the first matching flag, in this order, names the request. A combined request such
        // as Geolocation plus Notifications is shown as location access only.
        var what = requestedPermissions switch
        {
            var p when p.HasFlag(PermissionRequestType.Geolocation) => "deinen Standort abfragen",
            var p when p.HasFlag(PermissionRequestType.Notifications) => "Benachrichtigungen anzeigen",
            var p when p.HasFlag(PermissionRequestType.Clipboard) => "die Zwischenablage lesen",
            var p when p.HasFlag(PermissionRequestType.MultipleDownloads) => "mehrere Dateien herunterladen",
            var p when p.HasFlag(PermissionRequestType.LocalFonts) => "deine installierten Schriften lesen",
            var p when p.HasFlag(PermissionRequestType.CameraPanTiltZoom) || p.HasFlag(PermissionRequestType.MicStream)
                => "Kamera/Mikrofon verwenden",
            _ => $"eine Berechtigung erhalten ({requestedPermissions})",
        };

        BrowserTab.Dispatch(() =>
        {
            var allow = Dialogs.MessageDialog.Show(System.Windows.Application.Current.MainWindow,
                "Berechtigung", $"{Core.Filters.Domains.HostOf(requestingOrigin)} möchte {what}.",
                System.Windows.MessageBoxButton.YesNo,
                Dialogs.DialogIcon.Question) == System.Windows.MessageBoxResult.Yes;
            // Accept or Deny covers every permission in this prompt, including any not named in
            // the message.
            callback.Continue(allow
                ? PermissionRequestResult.Accept
                : PermissionRequestResult.Deny);
            callback.Dispose();
        });
        return true;
    }
}
