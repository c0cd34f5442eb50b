using System.Collections.Concurrent;
using System.ComponentModel;
using System.Windows;
using CefSharp;
using CefSharp.Wpf;
using Microsoft.Web.WebView2.Core;
using BravaRio.Core.Filters;
using BravaRio.Core.Shields;
using BravaRio.Services;

namespace BravaRio.Browser;

/// <summary>
/// Ein Tab: seine Seitenansicht (Chromium oder Edge), ihr Zustand für die Oberfläche und die
/// Wünsche der Seite (neuer Tab, Popup, Engine-Wechsel, Schließen), die das Fenster erfüllt.
/// </summary>
public sealed class BrowserTab : INotifyPropertyChanged
{
    private string _pageUrl = "", _title = "Neuer Tab";
    private bool _isLoading, _isActive, _isMuted, _isAudible;
    private double _progress;
    /// <summary>Upgraded https address → the http address it came from. Written on CEF's IO thread.</summary>
    private readonly ConcurrentDictionary<string, string> _upgrades = new();

    /// <param name="popup">The browser Chromium already created for a popup; the tab takes it over.</param>
    public BrowserTab(BrowserEngine engine, bool isPrivate, TabEngine kind, ChromiumWebBrowser? popup)
    {
        Engine = engine;
        IsPrivate = isPrivate;
        Kind = kind;
        if (kind == TabEngine.Edge)
        {
            EdgeView = new EdgeTabView(this);
            View = EdgeView;
            return;
        }
        var b = popup ?? new ChromiumWebBrowser();
        // A popup already shares its opener's context; a new private tab gets the in-memory one.
        if (isPrivate && popup is null) b.RequestContext = engine.GetPrivateContext();
        Cef = b;
        View = new CefTabView(b);
        Handlers.Attach(this);
        b.AddressChanged += (_, e) => OnAddressChanged((string)e.NewValue);
        // Empty titles are ignored, as in Edge tabs.
        b.TitleChanged += (_, e) => { if (e.NewValue is string { Length: > 0 } t) Title = t; };
        b.LoadingStateChanged += (_, e) => Dispatch(() =>
        {
            IsLoading = e.IsLoading;
            Changed(nameof(CanGoBack));
            Changed(nameof(CanGoForward));
        });
        b.FrameLoadEnd += (_, e) =>
        {
            // History only records successful http(s) pages in non-private tabs.
            if (!e.Frame.IsMain || IsPrivate || e.HttpStatusCode is < 200 or >= 400
                || !e.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return;
            var url = e.Url;
            Dispatch(() => Engine.Data.AddVisit(url, Title));
        };
    }

    public BrowserEngine Engine { get; }
    public TabEngine Kind { get; }
    public bool IsPrivate { get; }
    public ITabView View { get; }
    public ChromiumWebBrowser? Cef { get; }
    public EdgeTabView? EdgeView { get; }
    public ShieldStats Stats { get; } = new();

    public string PageUrl => _pageUrl;
    /// <summary>What the address bar shows: neo: pages in readable form.</summary>
    public string Address => NeoScheme.DisplayUrl(_pageUrl);
    public string Host => Domains.HostOf(_pageUrl);
    /// <summary>Everything that isn't a web page (start page, error page, file, extension page).</summary>
    public bool IsInternal => !_pageUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !IsSecure;
    public bool IsSecure => _pageUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    public int Blocked => Stats.Blocked;
    public bool CanGoBack => View.CanGoBack;
    public bool CanGoForward => View.CanGoForward;

    public string Title { get => _title; set => Set(ref _title, value); }
    public bool IsLoading { get => _isLoading; set => Set(ref _isLoading, value); }
    public double Progress { get => _progress; set => Set(ref _progress, value); }
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    public bool IsMuted { get => _isMuted; set => Set(ref _isMuted, value); }
    public bool IsAudible { get => _isAudible; set => Set(ref _isAudible, value); }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<BrowserTab, string, bool>? NewTabRequested;
    public event Action<BrowserTab, ChromiumWebBrowser>? PopupTabCreated;
    public event Action<BrowserTab, CoreWebView2NewWindowRequestedEventArgs, CoreWebView2Deferral>? EdgePopupRequested;
    public event Action<BrowserTab, string, TabEngine>? EngineSwitchRequested;
    public event Action<BrowserTab>? CloseRequested;
    public event Action<BrowserTab, bool>? FullscreenChanged;
    public event Action<BrowserTab, string>? StatusMessage;
    public event Action<BrowserTab, int, int>? FindResult;

    public void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        Changed(name);
    }

    /// <summary>Completes once the view can navigate: an Edge view when its core is ready.</summary>
    public Task Load(string url)
    {
        View.Load(url);
        return EdgeView?.Ready ?? Task.CompletedTask;
    }

    /// <summary>Runs on the WPF thread, later; handlers call in from Chromium's threads.</summary>
    public static void Dispatch(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

    // The page's wishes reach the window on the WPF thread.
    public void RequestNewTab(string url, bool background) => Dispatch(() => NewTabRequested?.Invoke(this, url, background));
    public void RequestPopupTab(ChromiumWebBrowser control) => Dispatch(() => PopupTabCreated?.Invoke(this, control));
    public void RequestEdgePopup(CoreWebView2NewWindowRequestedEventArgs e, CoreWebView2Deferral deferral)
        => Dispatch(() => EdgePopupRequested?.Invoke(this, e, deferral));
    public void RequestEngineSwitch(string url, TabEngine kind) => Dispatch(() => EngineSwitchRequested?.Invoke(this, url, kind));
    public void RequestClose() => Dispatch(() => CloseRequested?.Invoke(this));
    public void SetFullscreen(bool on) => Dispatch(() => FullscreenChanged?.Invoke(this, on));
    public void SetStatus(string text) => Dispatch(() => StatusMessage?.Invoke(this, text));
    public void SetFindResult(int ordinal, int count) => Dispatch(() => FindResult?.Invoke(this, ordinal, count));

    public void CountBlocked(string url)
    {
        Stats.AddBlocked(url);
        Interlocked.Increment(ref Engine.TotalBlocked);
        Dispatch(() => Changed(nameof(Blocked)));
    }

    /// <summary>A new page starts new stats.</summary>
    public void OnMainFrameNavigation(string url)
    {
        Stats.Reset();
        Dispatch(() => Changed(nameof(Blocked)));
    }

    public void OnAddressChanged(string url)
    {
        _pageUrl = url;
        foreach (var name in new[] { nameof(PageUrl), nameof(Address), nameof(Host), nameof(IsInternal), nameof(IsSecure) })
            Changed(name);
    }

    public void RememberUpgrade(string httpsUrl, string httpUrl) => _upgrades[httpsUrl] = httpUrl;

    /// <summary>The http address an upgraded https address came from, or null.</summary>
    public string? UpgradedFrom(string url) => _upgrades.TryGetValue(url, out var http) ? http : null;

    /// <summary>The tab strip shows titles only, so there is no icon to load.</summary>
    public void LoadFavicon(IList<string> urls) { }
}
