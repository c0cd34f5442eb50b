// Stand-in for CefSharp (Chromium), which no registry here serves: the handler base classes of
// CefSharp.Handler with the virtual members the program overrides; the defaults change nothing.
namespace CefSharp.Handler;

/// <summary>
/// Nothing in these stub classes calls the virtual methods, so overrides of them never run here;
/// CefSharp's base classes implement the handler interfaces by forwarding Chromium's callbacks to
/// these methods.
/// </summary>
public class RequestHandler : IRequestHandler
{
    protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IRequest request, bool userGesture, bool isRedirect) => false;

    protected virtual bool OnOpenUrlFromTab(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture) => false;

    protected virtual IResourceRequestHandler? GetResourceRequestHandler(IWebBrowser chromiumWebBrowser,
        IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload,
        string requestInitiator, ref bool disableDefaultHandling) => null;

    protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser,
        CefTerminationStatus status, int errorCode, string errorMessage) { }
}

public class ResourceRequestHandler : IResourceRequestHandler
{
    protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser,
        IFrame frame, IRequest request, IRequestCallback callback) => CefReturnValue.Continue;
}

public class LoadHandler : ILoadHandler
{
    protected virtual void OnLoadError(IWebBrowser chromiumWebBrowser, LoadErrorEventArgs e) { }
}

public class DisplayHandler : IDisplayHandler
{
    protected virtual void OnFaviconUrlChange(IWebBrowser chromiumWebBrowser, IBrowser browser, IList<string> urls) { }
    protected virtual void OnFullscreenModeChange(IWebBrowser chromiumWebBrowser, IBrowser browser, bool fullscreen) { }
    protected virtual void OnStatusMessage(IWebBrowser chromiumWebBrowser, StatusMessageEventArgs statusMessageArgs) { }
    protected virtual void OnLoadingProgressChange(IWebBrowser chromiumWebBrowser, IBrowser browser, double progress) { }
}

public class FindHandler : IFindHandler
{
    protected virtual void OnFindResult(IWebBrowser chromiumWebBrowser, IBrowser browser, int identifier,
        int count, Structs.Rect selectionRect, int activeMatchOrdinal, bool finalUpdate) { }
}

public class JsDialogHandler : IJsDialogHandler
{
    protected virtual bool OnJSDialog(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl,
        CefJsDialogType dialogType, string messageText, string defaultPromptText,
        IJsDialogCallback callback, ref bool suppressMessage) => false;

    protected virtual bool OnBeforeUnloadDialog(IWebBrowser chromiumWebBrowser, IBrowser browser,
        string messageText, bool isReload, IJsDialogCallback callback) => false;
}

public class PermissionHandler : IPermissionHandler
{
    protected virtual bool OnRequestMediaAccessPermission(IWebBrowser chromiumWebBrowser, IBrowser browser,
        IFrame frame, string requestingOrigin, MediaAccessPermissionType requestedPermissions,
        IMediaAccessCallback callback) => false;

    protected virtual bool OnShowPermissionPrompt(IWebBrowser chromiumWebBrowser, IBrowser browser,
        ulong promptId, string requestingOrigin, PermissionRequestType requestedPermissions,
        IPermissionPromptCallback callback) => false;
}

public class ContextMenuHandler : IContextMenuHandler
{
    protected virtual void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IContextMenuParams parameters, IMenuModel model) { }

    protected virtual bool OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
        IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags) => false;
}
