/*
 * Defines the engine-neutral tab contract the shell works against, and a Chromium implementation
 * that forwards each member to a wrapped ChromiumWebBrowser. The shell places Element in its
 * layout and calls navigation, printing, find and audio members without knowing the engine. Calls
 * that need the native browser host use null-conditional access, so before the host exists they do
 * nothing, or return early in Find.
 */
using CefSharp;
using CefSharp.Wpf;

namespace BravaRio.Browser;

public enum TabEngine { Chromium, Edge }

/// <summary>
/// Was die Shell von einem Tab braucht - egal ob Chromium (CEF) oder System-Edge.
/// </summary>
public interface ITabView : IDisposable
{
    TabEngine Kind { get; }
    System.Windows.FrameworkElement Element { get; }

    bool CanGoBack { get; }
    bool CanGoForward { get; }
    double ZoomLevel { get; set; }

    void Load(string url);
    void Back();
    void Forward();
    void Reload(bool ignoreCache = false);
    void Stop();
    void FocusPage();

    void Print();
    Task<bool> PrintToPdfAsync(string path);

    void ShowDevTools();
    void SetMuted(bool muted);

    /// <summary>Auf der Seite suchen (STRG+F).</summary>
    void Find(string text, bool forward, bool findNext);
    void StopFind();
}

public sealed class CefTabView : ITabView
{
    public CefTabView(ChromiumWebBrowser browser) => Browser = browser;

    public ChromiumWebBrowser Browser { get; }
    public TabEngine Kind => TabEngine.Chromium;
    public System.Windows.FrameworkElement Element => Browser;

    public bool CanGoBack => Browser.CanGoBack;
    public bool CanGoForward => Browser.CanGoForward;
    public double ZoomLevel { get => Browser.ZoomLevel; set => Browser.ZoomLevel = value; }

    public void Load(string url)
    {
        // LoadUrl cannot be used before the browser is initialized, so the URL is stored in
        // Address and loaded once the control is created.
        if (Browser.IsBrowserInitialized) Browser.LoadUrl(url); else Browser.Address = url;
    }
    public void Back() => Browser.Back();
    public void Forward() => Browser.Forward();
    public void Reload(bool ignoreCache = false)
    {
        // A cache-bypassing reload needs the native browser, so the call is skipped if that
        // browser does not exist yet.
        if (ignoreCache) Browser.GetBrowser()?.Reload(true); else Browser.Reload();
    }
    public void Stop() => Browser.Stop();
    public void FocusPage() => Browser.Focus();

    public void Print() => Browser.Print();
    public Task<bool> PrintToPdfAsync(string path) => Browser.PrintToPdfAsync(path);

    public void ShowDevTools() => Browser.ShowDevTools();
    public void SetMuted(bool muted) => Browser.GetBrowserHost()?.SetAudioMuted(muted);

    public void Find(string text, bool forward, bool findNext)
    {
        IBrowserHost? h = Browser.GetBrowserHost();
        if (h == null) return;
        // Empty text clears all highlights instead of searching. Matching is always
        // case-insensitive, and findNext continues from the previous hit.
        if (text.Length == 0) h.StopFinding(true); else h.Find(text, forward, false, findNext);
    }
    public void StopFind() => Browser.GetBrowserHost()?.StopFinding(true);

    /// <summary>
    /// Disposing the view disposes the wrapped browser, so the view owns it.
    /// </summary>
    public void Dispose() => Browser.Dispose();
}
