// Stand-in for CefSharp (Chromium), which no registry here serves: the popup handler builder of
// CefSharp.Wpf.Experimental. No popup ever opens here, so the delegates are never called.
namespace CefSharp.Wpf.Experimental;

public enum PopupCreation { Cancel, Continue }

public delegate PopupCreation OnBeforePopupCreatedDelegate(IWebBrowser chromiumWebBrowser, IBrowser browser,
    IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition,
    bool userGesture, IBrowserSettings browserSettings);

public delegate void OnPopupCreatedDelegate(ChromiumWebBrowser control, IBrowser browser, IFrame frame, string targetUrl);

public delegate void OnPopupDestroyedDelegate(ChromiumWebBrowser control, IBrowser browser);

public class LifeSpanHandler : ILifeSpanHandler
{
    public static LifeSpanHandler Create(Func<ChromiumWebBrowser> chromiumWebBrowserCreated) => new();
    public LifeSpanHandler OnBeforePopupCreated(OnBeforePopupCreatedDelegate handler) => this;
    public LifeSpanHandler OnPopupCreated(OnPopupCreatedDelegate handler) => this;
    public LifeSpanHandler OnPopupDestroyed(OnPopupDestroyedDelegate handler) => this;
    public ILifeSpanHandler Build() => this;
}
