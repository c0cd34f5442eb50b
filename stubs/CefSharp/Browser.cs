// Stand-in for CefSharp (Chromium), which no registry here serves: the browser, frame and request
// views and the handler interfaces, only as far as the program calls or implements them.
namespace CefSharp;

public interface IWebBrowser { }

public interface IBrowser
{
    IBrowserHost GetHost();
    void Reload(bool ignoreCache = false);
}

public interface IBrowserHost
{
    IRequestContext RequestContext { get; }
    void SetAudioMuted(bool mute);
    void Find(string searchText, bool forward, bool matchCase, bool findNext);
    void StopFinding(bool clearSelection);
}

public interface IBrowserSettings { }

public interface IFrame
{
    bool IsMain { get; }
    string Url { get; }
    void LoadUrl(string url);
    void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine);
}

public interface IRequest
{
    string Url { get; set; }
    ResourceType ResourceType { get; }
    bool IsReadOnly { get; }
    void SetHeaderByName(string name, string value, bool overwrite);
}

public interface IDomNode { }

public class JavascriptException { }

public enum ResourceType
{
    MainFrame, SubFrame, Stylesheet, Script, Image, FontResource, Object, Media, Worker, SharedWorker,
    Favicon, Xhr, Ping, ServiceWorker, CspReport, PluginResource, NavigationPreLoadMainFrame, NavigationPreLoadSubFrame
}

public enum WindowOpenDisposition { NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

public enum CefReturnValue { Cancel, Continue }

// Only shown as text by the program.
public enum CefTerminationStatus { }

// Chromium's network error codes.
public enum CefErrorCode
{
    Aborted = -3, TimedOut = -7, BlockedByClient = -20, ConnectionRefused = -102, NameNotResolved = -105,
    InternetDisconnected = -106, AddressUnreachable = -109, ConnectionTimedOut = -118,
    CertCommonNameInvalid = -200, CertDateInvalid = -201, CertAuthorityInvalid = -202, CertInvalid = -207
}

public enum CefJsDialogType { Alert, Confirm, Prompt }

[Flags]
public enum MediaAccessPermissionType { AudioCapture = 1, VideoCapture = 2, DesktopAudioCapture = 4, DesktopVideoCapture = 8 }

[Flags]
public enum PermissionRequestType
{
    Geolocation = 1, Notifications = 2, Clipboard = 4, MultipleDownloads = 8, LocalFonts = 16,
    CameraPanTiltZoom = 32, MicStream = 64
}

public enum PermissionRequestResult { Accept, Deny }

public class LoadErrorEventArgs(IFrame frame, CefErrorCode errorCode, string failedUrl) : EventArgs
{
    public IFrame Frame { get; } = frame;
    public CefErrorCode ErrorCode { get; } = errorCode;
    public string FailedUrl { get; } = failedUrl;
}

public class StatusMessageEventArgs(string? value) : EventArgs
{
    public string? Value { get; } = value;
}

public interface IRequestCallback { }

public interface IJsDialogCallback : IDisposable
{
    void Continue(bool success, string userInput = "");
}

public interface IMediaAccessCallback : IDisposable
{
    void Continue(MediaAccessPermissionType allowedPermissions);
    void Cancel();
}

public interface IPermissionPromptCallback : IDisposable
{
    void Continue(PermissionRequestResult result);
}

// The handlers a browser holds. The stand-in raises no browser events, so none calls into them.
public interface IRequestHandler { }
public interface IResourceRequestHandler { }
public interface ILoadHandler { }
public interface IDisplayHandler { }
public interface IFindHandler { }
public interface IJsDialogHandler { }
public interface IPermissionHandler { }
public interface ILifeSpanHandler { }
public interface IContextMenuHandler { }

public interface IRenderProcessMessageHandler
{
    void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
    void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
    void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode? node);
    void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception);
}

// Implemented by the program's download list; the stand-in starts no download.
public interface IDownloadHandler
{
    bool OnBeforeDownload(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IBeforeDownloadCallback callback);
    void OnDownloadUpdated(IWebBrowser chromiumWebBrowser, IBrowser browser, DownloadItem downloadItem, IDownloadItemCallback callback);
}

public class DownloadItem
{
    public int Id { get; set; }
    public string SuggestedFileName { get; set; } = "";
    public string FullPath { get; set; } = "";
    public long ReceivedBytes { get; set; }
    public long TotalBytes { get; set; }
    public bool IsInProgress { get; set; }
    public bool IsComplete { get; set; }
    public bool IsCancelled { get; set; }
}

public interface IBeforeDownloadCallback : IDisposable
{
    void Continue(string downloadPath, bool showDialog);
}

public interface IDownloadItemCallback
{
    void Cancel();
}

public interface IContextMenuParams
{
    string LinkUrl { get; }
    string SelectionText { get; }
}

public interface IMenuModel
{
    int Count { get; }
    bool AddSeparator();
    bool AddItem(CefMenuCommand commandId, string label);
}

// Commands from UserFirst on are the program's own menu entries.
public enum CefMenuCommand { UserFirst = 26500 }

// Only passed through by the program.
public enum CefEventFlags { }

public class LoadingStateChangedEventArgs(bool isLoading) : EventArgs
{
    public bool IsLoading { get; } = isLoading;
}

public class FrameLoadEndEventArgs(IFrame frame, int httpStatusCode) : EventArgs
{
    public IFrame Frame { get; } = frame;
    public string Url => Frame.Url;
    public int HttpStatusCode { get; } = httpStatusCode;
}
