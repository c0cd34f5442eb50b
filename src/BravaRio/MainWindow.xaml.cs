/*
 * Runs the browser's main window: an observable list of tabs, each owning a browser view that sits
 * in one shared host panel and is visible only while its tab is active. Tab events (new tab,
 * popup, engine switch, close, fullscreen, status, find results, property changes) lead back into
 * AddTab, ReplaceTab, CloseTab and UpdateChrome, and UpdateChrome redraws address bar, shield,
 * star and zoom badge for the active tab only. The address box drives suggestions and navigation,
 * while the side panel, bookmarks bar and menus are rebuilt as plain WPF elements from the
 * engine's data store whenever they are shown or change. A window hook sizes the borderless
 * maximized window to its monitor. Closing cancels the first Close, saves and shuts down
 * asynchronously, then ends the application itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CefSharp.Wpf;
using BravaRio.Browser;
using BravaRio.Core.Data;
using BravaRio.Core.Filters;
using BravaRio.Core.Shields;
using BravaRio.Dialogs;
using BravaRio.Services;

namespace BravaRio;

/// <summary>
/// Das Browserfenster: rahmenlose Chrome im Neon-Theme, Tabs in eigener
/// Titelzeile, Adress- und Lesezeichenleiste, ausklappbares Panel
/// (Verlauf/Lesezeichen/Downloads), Browseransicht darunter. Mehrere Tabs
/// (Strg+T), Filterlisten-Updates, Crash-Rettung und Auto-Speichern laufen
/// im Hintergrund.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared engine behind every tab: session info, data store with prefs, bookmarks and history,
    /// shield policy, downloads, and the hooks wired in the constructor.
    /// </summary>
    private readonly BrowserEngine _engine;
    /// <summary>
    /// Bound as the tab strip's ItemsSource, so its order is the visible tab order; indexes into it
    /// set insert positions, Ctrl+number targets and the neighbour chosen on close.
    /// </summary>
    private readonly ObservableCollection<BrowserTab> _tabs = new();
    /// <summary>
    /// Filled only by CloseTab, and only with non-private, non-internal tabs that had a page URL;
    /// ReopenClosed pops the most recent one first.
    /// </summary>
    private readonly Stack<string> _closedTabs = new();   // Strg+Umschalt+T
    /// <summary>
    /// Read once at construction for window placement and theme; SaveWindow loads its own copy
    /// instead of writing this one.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    /// <summary>
    /// Started only when the AutoSaveMinutes preference is above zero.
    /// </summary>
    private readonly DispatcherTimer _autoSave = new();
    /// <summary>
    /// Default display time of a toast; Toast resets the timer to it on every new message.
    /// </summary>
    private static readonly TimeSpan ToastTime = TimeSpan.FromSeconds(2.6);
    private readonly DispatcherTimer _toastTimer = new() { Interval = ToastTime };
    /// <summary>
    /// The single tab whose view is visible and whose state fills the chrome; null only for a
    /// moment inside CloseTab and before the first tab is added.
    /// </summary>
    private BrowserTab? _active;
    /// <summary>
    /// _closing blocks a second run of the close sequence while it is awaiting, _closeConfirmed
    /// lets the final close through, _fullscreen is also read by WndProc to choose the maximized
    /// size.
    /// </summary>
    private bool _closing, _closeConfirmed, _fullscreen;
    /// <summary>
    /// Window state to go back to when fullscreen ends.
    /// </summary>
    private WindowState _stateBeforeFullscreen;
    /// <summary>
    /// Created on first click of the shield button and reused afterwards.
    /// </summary>
    private ShieldsPanel? _shieldsPopup;
    /// <summary>
    /// Makes the Edge-engine hint toast appear only on the first engine switch in this window.
    /// </summary>
    private bool _edgeHintShown;
    /// <summary>
    /// Set while arrow keys copy a suggestion into the address box, so OnAddressTextChanged does
    /// not rebuild the list it is walking through.
    /// </summary>
    private bool _suppressSuggest;
    /// <summary>
    /// Empty string means the side panel is closed; RenderSide treats any value other than history
    /// or bookmarks as downloads.
    /// </summary>
    private string _sidePanel = "";                        // "history" | "bookmarks" | "downloads"
    /// <summary>
    /// Created on first use and reused, like the shields popup.
    /// </summary>
    private ExtensionsPanel? _extensionsPopup;
    /// <summary>
    /// Search box of the history or bookmarks panel; null for downloads, so RenderSide then filters
    /// with an empty string.
    /// </summary>
    private TextBox? _sideFilter;
    /// <summary>
    /// Set by SwitchProfile; OnClosing reads it after saving to start a new process with the
    /// profile choice.
    /// </summary>
    private bool _restartWithProfileChoice;

    /// <summary>
    /// Wires engine callbacks, opens the start tabs, sets up shortcuts, auto-save and the startup
    /// work run once the window has loaded.
    /// </summary>
    public MainWindow(BrowserEngine engine, IReadOnlyList<string> startUrls, bool recovered)
    {
        _engine = engine;
        // Must run before any named element such as TabStrip or ProfileName is touched.
        InitializeComponent();
        TabStrip.ItemsSource = _tabs;

        // When Compat.IsWine is true the suggestion popup is created without transparency.
        if (Compat.IsWine) SuggestPopup.AllowsTransparency = false;

        // The chip shows the profile's name and colour; the colour string is parsed by WPF's
        // ColorConverter, and a value it cannot parse throws and is ignored, leaving the fill from
        // the XAML.
        ProfileName.Text = engine.Session.Info.Name;
        try { ProfileDot.Fill = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(engine.Session.Info.Color)); }
        catch { }
        // Placement and size are applied before the window is shown; the bookmarks bar is then
        // filled and shown or hidden from the preference.
        RestoreWindow();
        RenderBookmarksBar();
        BookmarksBar.Visibility = engine.Data.Prefs.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;

        // Externe Ereignisse
        engine.OpenPrivateRequested = url => Dispatcher.BeginInvoke(() => AddTab(url, true, true));
        // Asks whether to open the WebView2 runtime download page in a new tab; declining does
        // nothing.
        engine.EdgeMissing = () => Dispatcher.BeginInvoke(() =>
        {
            if (MessageDialog.Show(this, "Streaming mit Kopierschutz",
                    "Netflix, Prime Video & Co. brauchen Kopierschutz (PlayReady) und lizenzierte Codecs. "
                    + "BravaRio nutzt dafür die Edge-Engine von Windows (WebView2-Laufzeit) – sie ist auf "
                    + "diesem PC nicht installiert oder ließ sich nicht starten.\n\n"
                    + "WebView2-Laufzeit jetzt herunterladen? (Danach BravaRio neu starten.)",
                    MessageBoxButton.YesNo, DialogIcon.Question) == MessageBoxResult.Yes)
                AddTab("https://developer.microsoft.com/microsoft-edge/webview2/");
        });
        // These engine callbacks are queued onto the window's dispatcher with BeginInvoke, so tab
        // and UI changes happen on the UI thread.
        engine.SearchRequested = text => Dispatcher.BeginInvoke(() =>
            AddTab(AddressInput.Resolve(text, SearchEngines.ById(engine.Data.Prefs.SearchEngine))));

        // A new download opens the downloads panel, or only redraws it when it is already the open
        // panel; list changes redraw it only while it is open.
        engine.Downloads.Started += item => { if (_sidePanel != "downloads") ShowSide("downloads"); else RenderSide(); };
        engine.Downloads.Items.CollectionChanged += (_, _) => { if (_sidePanel == "downloads") RenderSide(); };

        // The rule count is the sum of network and cosmetic rules, formatted with group separators
        // by N0, e.g. 12345 becomes 12,345 in an English culture.
        engine.FiltersReloaded += () => Dispatcher.BeginInvoke(() =>
            Toast($"Filterlisten aktualisiert · {engine.Policy.Engine.NetworkRuleCount + engine.Policy.Engine.CosmeticRuleCount:N0} Regeln"));

        // Tabs
        var prefs = engine.Data.Prefs;
        // Start URLs are normalized and any that resolve to an empty string are dropped. With none
        // left, the saved tabs are used if RestoreTabs is on, and otherwise the home page, so at
        // least one tab always exists; e.g. no arguments, RestoreTabs on and two saved URLs give
        // two tabs.
        var initial = startUrls.Select(Normalize).Where(u => u.Length > 0).ToList();
        if (initial.Count == 0 && prefs.RestoreTabs && prefs.LastTabs.Count > 0) initial.AddRange(prefs.LastTabs);
        if (initial.Count == 0) initial.Add(HomeUrl);
        // Tabs are added without activation, yet AddTab still activates the first one because
        // _active is null then, so Activate(_tabs[0]) below returns at once.
        foreach (var url in initial) AddTab(url, activate: false);
        Activate(_tabs[0]);

        // Tastatur & Fensterzustand
        PreviewKeyDown += OnShortcut;
        // Tab widths depend on the host's width, so every resize recomputes them.
        SizeChanged += (_, _) => LayoutTabs();
        // The maximize button swaps its icon glyph with the window state.
        StateChanged += (_, _) => MaxButton.Content = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";

        // One-shot behaviour: each tick hides the toast and stops the timer until the next Toast
        // starts it again.
        _toastTimer.Tick += (_, _) => { HideToast(); _toastTimer.Stop(); };

        // Auto-Speichern
        var minutes = Math.Max(0, prefs.AutoSaveMinutes);
        // A negative preference is clamped to zero and so also switches auto-save off.
        if (minutes > 0)
        {
            _autoSave.Interval = TimeSpan.FromMinutes(minutes);
            // Exceptions from a save are caught and logged, so a failing auto-save only writes to
            // the log.
            _autoSave.Tick += async (_, _) =>
            {
                try { await engine.AutoSaveAsync(); }
                catch (Exception exception) { App.Log(exception); }
            };
            _autoSave.Start();
        }

        // Runs once the layout exists: tab widths need the host's actual width, then the crash
        // notice, the update check, and a filter list update called with false, whose errors are
        // logged.
        Loaded += async (_, _) =>
        {
            LayoutTabs();
            if (recovered) Toast("Letzte Sitzung wurde nach einem Absturz wiederhergestellt.");
            UpdateService.CheckOnStartup(this);
            try { await engine.UpdateFiltersAsync(false); } catch (Exception exception) { App.Log(exception); }
        };
    }

    /// <summary>
    /// An empty or whitespace HomePage preference falls back to the internal start page.
    /// </summary>
    private string HomeUrl => string.IsNullOrWhiteSpace(_engine.Data.Prefs.HomePage)
        ? NeoScheme.StartUrl : _engine.Data.Prefs.HomePage;

    // ------------------------------------------------------------------ Tabs --

    private string Normalize(string input)
    {
        // An existing local file path becomes an absolute file URI; anything else goes through
        // AddressInput.Resolve with the chosen search engine, and callers drop an empty result.
        if (File.Exists(input)) return new Uri(Path.GetFullPath(input)).AbsoluteUri;
        return AddressInput.Resolve(input, SearchEngines.ById(_engine.Data.Prefs.SearchEngine));
    }

    /// <summary>Wird vom Einzelinstanz-Pfad aufgerufen, wenn BravaRio bereits läuft.</summary>
    public void OpenFromOutside(IReadOnlyList<string> urls)
    {
        // A minimized window is restored before being brought to front, then each resolvable URL
        // opens as a new activated tab.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        foreach (var url in urls.Select(Normalize).Where(u => u.Length > 0)) AddTab(url);
    }

    /// <param name="kind">
    ///   Engine der neuen Seite. Bleibt sie weg, entscheidet der Browser selbst
    ///   (<see cref="BrowserEngine.EngineFor"/>). Wird ein Tab auf eine andere
    ///   Engine umgebaut, übergibt <see cref="ReplaceTab"/> sie explizit.
    /// </param>
    /// <param name="popup">
    ///   Bereits vom Browser geöffnetes Popup (target="_blank", window.open): der
    ///   Tab übernimmt es, ohne ein zweites Fenster zu erzeugen.
    /// </param>
    public BrowserTab AddTab(string url, bool activate = true, bool isPrivate = false, int? index = null,
        ChromiumWebBrowser? popup = null, TabEngine? kind = null)
    {
        // A popup control is a Chromium browser, so its tab is always Chromium; otherwise an
        // explicit kind wins, and without one the engine chooses from URL and privacy with
        // Chromium as the fallback.
        var tabKind = popup is not null ? TabEngine.Chromium : kind ?? _engine.EngineFor(url, isPrivate, TabEngine.Chromium);
        var tab = new BrowserTab(_engine, isPrivate, tabKind, popup);
        // Tabs opened from a page inherit its privacy and go directly to its right; background
        // links are added without activation.
        tab.NewTabRequested += (from, target, background)
            => AddTab(target, !background, from.IsPrivate, _tabs.IndexOf(from) + 1);
        tab.PopupTabCreated += (from, control)
            => AddTab("", true, from.IsPrivate, _tabs.IndexOf(from) + 1, control);
        // Edge pop-ups, engine switches, close requests and fullscreen changes are handled by this
        // window; status text and find results are shown only when they come from the active tab.
        tab.EdgePopupRequested += OnEdgePopup;
        tab.EngineSwitchRequested += ReplaceTab;
        tab.CloseRequested += t => CloseTab(t);
        tab.FullscreenChanged += (_, on) => SetFullscreen(on);
        tab.StatusMessage += (t, text) => { if (t == _active) ShowStatus(text); };
        tab.FindResult += (t, ordinal, count) =>
        {
            if (t == _active) FindCount.Text = count == 0 ? "keine" : $"{ordinal} von {count}";
        };
        tab.PropertyChanged += OnTabPropertyChanged;

        // Every view starts collapsed; only Activate makes one visible, so exactly one view shows
        // at a time.
        tab.View.Element.Visibility = Visibility.Collapsed;
        // An adopted popup already holds its page, and an empty URL leaves a blank tab that loads
        // nothing.
        if (popup is null && url.Length > 0) tab.View.Load(url);
        BrowserHost.Children.Add(tab.View.Element);
        // The insert position is clamped to 0..Count, and a missing index appends; e.g. with 3
        // tabs an index of 7 puts the tab at position 3, the end.
        _tabs.Insert(Math.Clamp(index ?? _tabs.Count, 0, _tabs.Count), tab);
        LayoutTabs();
        // The tab is activated when asked, or when no tab is active yet, so the window is never
        // left without an active tab.
        if (activate || _active is null) Activate(tab);
        return tab;
    }

    /// <summary>
    /// Rebuilds a tab in another engine: the new tab takes the old one's position, which pushes the
    /// old tab one step right, and the old tab is then closed without being remembered; e.g. old at
    /// index 2, new inserted at 2, old moved to 3 and closed.
    /// </summary>
    private void ReplaceTab(BrowserTab old, string url, TabEngine kind)
    {
        var index = _tabs.IndexOf(old);
        // Nothing happens for a tab that is no longer listed or already runs in the requested
        // engine.
        if (index < 0 || old.Kind == kind) return;
        var wasActive = _active == old;
        var tab = AddTab(url, false, old.IsPrivate, index, kind: kind);
        // Activating the replacement first means CloseTab no longer sees the old tab as active and
        // does not pick a neighbour.
        if (wasActive) Activate(tab);
        CloseTab(old, remember: false);

        if (kind == TabEngine.Edge && !_edgeHintShown)
        {
            _edgeHintShown = true;
            Toast(StreamingHint(url));
        }
    }

    /// <summary>
    /// Hinweis beim ersten Wechsel in die Edge-Engine – mit dem Grund, warum
    /// diese Seite dort läuft.
    /// </summary>
    private string StreamingHint(string url)
        => StreamingSites.IsStreaming(url)
            ? "Streaming mit Kopierschutz – läuft in der Edge-Engine (Kennzeichen „Edge“ in der Adresszeile)"
            : "Erweiterungen aktiv – Seite läuft in der Edge-Engine";

    /// <summary>
    /// Holds WebView2's new-window request via the deferral until a new Edge tab next to the opener
    /// has its view ready; assigning that view's CoreWebView2 to NewWindow makes the popup open
    /// inside the tab. The deferral is completed in finally, also when creation fails and the error
    /// is only logged.
    /// </summary>
    private async void OnEdgePopup(BrowserTab from, Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs e,
        Microsoft.Web.WebView2.Core.CoreWebView2Deferral deferral)
    {
        try
        {
            var tab = AddTab("", true, from.IsPrivate, _tabs.IndexOf(from) + 1, kind: TabEngine.Edge);
            e.NewWindow = (await tab.EdgeView!.Ready)!;
            e.Handled = true;
        }
        catch (Exception ex)
        {
            App.Log(ex);
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// Hides the previous view, shows the new one, closes find, clears the status bubble and
    /// recomputes the Edge margins before redrawing the chrome.
    /// </summary>
    private void Activate(BrowserTab tab)
    {
        if (_active == tab) return;
        if (_active is not null)
        {
            _active.IsActive = false;
            _active.View.Element.Visibility = Visibility.Collapsed;
        }
        _active = tab;
        tab.IsActive = true;
        tab.View.Element.Visibility = Visibility.Visible;
        CloseFind();
        ShowStatus("");
        UpdateAirspace();
        UpdateChrome();
        // A tab without an address gets keyboard focus in the address box, queued at Input
        // priority so it runs after the current input handling; otherwise the page gets focus.
        if (tab.Address.Length == 0)
        {
            Dispatcher.BeginInvoke(() => AddressBox.Focus(), System.Windows.Threading.DispatcherPriority.Input);
        }
        else
        {
            tab.View.FocusPage();
        }
    }

    /// <summary>
    /// remember is false only when ReplaceTab closes a tab it has already rebuilt, so such tabs
    /// cannot be reopened.
    /// </summary>
    private void CloseTab(BrowserTab tab, bool remember = true)
    {
        var index = _tabs.IndexOf(tab);
        if (index < 0) return;

        // Only tabs with a page URL that are neither private nor internal go onto the reopen
        // stack.
        if (remember && !tab.IsPrivate && tab.PageUrl.Length > 0 && !tab.IsInternal)
            _closedTabs.Push(tab.PageUrl);

        // Unsubscribed first so the removed tab can no longer call UpdateChrome.
        tab.PropertyChanged -= OnTabPropertyChanged;
        _tabs.RemoveAt(index);
        BrowserHost.Children.Remove(tab.View.Element);

        // Closing the last tab opens the home page in a fresh tab, so the window always keeps at
        // least one.
        if (_tabs.Count == 0)
        {
            _active = null;
            AddTab(HomeUrl);
        }
        else if (_active == tab)
        {
            _active = null;
            Activate(_tabs[Math.Min(index, _tabs.Count - 1)]);
        }

        // The view is disposed after the switch; an exception from disposing is ignored.
        try { tab.View.Dispose(); } catch { /* bereits beendet */ }

        // Shown when the closed tab was private and no private tab remains open.
        if (tab.IsPrivate && _tabs.All(t => !t.IsPrivate))
            Toast("Letzter privater Tab geschlossen – private Daten sind gelöscht.");
        LayoutTabs();
    }

    /// <summary>
    /// Width per tab is (host width − 50, at least 200) divided by the tab count, minus 3, clamped
    /// to 56..232; e.g. width 1250: 5 tabs give 237, clamped to 232, and 20 tabs give 57.
    /// </summary>
    private void LayoutTabs()
    {
        // Does nothing until the tab strip sits inside a FrameworkElement.
        if (TabStrip.Parent is not FrameworkElement host) return;
        var width = Math.Clamp(Math.Max(200, host.ActualWidth - 50) / Math.Max(1, _tabs.Count) - 3, 56, 232);
        TabStrip.Tag = width;   // die Tab-Vorlage bindet ihre Breite an diesen Wert
    }

    /// <summary>
    /// Background tab changes are ignored; their chrome is redrawn when they are activated.
    /// </summary>
    private void OnTabPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BrowserTab tab) return;
        if (tab != _active) return;
        UpdateChrome();
    }

    /// <summary>
    /// Aktualisiert Adresszeile, Schild und Lesezeichen-Stern.
    /// </summary>
    private void UpdateChrome()
    {
        // Needs an active tab; every part below reads from it alone.
        var tab = _active;
        if (tab is null) return;
        // The address text is left alone while the user is typing in the box.
        if (!AddressBox.IsKeyboardFocused) AddressBox.Text = tab.Address;
        Title = tab.Title + " – BravaRio";
        BackButton.IsEnabled = tab.CanGoBack;
        ForwardButton.IsEnabled = tab.CanGoForward;
        ReloadButton.Content = tab.IsLoading ? "\uE711" : "\uE72C";
        ReloadButton.ToolTip = tab.IsLoading ? "Laden abbrechen (Esc)" : "Neu laden (F5)";

        // The progress line spans the window width times progress, with progress at least 0.05 and
        // the width at least 30 px; e.g. window 1000 px, progress 0.02 gives 0.05, so 50 px.
        if (tab.IsLoading && tab.Progress < 1)
        {
            ProgressLine.Visibility = Visibility.Visible;
            ProgressLine.Width = Math.Max(30, ActualWidth * Math.Max(0.05, tab.Progress));
        }
        else
        {
            ProgressLine.Visibility = Visibility.Collapsed;
        }

        // Internal pages, HTTPS pages and all other pages each get their own glyph, colour
        // resource and tooltip.
        if (tab.IsInternal)
        {
            SecurityGlyph.Text = "\uE721";
            SecurityGlyph.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            SecurityGlyph.ToolTip = "Suchen oder Adresse eingeben";
        }
        else if (tab.IsSecure)
        {
            SecurityGlyph.Text = "\uE72E";
            SecurityGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Success");
            SecurityGlyph.ToolTip = "Sichere Verbindung (HTTPS)";
        }
        else
        {
            SecurityGlyph.Text = "\uE7BA";
            SecurityGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Warning");
            SecurityGlyph.ToolTip = "Nicht sicher – unverschlüsselte Verbindung (http)";
        }

        // The shield counts as on when the policy store's entry for the tab's host is enabled and
        // the page is not internal.
        var shieldOn = _engine.Policy.Store.For(tab.Host).Enabled && !tab.IsInternal;
        ShieldGlyph.SetResourceReference(TextBlock.ForegroundProperty, shieldOn ? "Accent" : "TextMute");
        ShieldGlyph.Effect = shieldOn ? (System.Windows.Media.Effects.Effect)FindResource("GlowCyan") : null;
        // The badge appears only with the shield on and at least one block, and the count shows as
        // 99+ from 100 up.
        ShieldBadge.Visibility = shieldOn && tab.Blocked > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShieldCount.Text = tab.Blocked > 99 ? "99+" : tab.Blocked.ToString();
        ShieldButton.ToolTip = tab.IsInternal ? "Schutzschild"
            : shieldOn ? $"Schutzschild AN · {tab.Blocked} blockiert" : "Schutzschild für diese Seite AUS";

        // The Edge badge is visible only for Edge tabs.
        EngineBadge.Visibility = tab.Kind == TabEngine.Edge ? Visibility.Visible : Visibility.Collapsed;
        EngineBadge.ToolTip = tab.Kind == TabEngine.Edge
            ? "Dieser Tab läuft in der Edge-Engine von Windows: Streaming mit Kopierschutz (Netflix, Prime Video …) "
              + "und Chrome-Erweiterungen. Schutzschild ist aktiv."
            : null;

        // The star is filled only when the page URL matches a stored bookmark; internal pages
        // never count as bookmarked.
        var isBookmarked = !tab.IsInternal && _engine.Data.FindBookmark(tab.PageUrl) is not null;
        StarButton.Content = isBookmarked ? "\uE735" : "\uE734";
        StarButton.SetResourceReference(Control.ForegroundProperty, isBookmarked ? "Warning" : "TextDim");

        // The zoom level maps to 1.2 to the power of the level, in percent: level 1 shows 120 %,
        // level −1 shows 83 %, level 0.5 shows 110 %; near 0 the badge is hidden.
        var zoom = tab.View.ZoomLevel;
        ZoomBadge.Visibility = Math.Abs(zoom) > 0.01 ? Visibility.Visible : Visibility.Collapsed;
        ZoomBadge.Content = $"{Math.Round(Math.Pow(1.2, zoom) * 100)} %";
        // An open shields popup is kept in step with the active tab.
        if (_shieldsPopup?.IsOpen == true) _shieldsPopup.Refresh(tab);
    }

    /// <summary>
    /// Left press activates the tab; a double click is marked handled there.
    /// </summary>
    private void OnTabMouseDown(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BrowserTab tab) return;
        if (e.ChangedButton == MouseButton.Left)
        {
            Activate(tab);
            if (e.ClickCount == 2) e.Handled = true;
        }
    }

    /// <summary>
    /// Middle release closes the tab, right release opens its context menu.
    /// </summary>
    private void OnTabMouseUp(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not BrowserTab tab) return;
        if (e.ChangedButton == MouseButton.Middle)
        {
            CloseTab(tab);
            return;
        }

        if (e.ChangedButton == MouseButton.Right)
        {
            ShowTabMenu(tab, (FrameworkElement)sender!);
        }
    }

    /// <summary>
    /// Kontextmenü eines Tabs: Neu laden, Duplizieren, Ton, Schließen, Rest schließen.
    /// </summary>
    private void ShowTabMenu(BrowserTab tab, FrameworkElement target)
    {
        // The menu is built anew on every right click, so labels such as mute or unmute follow the
        // current state; Item adds entries in call order.
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = target };
        Item("Neu laden", () => tab.View.Reload(), "F5");
        Item("Duplizieren", () => AddTab(tab.PageUrl, true, tab.IsPrivate, _tabs.IndexOf(tab) + 1));
        Item(tab.IsMuted ? "Ton einschalten" : "Ton ausschalten", delegate
        {
            // The tab's flag is flipped first and the view is then muted to match it.
            tab.IsMuted = !tab.IsMuted;
            tab.View.SetMuted(tab.IsMuted);
        });

        menu.Items.Add(new Separator());
        Item("Tab schließen", () => CloseTab(tab), "Strg+W");
        Item("Andere Tabs schließen", () =>
        {
            // A snapshot is taken with ToList because CloseTab removes from _tabs while the loop
            // runs.
            foreach (var other in _tabs.Where(t => t != tab).ToList()) CloseTab(other);
        });
        Item("Tabs rechts schließen", () =>
        {
            // Everything after the clicked tab's index is closed, again from a snapshot.
            foreach (var other in _tabs.Skip(_tabs.IndexOf(tab) + 1).ToList()) CloseTab(other);
        });
        // The reopen entry appears only while the stack holds a URL.
        if (_closedTabs.Count > 0) Item("Geschlossenen Tab wieder öffnen", ReopenClosed, "Strg+Umschalt+T");
        menu.IsOpen = true;

        void Item(string text, Action action, string? gesture = null)
        {
            var entry = new MenuItem
            {
                Header = text,
                InputGestureText = gesture ?? "",
            };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
    }

    /// <summary>
    /// The event is marked handled whether or not the sender carried a tab.
    /// </summary>
    private void OnTabClose(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is BrowserTab tab) CloseTab(tab);
        e.Handled = true;
    }

    private void OnNewTab(object sender, RoutedEventArgs e) => NewTab();
    private void OnNewPrivateTab(object sender, RoutedEventArgs e) => AddTab(NeoScheme.StartUrl, true, true);

    /// <summary>
    /// Opens the start page and puts keyboard focus in the address box.
    /// </summary>
    private void NewTab()
    {
        AddTab(NeoScheme.StartUrl);
        AddressBox.Focus();
    }

    /// <summary>
    /// A no-op when nothing is left to reopen.
    /// </summary>
    private void ReopenClosed()
    {
        if (_closedTabs.Count > 0) AddTab(_closedTabs.Pop());
    }

    private void OnBack(object sender, RoutedEventArgs e) => _active?.View.Back();
    private void OnForward(object sender, RoutedEventArgs e) => _active?.View.Forward();
    private void OnHome(object sender, RoutedEventArgs e) => _active?.Load(HomeUrl);

    /// <summary>
    /// While a page loads, the reload button stops it instead of reloading.
    /// </summary>
    private void OnReload(object sender, RoutedEventArgs e)
    {
        if (_active is null) return;
        if (_active.IsLoading) { _active.View.Stop(); return; }
        _active.View.Reload();
    }

    /// <summary>
    /// Input that resolves to an empty string is ignored. A new tab is used when asked or when none
    /// is active; otherwise the active tab loads the URL and the page takes focus.
    /// </summary>
    private void Navigate(string text, bool newTab = false)
    {
        var url = AddressInput.Resolve(text, SearchEngines.ById(_engine.Data.Prefs.SearchEngine));
        if (url.Length == 0) return;
        SuggestPopup.IsOpen = false;
        if (newTab || _active is null) AddTab(url);
        else
        {
            _ = _active.Load(url);
            _active.View.FocusPage();
        }
    }

    // ------------------------------------------------------------- Adresszeile --

    private void OnAddressKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                var text = AddressBox.Text;
                if (Keyboard.Modifiers == ModifierKeys.Control && !text.Contains('.') && !text.Contains(' ')) text = "www." + text + ".de";
                Navigate(text, Keyboard.Modifiers == ModifierKeys.Alt);
                e.Handled = true;
                break;
            case Key.Escape:   // Adresse wieder auf die laufende Seite zurückstellen
                SuggestPopup.IsOpen = false;
                AddressBox.Text = _active?.Address ?? "";
                _active?.View.FocusPage();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Arrow keys walk the suggestion rows. SuggestList.Tag holds the value of the highlighted row,
    /// and the index runs from −1 (none) to the last row; e.g. with 3 rows and none highlighted,
    /// Down gives 0 and Down again 1, Up from 0 gives −1, which removes the highlight but leaves
    /// the text, and Down on the last row stays there.
    /// </summary>
    private void OnAddressPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!SuggestPopup.IsOpen || SuggestList.Children.Count == 0) return;
        if (e.Key is not (Key.Up or Key.Down)) return;
        var rows = SuggestList.Children.OfType<Button>().ToList();
        // With no tag set, FindIndex returns −1, so the first Down lands on row 0.
        var current = rows.FindIndex(b => b.Tag is string s && s == (string?)SuggestList.Tag);
        current = e.Key == Key.Down ? Math.Min(rows.Count - 1, current + 1) : Math.Max(-1, current - 1);
        foreach (var row in rows) row.ClearValue(Control.BackgroundProperty);
        if (current >= 0)
        {
            rows[current].SetResourceReference(Control.BackgroundProperty, "Bg3");
            SuggestList.Tag = rows[current].Tag;
            // The flag is set around the text change so OnAddressTextChanged skips the rebuild
            // this assignment would trigger.
            _suppressSuggest = true;
            AddressBox.Text = (string?)rows[current].Tag;
            AddressBox.CaretIndex = AddressBox.Text.Length;
            _suppressSuggest = false;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Only edits made while the box has keyboard focus rebuild suggestions, so text set by
    /// UpdateChrome or by arrow navigation produces none.
    /// </summary>
    private void OnAddressTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSuggest || !AddressBox.IsKeyboardFocused) return;
        var text = AddressBox.Text.Trim();
        SuggestList.Children.Clear();
        SuggestList.Tag = null;
        if (text.Length == 0) { SuggestPopup.IsOpen = false; return; }

        var engine = SearchEngines.ById(_engine.Data.Prefs.SearchEngine);
        // The first row opens the text as a URL when it looks like one, or searches it with the
        // chosen engine; up to seven rows from history and bookmarks follow, starred entries with
        // their own glyph.
        var isUrl = AddressInput.LooksLikeUrl(text, out var url);
        SuggestList.Children.Add(SuggestRow(isUrl ? "\uE774" : "\uE721", isUrl ? url : text,
            isUrl ? "Öffnen" : "Suchen mit " + engine.Name, text));
        foreach (var (title, value, starred) in _engine.Data.Suggest(text, 7))
            SuggestList.Children.Add(SuggestRow(starred ? "\uE735" : "\uE81C", title.Length > 0 ? title : value, value, value));
        SuggestPopup.IsOpen = true;
    }

    /// <summary>
    /// Tag keeps the row's value so arrow navigation can copy it into the box; clicking navigates
    /// to the value in the active tab.
    /// </summary>
    private Button SuggestRow(string glyph, string main, string sub, string value)
    {
        var panel = new DockPanel();
        panel.Children.Add(new TextBlock { Text = glyph, FontSize = 13, Width = 26, VerticalAlignment = VerticalAlignment.Center }
            .WithResource(TextBlock.FontFamilyProperty, "IconFont").WithResource(TextBlock.ForegroundProperty, "Accent"));
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = main, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13 });
        stack.Children.Add(new TextBlock { Text = sub, TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 11 }
            .WithResource(TextBlock.ForegroundProperty, "TextMute"));
        panel.Children.Add(stack);
        var button = new Button { Content = panel, Tag = value, Padding = new Thickness(10, 5, 10, 5) };
        button.SetResourceReference(FrameworkElement.StyleProperty, "PanelRow");
        button.Click += (_, _) => Navigate(value);
        return button;
    }

    // Adresse markieren, sobald der Fokus per Tab-Taste oder Programmierung kommt
    private void OnAddressFocus(object sender, KeyboardFocusChangedEventArgs e)
        => Dispatcher.BeginInvoke(AddressBox.SelectAll, System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// The address is reset to the page's unless keyboard focus has moved into the suggestion
    /// popup; the border returns to its normal colour.
    /// </summary>
    private void OnAddressBlur(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!SuggestPopup.IsKeyboardFocusWithin) AddressBox.Text = _active?.Address ?? "";
        AddressBorder.SetResourceReference(Border.BorderBrushProperty, "Line");
    }

    private void OnAddressMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The border gets the accent colour on any press in the box.
        AddressBorder.SetResourceReference(Border.BorderBrushProperty, "Accent");
        // erster Klick markiert, der zweite positioniert den Cursor – dazwischen wird nichts abgewählt
        if (!AddressBox.IsKeyboardFocused) { AddressBox.Focus(); e.Handled = true; }
    }

    /// <summary>
    /// The popup is created once; its callback reloads the page and redraws the chrome after a
    /// shield change, and it can open settings.
    /// </summary>
    private void OnShield(object sender, RoutedEventArgs e)
    {
        if (_active is null) return;
        if (_shieldsPopup is null)
        {
            _shieldsPopup = new ShieldsPanel(_engine, ShieldButton, () =>
            {
                _active?.View.Reload();
                UpdateChrome();
            }, OpenSettings);
        }
        _shieldsPopup.Refresh(_active);
        _shieldsPopup.IsOpen = true;
    }

    // ----------------------------------------------------- Lesezeichen & Seiten --

    private void OnStar(object sender, RoutedEventArgs e) => ToggleBookmark();

    /// <summary>
    /// Toggles by page URL: an existing bookmark is removed, otherwise one is added with the tab's
    /// title; internal pages are skipped. Bar, star and an open bookmarks panel are redrawn.
    /// </summary>
    private void ToggleBookmark()
    {
        var tab = _active;
        if (tab is null || tab.IsInternal) return;
        var existing = _engine.Data.FindBookmark(tab.PageUrl);
        if (existing is not null)
        {
            _engine.Data.RemoveBookmark(existing);
            Toast("Lesezeichen entfernt");
        }
        else
        {
            _engine.Data.AddBookmark(tab.Title, tab.PageUrl);
            Toast("Lesezeichen gesetzt ★");
        }
        RenderBookmarksBar();
        UpdateChrome();
        if (_sidePanel == "bookmarks") RenderSide();
    }

    /// <summary>
    /// Rebuilds the bar from the top-level bookmarks. Folders open a dropdown; for links, a plain
    /// click loads in the active tab, Ctrl+click and middle click open a background tab, and a
    /// right click opens the bookmark menu.
    /// </summary>
    private void RenderBookmarksBar()
    {
        BookmarksPanel.Children.Clear();
        foreach (var bookmark in _engine.Data.Bookmarks)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(new TextBlock { Text = bookmark.IsFolder ? "\uE8B7" : "\uE774",
                    FontSize = 11.5, Margin = new Thickness(0, 1, 6, 0), VerticalAlignment = VerticalAlignment.Center }
                .WithResource(TextBlock.FontFamilyProperty, "IconFont")
                .WithResource(TextBlock.ForegroundProperty, bookmark.IsFolder ? "Warning" : "Accent"));
            content.Children.Add(new TextBlock { Text = bookmark.Title, FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });

            // Folders have no URL, so their tooltip falls back to the title.
            var button = new Button { Content = content, ToolTip = bookmark.Url ?? bookmark.Title };
            button.SetResourceReference(FrameworkElement.StyleProperty, "BookmarkButton");
            button.Click += (_, _) =>
            {
                if (bookmark.IsFolder)
                {
                    ShowFolderMenu(bookmark, button);
                    return;
                }

                if (Keyboard.Modifiers == ModifierKeys.Control) AddTab(bookmark.Url!, false);
                else _active?.Load(bookmark.Url!);
            };
            button.MouseUp += (_, e) =>
            {
                if (e.ChangedButton == MouseButton.Middle && bookmark.Url is not null) AddTab(bookmark.Url, false);
                else if (e.ChangedButton == MouseButton.Right) ShowBookmarkMenu(bookmark, button);
            };
            BookmarksPanel.Children.Add(button);
        }
    }

    /// <summary>Ein Ordner in der Lesezeichenleiste klappt sein Inhaltsmenü aus.</summary>
    private void ShowFolderMenu(Bookmark folder, FrameworkElement target)
    {
        // Lists a folder's direct children; clicking a subfolder opens a new menu for it at the
        // same target rather than a submenu. A null or empty folder shows one disabled placeholder
        // entry.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
        };
        foreach (var child in folder.Children ?? new List<Bookmark>())
        {
            var item = new MenuItem { Header = child.Title };
            if (child.IsFolder) item.Click += (_, _) => ShowFolderMenu(child, target);
            else item.Click += (_, _) => _active?.Load(child.Url!);
            menu.Items.Add(item);
        }
        if (menu.Items.Count == 0)
        {
            var empty = new MenuItem { Header = "(leer)", IsEnabled = false };
            menu.Items.Add(empty);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Opening entries appear only for bookmarks with a URL. Rename trims the input and ignores
    /// blank input, then saves; delete also redraws the star, since the current page may have been
    /// the bookmark.
    /// </summary>
    private void ShowBookmarkMenu(Bookmark bookmark, FrameworkElement target)
    {
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = target };
        if (bookmark.Url is not null)
        {
            Item("In neuem Tab öffnen", () => AddTab(bookmark.Url!, false));
            Item("In privatem Tab öffnen", () => AddTab(bookmark.Url!, true, isPrivate: true));
        }
        Item("Umbenennen …", () =>
        {
            var value = InputDialog.Show(this, "Lesezeichen umbenennen", "Name", bookmark.Title);
            if (string.IsNullOrWhiteSpace(value)) return;
            bookmark.Title = value.Trim();
            _engine.Data.SaveBookmarks();
            RenderBookmarksBar();
        });
        Item("Löschen", () => { _engine.Data.RemoveBookmark(bookmark); RenderBookmarksBar(); UpdateChrome(); });
        menu.IsOpen = true;

        void Item(string text, Action action)
        {
            var entry = new MenuItem { Header = text };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
    }

    // ---------------------------------------------------------------- Seitenleiste --

    private void OnHistory(object sender, RoutedEventArgs e) => ToggleSide("history");
    private void OnBookmarksPanel(object sender, RoutedEventArgs e) => ToggleSide("bookmarks");
    private void OnDownloads(object sender, RoutedEventArgs e) => ToggleSide("downloads");

    /// <summary>
    /// Created once; the panel opens URLs in new tabs and can open settings.
    /// </summary>
    private void OnExtensions(object sender, RoutedEventArgs e)
    {
        if (_extensionsPopup is null)
        {
            _extensionsPopup = new ExtensionsPanel(_engine, ExtensionsButton,
                url => AddTab(url),
                OpenSettings);
        }
        _extensionsPopup.Refresh();
        _extensionsPopup.IsOpen = true;
    }

    /// <summary>
    /// The open panel is passed back to ToggleSide, and because it is visible, that hides it.
    /// </summary>
    private void OnSideClose(object sender, RoutedEventArgs e) => ToggleSide(_sidePanel);

    /// <summary>
    /// Asking for the panel that is already visible closes it; any other request switches the panel
    /// to the new content.
    /// </summary>
    private void ToggleSide(string which)
    {
        if (_sidePanel == which && SidePanel.Visibility == Visibility.Visible)
        {
            SidePanel.Visibility = Visibility.Collapsed;
            _sidePanel = "";
            return;
        }
        ShowSide(which);
    }

    /// <summary>
    /// Resets the tool row and filter, then builds the tools for the requested panel; any value
    /// other than history or bookmarks gives the downloads panel, which has no filter box.
    /// </summary>
    private void ShowSide(string which)
    {
        _sidePanel = which;
        SidePanel.Visibility = Visibility.Visible;
        SideTools.Children.Clear();
        _sideFilter = null;

        switch (which)
        {
            case "history":
                SideTitle.Text = "Verlauf";
                var clear = new Button { Content = "Löschen …", Margin = new Thickness(8, 0, 0, 0) };
                clear.Click += (_, _) => ClearDataDialog();
                DockPanel.SetDock(clear, Dock.Right);
                SideTools.Children.Add(clear);
                _sideFilter = new TextBox { ToolTip = "Verlauf durchsuchen" };
                _sideFilter.TextChanged += (_, _) => RenderSide();
                SideTools.Children.Add(_sideFilter);
                break;
            case "bookmarks":
                SideTitle.Text = "Lesezeichen";
                var folder = new Button { Content = "Neuer Ordner" };
                folder.Click += (_, _) =>
                {
                    var name = InputDialog.Show(this, "Neuer Ordner", "Name des Ordners", "Ordner");
                    if (string.IsNullOrWhiteSpace(name)) return;
                    _engine.Data.AddFolder(name.Trim());
                    RenderBookmarksBar();
                    RenderSide();
                };
                DockPanel.SetDock(folder, Dock.Right);
                SideTools.Children.Add(folder);
                _sideFilter = new TextBox { ToolTip = "Lesezeichen durchsuchen" };
                _sideFilter.TextChanged += (_, _) => RenderSide();
                SideTools.Children.Add(_sideFilter);
                break;
            default:
                SideTitle.Text = "Downloads";
                var folderButton = new Button { Content = "Ordner öffnen" };
                folderButton.Click += (_, _) =>
                {
                    try { Process.Start("explorer.exe", new[] { DownloadManager.DefaultFolder() }); } catch { }
                };
                DockPanel.SetDock(folderButton, Dock.Left);
                SideTools.Children.Add(folderButton);
                // The empty Border takes the place the filter box holds in the other panels.
                SideTools.Children.Add(new Border());
                break;
        }
        RenderSide();
    }

    /// <summary>
    /// Redraws the list for the current panel, applying the trimmed filter text from the panel's
    /// search box.
    /// </summary>
    private void RenderSide()
    {
        SideList.Children.Clear();
        var filter = _sideFilter?.Text.Trim() ?? "";

        switch (_sidePanel)
        {
            case "history":
                string? lastDay = null;
                // At most 400 matching entries are shown; a day heading is added whenever an
                // entry's local day label differs from the one before, so entries ordered by date
                // get one heading per day.
                foreach (var entry in _engine.Data.History(filter, 400))
                {
                    var day = DayLabel(entry.LastVisitUtc.ToLocalTime());
                    if (day != lastDay)
                    {
                        lastDay = day;
                        SideList.Children.Add(SectionLabel(day));
                    }
                    var row = ListRow(entry.Title.Length > 0 ? entry.Title : entry.Url,
                        entry.LastVisitUtc.ToLocalTime().ToString("HH:mm") + " · " + Domains.HostOf(entry.Url), "\uE774",
                        delegate { _active?.Load(entry.Url); });
                    // Middle click opens the entry in a background tab; right click offers
                    // removing this URL from history and redraws the list.
                    row.MouseUp += (_, e) =>
                    {
                        if (e.ChangedButton == MouseButton.Middle) AddTab(entry.Url, false);
                        else if (e.ChangedButton == MouseButton.Right)
                        {
                            var menu = new System.Windows.Controls.ContextMenu();
                            var remove = new MenuItem { Header = "Aus dem Verlauf entfernen" };
                            remove.Click += (_, _) => { _engine.Data.RemoveHistory(entry.Url); RenderSide(); };
                            menu.Items.Add(remove);
                            menu.IsOpen = true;
                        }
                    };
                    SideList.Children.Add(row);
                }
                if (SideList.Children.Count == 0) SideList.Children.Add(Empty("Noch nichts im Verlauf."));
                break;
            case "bookmarks":
                // Walks the tree recursively, indenting 16 px per level. The filter drops only
                // non-folder rows whose title and URL both miss it, case-insensitive; folders
                // always stay and their children are checked, e.g. filter "news" keeps a folder
                // but skips its child titled "Weather".
                void Add(IEnumerable<Bookmark> items, int depth)
                {
                    foreach (var bookmark in items)
                    {
                        if (filter.Length > 0 && !bookmark.IsFolder
                            && !bookmark.Title.Contains(filter, StringComparison.OrdinalIgnoreCase)
                            && bookmark.Url?.Contains(filter, StringComparison.OrdinalIgnoreCase) != true) continue;
                        // Folders show their child count where links show their URL; clicking a
                        // folder row does nothing.
                        var row = ListRow(bookmark.Title, bookmark.Url ?? $"{bookmark.Children?.Count ?? 0} Einträge", bookmark.IsFolder ? "\uE8B7" : "\uE735",
                            () => { if (!bookmark.IsFolder) _active?.Load(bookmark.Url!); });
                        row.Margin = new Thickness(depth * 16, 0, 0, 0);
                        row.MouseUp += (_, e) =>
                        {
                            if (e.ChangedButton == MouseButton.Right) ShowBookmarkMenu(bookmark, row);
                        };
                        SideList.Children.Add(row);
                        if (bookmark.Children is not null) Add(bookmark.Children, depth + 1);
                    }
                }
                Add(_engine.Data.Bookmarks, 0);
                if (SideList.Children.Count == 0) SideList.Children.Add(Empty("Noch keine Lesezeichen. Stern in der Adresszeile oder Strg+D."));
                break;
            default:
                // Lists every item in the download manager's collection, in its order.
                foreach (var item in _engine.Downloads.Items) SideList.Children.Add(DownloadRow(item));
                if (SideList.Children.Count == 0) SideList.Children.Add(Empty("Noch keine Downloads in dieser Sitzung."));
                break;
        }
    }

    /// <summary>
    /// Today and yesterday get fixed labels; older days use a long date formatted with the current
    /// culture.
    /// </summary>
    private static string DayLabel(DateTime local)
    {
        var today = DateTime.Today;
        if (local.Date == today) return "Heute";
        if (local.Date == today.AddDays(-1)) return "Gestern";
        return local.ToString("dddd, d. MMMM yyyy");
    }

    private static TextBlock SectionLabel(string text) => new TextBlock
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10.5,
        Margin = new Thickness(10, 12, 0, 4),
    }.WithResource(TextBlock.ForegroundProperty, "TextMute");

    private static TextBlock Empty(string text) => new TextBlock
    {
        Text = text,
        Margin = new Thickness(12, 16, 12, 0),
        TextWrapping = TextWrapping.Wrap,
    }.WithResource(TextBlock.ForegroundProperty, "TextMute");

    /// <summary>
    /// Shared row layout for history and bookmarks; the subtitle is also the tooltip.
    /// </summary>
    private Button ListRow(string title, string sub, string glyph, Action click)
    {
        var panel = new DockPanel();
        panel.Children.Add(new TextBlock { Text = glyph, FontSize = 13, Width = 26, VerticalAlignment = VerticalAlignment.Center }
            .WithResource(TextBlock.FontFamilyProperty, "IconFont").WithResource(TextBlock.ForegroundProperty, "Accent"));
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = title, TextTrimming = TextTrimming.CharacterEllipsis });
        stack.Children.Add(new TextBlock { Text = sub, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis }
            .WithResource(TextBlock.ForegroundProperty, "TextMute"));
        panel.Children.Add(stack);
        var button = new Button { Content = panel, ToolTip = sub };
        button.SetResourceReference(FrameworkElement.StyleProperty, "PanelRow");
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// File name, status and percentage are bound to the download, so those texts update on their
    /// own; Sync sets the button and bar states that bindings do not cover.
    /// </summary>
    private FrameworkElement DownloadRow(DownloadEntry download)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 9, 12, 10),
            Margin = new Thickness(4, 0, 4, 6),
            BorderThickness = new Thickness(1),
        };
        border.SetResourceReference(Border.BackgroundProperty, "Bg2");
        border.SetResourceReference(Border.BorderBrushProperty, "Line");

        var stack = new StackPanel();
        var name = new TextBlock { FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        name.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("FileName") { Source = download });
        stack.Children.Add(name);
        var status = new TextBlock { FontSize = 11, Margin = new Thickness(0, 2, 0, 6) };
        status.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Status") { Source = download });
        status.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        stack.Children.Add(status);
        var bar = new ProgressBar { Height = 4, Maximum = 100 };
        bar.SetBinding(RangeBase.ValueProperty, new System.Windows.Data.Binding("Percent") { Source = download });
        stack.Children.Add(bar);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        var open = new Button { Content = "Öffnen", IsEnabled = download.Done };
        open.Click += (_, _) => download.Open();
        var folder = new Button { Content = "Im Ordner zeigen", Margin = new Thickness(6, 0, 0, 0) };
        folder.Click += (_, _) => download.ShowInFolder();
        var cancel = new Button { Content = "Abbrechen", Margin = new Thickness(6, 0, 0, 0) };
        cancel.Click += (_, _) => download.Cancel();
        // Open is enabled only when done; cancel disappears once the download is done or failed,
        // and the bar once it is done.
        void Sync()
        {
            open.IsEnabled = download.Done;
            cancel.Visibility = download.Done || download.Failed ? Visibility.Collapsed : Visibility.Visible;
            bar.Visibility = download.Done ? Visibility.Collapsed : Visibility.Visible;
        }
        // Subscribed only while the row is shown: a redraw drops the row, and Unloaded lets go of
        // the download, so old rows neither stay alive nor keep updating.
        PropertyChangedEventHandler onChange = (_, _) => Sync();
        border.Loaded += (_, _) => download.PropertyChanged += onChange;
        border.Unloaded += (_, _) => download.PropertyChanged -= onChange;
        // Sets the initial state before the row is loaded and subscribed.
        Sync();
        buttons.Children.Add(open);
        buttons.Children.Add(folder);
        buttons.Children.Add(cancel);
        stack.Children.Add(buttons);
        border.Child = stack;
        return border;
    }

    // ---------------------------------------------------------------- Suchen --

    private void OpenFind()
    {
        // Margins are recomputed before focus moves, so an Edge view does not cover the find bar.
        FindBar.Visibility = Visibility.Visible;
        UpdateAirspace();
        FindBox.Focus();
        FindBox.SelectAll();
    }

    private void CloseFind()
    {
        // Returns at once when the bar is already hidden, so Activate can call this on every
        // switch.
        if (FindBar.Visibility != Visibility.Visible) return;
        FindBar.Visibility = Visibility.Collapsed;
        UpdateAirspace();
        _active?.View.StopFind();
        FindCount.Text = "";
    }

    /// <summary>
    /// Empty text clears the counter but is still passed on to the view; next is false for typing,
    /// and true for the next and previous buttons and keys.
    /// </summary>
    private void Find(bool forward, bool next)
    {
        var text = FindBox.Text;
        if (_active is null) return;
        if (text.Length == 0) FindCount.Text = "";
        _active.View.Find(text, forward, next);
    }

    private void OnFindTextChanged(object sender, TextChangedEventArgs e) => Find(true, false);
    private void OnFindNext(object sender, RoutedEventArgs e) => Find(true, true);
    private void OnFindPrev(object sender, RoutedEventArgs e) => Find(false, true);
    private void OnFindClose(object sender, RoutedEventArgs e) => CloseFind();

    private void OnFindKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                // Enter searches forward and Shift+Enter backward.
                Find(Keyboard.Modifiers != ModifierKeys.Shift, true);
                e.Handled = true;
                break;
            case Key.Escape:
                CloseFind();
                _active?.View.FocusPage();
                e.Handled = true;
                break;
        }
    }

    // ------------------------------------------------------------ Menü & Ansicht --

    private void OnMenu(object sender, RoutedEventArgs e)
    {
        // The menu is rebuilt on every open, so toggle labels and the reopen entry follow the
        // current state.
        var menu = new System.Windows.Controls.ContextMenu { PlacementTarget = MenuButton, Placement = PlacementMode.Bottom };
        Item("Neuer Tab", NewTab, "Strg+T");
        Item("Neuer privater Tab", () => AddTab(NeoScheme.StartUrl, true, true), "Strg+Umschalt+N");
        if (_closedTabs.Count > 0) Item("Geschlossenen Tab wieder öffnen", ReopenClosed, "Strg+Umschalt+T");
        Sep();
        Item("Verlauf", () => ToggleSide("history"), "Strg+H");
        Item("Lesezeichen", () => ToggleSide("bookmarks"), "Strg+Umschalt+O");
        Item("Downloads", () => ToggleSide("downloads"), "Strg+J");
        Item(_engine.Data.Prefs.ShowBookmarksBar ? "Lesezeichenleiste ausblenden" : "Lesezeichenleiste anzeigen",
            ToggleBookmarksBar, "Strg+Umschalt+B");
        Sep();
        Item("Vergrößern", () => Zoom(1), "Strg++");
        Item("Verkleinern", () => Zoom(-1), "Strg+-");
        Item("Zoom zurücksetzen", () => Zoom(0), "Strg+0");
        Item("Vollbild", () => SetFullscreen(!_fullscreen), "F11");
        Sep();
        Item("Auf der Seite suchen …", OpenFind, "Strg+F");
        Item("Drucken …", () => _active?.View.Print(), "Strg+P");
        Item("Als PDF speichern …", SaveAsPdf);
        Item("Entwicklertools", () => _active?.View.ShowDevTools(), "F12");
        Sep();
        Item("Browserdaten löschen …", ClearDataDialog, "Strg+Umschalt+Entf");
        Item("Einstellungen & Schutzschild …", () => OpenSettings(null));
        Item(App.IsDark ? "Design: Neon" : "Design: Dark", ToggleTheme);
        Sep();
        Item("Profil „" + _engine.Session.Info.Name + "“ wechseln …", SwitchProfile);
        Item("Über BravaRio", () => AboutDialog.Show(this));
        menu.IsOpen = true;

        void Item(string text, Action action, string? gesture = null, bool enabled = true)
        {
            var entry = new MenuItem { Header = text, InputGestureText = gesture ?? "", IsEnabled = enabled };
            entry.Click += (_, _) => action();
            menu.Items.Add(entry);
        }
        void Sep() => menu.Items.Add(new Separator());
    }

    /// <summary>
    /// The flipped preference is written through the data store's Flush.
    /// </summary>
    private void ToggleBookmarksBar()
    {
        var prefs = _engine.Data.Prefs;
        prefs.ShowBookmarksBar = !prefs.ShowBookmarksBar;
        BookmarksBar.Visibility = prefs.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
        _engine.Data.Flush();
    }

    /// <summary>Wechselt das Design, speichert die Wahl und lädt die internen Seiten neu.</summary>
    private void ToggleTheme()
    {
        // The theme flips from App.IsDark, is saved and loaded, and open internal pages are
        // reloaded.
        _settings.Theme = App.IsDark ? "Neon" : "Dark";
        _settings.Save();
        App.LoadTheme(_settings.Theme);
        foreach (var tab in _tabs.Where(t => t.IsInternal)) tab.View.Reload();
    }

    private void Zoom(int direction)
    {
        var view = _active?.View;
        if (view is null) return;
        // Steps of 0.5 are clamped to −4..5, and 0 resets; e.g. 4.75 plus a step gives 5.25,
        // clamped to 5, shown as 249 %, while −4 shows 48 %.
        view.ZoomLevel = direction == 0 ? 0 : Math.Clamp(view.ZoomLevel + direction * 0.5, -4.0, 5.0);
        UpdateChrome();
    }

    private void OnZoomReset(object sender, RoutedEventArgs e) => Zoom(0);

    private void SaveAsPdf()
    {
        var tab = _active;
        if (tab is null) return;
        // Characters invalid in file names are removed by splitting on them and joining the rest,
        // e.g. "a:b/c" becomes "abc"; an empty title becomes "Seite".
        var name = string.Concat((tab.Title.Length > 0 ? tab.Title : "Seite").Split(Path.GetInvalidFileNameChars()));
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF|*.pdf",
            FileName = name + ".pdf",
            InitialDirectory = DownloadManager.DefaultFolder(),
        };
        if (dialog.ShowDialog(this) != true) return;
        var path = dialog.FileName;
        // The PDF is written asynchronously; the result toast is queued back onto the UI
        // dispatcher.
        tab.View.PrintToPdfAsync(path).ContinueWith(t => Dispatcher.BeginInvoke(() =>
            Toast(t.Result ? "Als PDF gespeichert" : "PDF konnte nicht erstellt werden")));
    }

    private async void ClearDataDialog()
    {
        var dlg = new ClearDataDialog { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // History, cookies and cache are cleared as ticked in the dialog; an open history panel is
        // redrawn.
        await _engine.ClearBrowsingDataAsync(dlg.History, dlg.Cookies, dlg.Cache);
        Toast("Browserdaten gelöscht");
        if (_sidePanel == "history") RenderSide();
    }

    private void OpenSettings(string? page = null)
    {
        // The dialog is modal. Afterwards the URL it asks for, if any, opens in a new tab, and the
        // bookmarks bar and chrome are refreshed since settings may have changed them.
        var dlg = new SettingsDialog(_engine, page) { Owner = this };
        dlg.ShowDialog();
        var openAfter = dlg.OpenAfterClose;
        if (openAfter is not null) AddTab(openAfter);
        RenderBookmarksBar();
        BookmarksBar.Visibility = _engine.Data.Prefs.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
        UpdateChrome();
    }

    private void SwitchProfile()
    {
        // After confirmation this only sets the restart flag and closes; OnClosing saves and
        // starts the new process.
        if (MessageDialog.Show(this, "Profil wechseln", "BravaRio speichert und verschlüsselt das aktuelle Profil und startet dann mit der Profilauswahl neu.",
                MessageBoxButton.OKCancel, DialogIcon.Question) != MessageBoxResult.OK) return;
        _restartWithProfileChoice = true;
        Close();
    }

    private void OnProfileChip(object sender, MouseButtonEventArgs e) => SwitchProfile();

    // ---------------------------------------------------------------- Tastenkürzel --

    private void OnShortcut(object sender, KeyEventArgs e)
    {
        // Runs on the window's PreviewKeyDown, so it sees keys before the focused control. C#
        // takes the first matching case, so each Ctrl+Shift variant must come before the plain
        // Ctrl case for the same key.
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        var key = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt-Kombinationen kommen als System-Taste
        var handled = true;
        switch (key)
        {
            // Wraps around both ways: with 4 tabs, Ctrl+Shift+Tab on index 0 gives (0 − 1 + 4) % 4
            // = 3.
            case Key.Tab when ctrl:   // Strg+Tab / Strg+Umschalt+Tab: nächster bzw. vorheriger Tab
                if (_active is not null && _tabs.Count > 1)
                    Activate(_tabs[(_tabs.IndexOf(_active) + (shift ? -1 : 1) + _tabs.Count) % _tabs.Count]);
                break;
            case Key.T when ctrl && shift:
                ReopenClosed();
                break;
            case Key.T when ctrl:
                NewTab();
                break;
            case Key.N when ctrl && shift:
                AddTab(NeoScheme.StartUrl, true, true);
                break;
            case Key.W when ctrl:
            case Key.F4 when ctrl:
                if (_active is not null) CloseTab(_active);
                break;
            // Ctrl+1 to Ctrl+8 pick the tab at that position when it exists, and Ctrl+9 always the
            // last tab; only the top-row digit keys count.
            case >= Key.D1 and <= Key.D9 when ctrl:
                var index = key - Key.D1;
                if (key == Key.D9) Activate(_tabs[^1]);
                else if (index < _tabs.Count) Activate(_tabs[index]);
                break;
            case Key.D when alt:
            case Key.L when ctrl:
            case Key.F6:
                AddressBox.Focus();
                AddressBox.SelectAll();
                break;
            // Ctrl+Shift+R and Ctrl+F5 call Reload(true), while plain F5 and Ctrl+R call Reload
            // without an argument.
            case Key.R when ctrl && shift:
            case Key.F5 when ctrl:
                _active?.View.Reload(true);
                break;
            case Key.R when ctrl:
            case Key.F5:
                _active?.View.Reload();
                break;
            case Key.F when ctrl:
                OpenFind();
                break;
            case Key.D when ctrl:
                ToggleBookmark();
                break;
            case Key.H when ctrl:
                ToggleSide("history");
                break;
            case Key.O when ctrl && shift:
                ToggleSide("bookmarks");
                break;
            case Key.J when ctrl:
                ToggleSide("downloads");
                break;
            case Key.B when ctrl && shift:
                ToggleBookmarksBar();
                break;
            case Key.Delete when ctrl && shift:
                ClearDataDialog();
                break;
            case Key.OemPlus or Key.Add when ctrl:
                Zoom(1);
                break;
            case Key.OemMinus or Key.Subtract when ctrl:
                Zoom(-1);
                break;
            case Key.D0 or Key.NumPad0 when ctrl:
                Zoom(0);
                break;
            case Key.P when ctrl:
                _active?.View.Print();
                break;
            case Key.U when ctrl:   // Seitenquelltext
                if (_active is not null) AddTab("view-source:" + _active.PageUrl);
                break;
            case Key.Left when alt:
                _active?.View.Back();
                break;
            case Key.Right when alt:
                _active?.View.Forward();
                break;
            case Key.Home when alt:
                _active?.Load(HomeUrl);
                break;
            case Key.F11:
                SetFullscreen(!_fullscreen);
                break;
            case Key.F12:
                _active?.View.ShowDevTools();
                break;
            // Escape first leaves fullscreen, then stops a loading page when the address box is
            // not focused; in any other case it stays unhandled, so the address box and find bar
            // handle it themselves.
            case Key.Escape when _fullscreen:   // Vollbild verlassen (auch bei Tastenfokus im Browser)
                SetFullscreen(false);
                break;
            case Key.Escape when _active?.IsLoading == true && !AddressBox.IsKeyboardFocused:
                _active.View.Stop();
                break;
            default:
                handled = false;
                break;
        }
        // Keys not listed stay unhandled and reach the page or the focused control.
        if (handled) e.Handled = true;
    }

    /// <summary>
    /// Hides tab row, title bar, toolbar and bookmarks bar and removes the window border. Passing
    /// through Normal makes an already maximized window maximize again, so the size from WndProc,
    /// now taken from the whole monitor, is applied.
    /// </summary>
    private void SetFullscreen(bool on)
    {
        if (on == _fullscreen) return;
        _fullscreen = on;
        var hidden = on ? Visibility.Collapsed : Visibility.Visible;
        TabRow.Height = on ? new GridLength(0) : new GridLength(42);
        TitleBar.Visibility = hidden;
        ToolBar.Visibility = hidden;
        BookmarksBar.Visibility = !on && _engine.Data.Prefs.ShowBookmarksBar ? Visibility.Visible : Visibility.Collapsed;
        RootBorder.BorderThickness = new Thickness(on ? 0 : 1);
        if (on)
        {
            _stateBeforeFullscreen = WindowState;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            return;
        }
        // Going through Normal before the saved state makes the work-area size from WndProc apply
        // again.
        WindowState = WindowState.Normal;
        WindowState = _stateBeforeFullscreen;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The hook can be added only once the native window handle exists.
        base.OnSourceInitialized(e);
        (PresentationSource.FromVisual(this) as HwndSource)?.AddHook(WndProc);
    }

    /// <summary>
    /// Das randlose, maximierte Fenster füllt den Arbeitsbereich des aktiven
    /// Monitors, im Vollbild den ganzen Monitor.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Sets the maximized bounds to the work area, or in fullscreen to the whole monitor, with
        // the position relative to the monitor's origin; e.g. a monitor starting at x 1920 with a
        // 40 px bar at its top gives position (0, 40) and a size 40 px shorter than the monitor.
        if (msg != 0x0024) return IntPtr.Zero;   // WM_GETMINMAXINFO
        var monitor = MonitorFromWindow(hwnd, 2);   // MONITOR_DEFAULTTONEAREST
        // Win32 requires cbSize to be set before GetMonitorInfo fills the structure; on failure
        // the message is left as it was.
        var info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
        var minmax = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        var target = _fullscreen ? info.rcMonitor : info.rcWork;
        minmax.ptMaxPosition.x = target.left - info.rcMonitor.left;
        minmax.ptMaxPosition.y = target.top - info.rcMonitor.top;
        minmax.ptMaxSize.x = target.right - target.left;
        minmax.ptMaxSize.y = target.bottom - target.top;
        // Writes the changed values back into the buffer Windows passed in.
        Marshal.StructureToPtr(minmax, lParam, true);
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);
    /// <summary>
    /// These structures mirror the Win32 layouts in sequential order, so their fields must keep
    /// this order and these types.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public int dwFlags;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left, top, right, bottom;
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void OnMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized
        ? WindowState.Normal : WindowState.Maximized;

    private void OnCloseWindow(object sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------- Statusanzeige --

    private void ShowStatus(string text)
    {
        // Edge tabs always get an empty status, which hides the bubble.
        if (_active?.Kind == TabEngine.Edge) text = "";   // die Edge-Engine meldet keine Statuszeilen
        StatusText.Text = text;
        StatusBubble.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Kurze Meldung mit eigener Anzeigedauer.</summary>
    public void StatusFlash(string text, double seconds = 3)
    {
        // Toast first resets the interval to the default, so the custom duration must be set after
        // it.
        Toast(text);
        _toastTimer.Interval = TimeSpan.FromSeconds(seconds);
    }

    /// <summary>Kurze Meldung; jede neue Meldung startet die Anzeigedauer neu.</summary>
    private void Toast(string text)
    {
        // The toast is shown before the timer restarts; hiding later also goes through
        // UpdateAirspace.
        ToastText.Text = text;
        ShowToast();
        // Restarting the timer makes each new message get its full display time, the default one
        // unless StatusFlash sets its own afterwards.
        _toastTimer.Stop();
        _toastTimer.Interval = ToastTime;
        _toastTimer.Start();
    }

    private void ShowToast()
    {
        ToastBox.Visibility = Visibility.Visible;
        UpdateAirspace();
    }

    private void HideToast()
    {
        ToastBox.Visibility = Visibility.Collapsed;
        UpdateAirspace();
    }

    /// <summary>
    /// Eine Edge-Ansicht liegt als eigenes Fenster über allen WPF-Elementen.
    /// Sind Suchleiste oder Meldung sichtbar, rückt die Ansicht deshalb zur
    /// Seite, damit beide nicht verdeckt werden.
    /// </summary>
    private void UpdateAirspace()
    {
        // Native Edge views draw above WPF elements, so the host margin makes room: 56 px above
        // while the find bar is visible, 70 px below while a toast is visible; Chromium tabs keep
        // no margin.
        var isEdge = _active?.Kind == TabEngine.Edge;
        var above = isEdge && FindBar.Visibility == Visibility.Visible ? 56 : 0;
        var below = isEdge && ToastBox.Visibility == Visibility.Visible ? 70 : 0;
        BrowserHost.Margin = new Thickness(0, above, 0, below);
    }

    // ------------------------------------------------------- Fenster & Sitzung --

    private void RestoreWindow()
    {
        var settings = _settings;
        // A saved position is used only when both values are numbers and the left edge lies
        // between the virtual screen's left − 50 and its right − 100, with top above its top − 50;
        // e.g. on a 1920 px wide screen at 0, left 1850 is rejected and the window keeps its
        // default placement.
        if (!double.IsNaN(settings.WindowLeft) && !double.IsNaN(settings.WindowTop)
            && settings.WindowLeft > SystemParameters.VirtualScreenLeft - 50
            && settings.WindowTop > SystemParameters.VirtualScreenTop - 50
            && settings.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 100)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = settings.WindowLeft;
            Top = settings.WindowTop;
        }
        // The size never goes below the window's minimum size; maximizing is applied after the
        // normal bounds are set.
        Width = Math.Max(MinWidth, settings.WindowWidth);
        Height = Math.Max(MinHeight, settings.WindowHeight);
        if (settings.WindowMaximized) WindowState = WindowState.Maximized;
    }

    private void SaveWindow()
    {
        // Reads a fresh copy of the settings and changes only the window fields; RestoreBounds
        // holds the normal-state bounds also while maximized, and an empty value keeps the stored
        // bounds.
        var settings = AppSettings.Load();
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        var bounds = RestoreBounds;
        if (!bounds.IsEmpty)
        {
            settings.WindowLeft = bounds.Left;
            settings.WindowTop = bounds.Top;
            settings.WindowWidth = bounds.Width;
            settings.WindowHeight = bounds.Height;
        }
        settings.Save();
    }

    /// <summary>
    /// The first close is cancelled so saving can await; later calls return early while _closing is
    /// set. Once done, _closeConfirmed is set and Application.Shutdown closes the window again, and
    /// this time it passes.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_closeConfirmed) return;

        e.Cancel = true;
        if (_closing) return;   // Verarbeitung läuft bereits
        _closing = true;

        _autoSave.Stop();
        SaveWindow();
        // Only non-private, non-internal tabs whose URL starts with http (which includes https)
        // are stored for restoring, at most 50.
        _engine.Data.Prefs.LastTabs = _tabs.Where(t => !t.IsPrivate && !t.IsInternal
            && t.PageUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            .Select(t => t.PageUrl).Take(50).ToList();

        // The overlay is shown and all views hidden, then yielding at Render priority lets the
        // overlay draw before disposing blocks the thread.
        SavingOverlay.Visibility = Visibility.Visible;
        foreach (var tab in _tabs) tab.View.Element.Visibility = Visibility.Collapsed;
        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        try
        {
            // Disposed over a snapshot; a view that throws is skipped so the others are still
            // released.
            foreach (var tab in _tabs.ToList())
            {
                try { tab.View.Dispose(); } catch { /* bereits beendet */ }
            }
            _tabs.Clear();
            // An error while shutting down the engine is logged and shown to the user, and the
            // application still shuts down after the message.
            await _engine.ShutdownAsync();
        }
        catch (Exception exception)
        {
            App.Log(exception);
            MessageDialog.Show(this, "BravaRio",
                "Das Profil konnte nicht vollständig gespeichert werden:\n\n" + exception.Message,
                MessageBoxButton.OK, DialogIcon.Error);
        }
        _closeConfirmed = true;
        // For a profile switch, the single-instance lock is released and the executable started
        // again with the profile-choice argument; a failed start is ignored.
        if (_restartWithProfileChoice)
        {
            var exe = Environment.ProcessPath;
            if (exe is not null)
            {
                SingleInstance.Release();   // damit die neue Instanz starten kann
                try { Process.Start(exe, "--profilwahl"); } catch { /* Neustart ohne Auswahl */ }
            }
        }
        System.Windows.Application.Current.Shutdown();
    }
}

/// <summary>Kleine WPF-Helfer: Ressourcen nachfassen.</summary>
internal static class ResourceExtensions
{
    /// <summary>
    /// Sets a dynamic resource reference and returns the same element, so it can be chained on a
    /// freshly built element in one expression.
    /// </summary>
    public static T WithResource<T>(this T element, System.Windows.DependencyProperty property, string resource)
        where T : System.Windows.FrameworkElement
    {
        element.SetResourceReference(property, resource);
        return element;
    }
}
