// Stand-in for CefSharp (Chromium), which no registry here serves: the browser element is a plain
// WPF control that renders nothing; the handlers assigned to it stay on it.
using System.Windows;
using System.Windows.Controls;

namespace CefSharp.Wpf;

public class ChromiumWebBrowser : Control, IWebBrowser, IDisposable
{
    public IRequestHandler? RequestHandler { get; set; }
    public ILifeSpanHandler? LifeSpanHandler { get; set; }
    public IDownloadHandler? DownloadHandler { get; set; }
    public IJsDialogHandler? JsDialogHandler { get; set; }
    public IPermissionHandler? PermissionHandler { get; set; }
    public IDisplayHandler? DisplayHandler { get; set; }
    public IFindHandler? FindHandler { get; set; }
    public IRenderProcessMessageHandler? RenderProcessMessageHandler { get; set; }
    public ILoadHandler? LoadHandler { get; set; }
    public IContextMenuHandler? MenuHandler { get; set; }
    public IRequestContext? RequestContext { get; set; }

    // Declared for the program's handlers; the element never loads a page, so none is raised.
#pragma warning disable CS0067
    public event DependencyPropertyChangedEventHandler? AddressChanged;
    public event DependencyPropertyChangedEventHandler? TitleChanged;
    public event EventHandler<LoadingStateChangedEventArgs>? LoadingStateChanged;
    public event EventHandler<FrameLoadEndEventArgs>? FrameLoadEnd;
#pragma warning restore CS0067

    public string Address { get; set; } = "";
    public double ZoomLevel { get; set; }
    // No Chromium browser is ever created behind the element.
    public bool IsBrowserInitialized => false;
    public bool CanGoBack => false;
    public bool CanGoForward => false;

    public IBrowser? GetBrowser() => null;
    public IBrowserHost? GetBrowserHost() => null;
    public void LoadUrl(string url) => Address = url;
    public void Back() { }
    public void Forward() { }
    public void Reload() { }
    public void Stop() { }
    public void Print() { }
    public Task<bool> PrintToPdfAsync(string path) => Task.FromResult(false);
    public void ShowDevTools() { }
    public void Dispose() { }
}
