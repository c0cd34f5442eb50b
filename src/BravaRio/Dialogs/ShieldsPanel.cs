/*
 * Builds the per-site shields popup under a toolbar element, and provides the shared popup frame
 * that other toolbar panels use. Refresh reads the site's settings from the engine's shield store
 * and the tab's block statistics, then rebuilds every control from scratch. Each edit goes through
 * Apply, which stores a modified copy of the settings. AfterChange then pushes content settings to
 * the browser, notifies the owner and calls Refresh again, so the panel always reflects the stored
 * state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CefSharp;
using BravaRio.Browser;
using BravaRio.Core.Shields;
using BravaRio.Services;
using Wpf = System.Windows.Controls;

namespace BravaRio.Dialogs;

/// <summary>Schilde für die aktuelle Seite: Blockiert-Zähler + die Stell-Hebel, mit einem
/// Schalter AN/AUS, der das ganze Schild fallen lässt – wie bei Brave.</summary>
public sealed class ShieldsPanel : Wpf.Primitives.Popup
{
    private readonly BrowserEngine _engine;
    private readonly StackPanel _root = new() { Width = 360 };
    /// <summary>
    /// Invoked after every stored change or reset so the owner can react.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// Receives a settings section key; the footer button passes "schilde".
    /// </summary>
    private readonly Action<string> _openSettings;
    /// <summary>
    /// Tab the panel was last built for; null until the first Refresh, and while null Apply and
    /// AfterChange do nothing.
    /// </summary>
    private BrowserTab? _tab;
    /// <summary>
    /// True while Refresh is rebuilding, so that control events raised during the rebuild are not
    /// written back to the store.
    /// </summary>
    private bool _building;

    public ShieldsPanel(BrowserEngine engine, UIElement target, Action changed, Action<string> openSettings)
    {
        _engine = engine;
        _changed = changed;
        _openSettings = openSettings;
        // Shifts the popup 300 units left of the target's left edge, so the 360-wide panel lines
        // up under a button near the right side.
        Frame(this, target, -300, new Thickness(18, 16, 18, 14), _root);
    }

    /// <summary>The frame the toolbar panels share: below the target, in the theme's popup look.</summary>
    internal static void Frame(Wpf.Primitives.Popup popup, UIElement target, double horizontalOffset, Thickness padding, UIElement content)
    {
        popup.PlacementTarget = target;
        popup.Placement = Wpf.Primitives.PlacementMode.Bottom;
        popup.HorizontalOffset = horizontalOffset;
        popup.VerticalOffset = 6;
        // With StaysOpen false, a click outside the popup closes it.
        popup.StaysOpen = false;
        // Transparentes Fenster crasht in Wine/Proton (WS_EX_LAYERED) – dort opake Fläche.
        popup.AllowsTransparency = !Compat.IsWine;

        var border = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = padding,
            Child = content,
        };
        // Resource references are dynamic, so a theme switch restyles an open popup without
        // rebuilding it.
        border.SetResourceReference(Border.BackgroundProperty, "Bg1");
        border.SetResourceReference(Border.BorderBrushProperty, "LineBright");
        border.SetResourceReference(UIElement.EffectProperty, "PopupShadow");
        border.SetResourceReference(TextElement.FontFamilyProperty, "UiFont");
        border.SetResourceReference(TextElement.ForegroundProperty, "Text");
        // The attached font size is inherited by all text inside the border unless a child sets
        // its own.
        TextElement.SetFontSize(border, 12.5);
        popup.Child = border;
    }

    /// <summary>
    /// Discards and rebuilds all content for the given tab. It is called again after every change,
    /// so captured values such as shields always match the store.
    /// </summary>
    public void Refresh(BrowserTab tab)
    {
        _tab = tab;
        _building = true;
        _root.Children.Clear();
        var host = tab.Host;
        var key = ShieldsStore.KeyFor(host);
        // Snapshot of this host's settings; every handler below builds its change from it with a
        // record `with` copy that alters one field.
        var shields = _engine.Policy.Store.For(host);

        // --- Kopf: großer AN/AUS-Schalter über allem.
        var head = new DockPanel();
        // Internal pages cannot change shields, so the switch is disabled there, and Apply also
        // refuses them.
        var toggle = new Wpf.CheckBox
        {
            IsChecked = shields.Enabled,
            LayoutTransform = new ScaleTransform(1.35, 1.35),
            VerticalAlignment = VerticalAlignment.Center,
            IsEnabled = !tab.IsInternal,
        };
        toggle.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        DockPanel.SetDock(toggle, Dock.Right);
        head.Children.Add(toggle);

        var title = new StackPanel();
        title.Children.Add(new TextBlock
        {
            Text = tab.IsInternal ? "BravaRio" : key,
            FontSize = 17, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var status = new TextBlock
        {
            Text = tab.IsInternal ? "Interne Seite" : shields.Enabled ? "Schutzschild ist AN" : "Schutzschild ist AUS für diese Seite",
            FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
        };
        // The status line is coloured by the Enabled flag even on internal pages.
        status.SetResourceReference(TextBlock.ForegroundProperty, shields.Enabled ? "Accent" : "Warning");
        title.Children.Add(status);
        head.Children.Add(title);
        _root.Children.Add(head);

        // Click fires only on user interaction, not when IsChecked is set in code.
        toggle.Click += (_, _) => Apply(shields with { Enabled = toggle.IsChecked == true });

        // --- Blockiert auf dieser Seite: die Zahl ist das Erlebnis.
        var stats = tab.Stats;
        var hero = new Border
        {
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 10, 14, 12), Margin = new Thickness(0, 14, 0, 4),
            BorderThickness = new Thickness(1),
        };
        hero.SetResourceReference(Border.BackgroundProperty, "Bg2");
        hero.SetResourceReference(Border.BorderBrushProperty, "Line");
        var heroGrid = new Grid();
        heroGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heroGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // N0 groups digits by the current culture with no decimals, e.g. 12345 becomes "12,345" or
        // "12.345".
        var num = new TextBlock
        {
            Text = stats.Blocked.ToString("N0"), FontSize = 38, FontWeight = FontWeights.Light,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -4, 14, 0),
        };
        num.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        num.SetResourceReference(UIElement.EffectProperty, "GlowCyan");
        heroGrid.Children.Add(num);
        var lab = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        lab.Children.Add(new TextBlock { Text = "Tracker & Werbung blockiert", FontSize = 13 });
        // Only non-zero counters are listed. For example, Upgraded 2, ParamsRemoved 0 and
        // ScriptsBlocked 3 give "2× auf HTTPS umgestellt · 3 Skripte blockiert", and all zeros
        // fall back to "auf dieser Seite".
        var saved = new List<string>();
        if (stats.Upgraded > 0) saved.Add($"{stats.Upgraded}× auf HTTPS umgestellt");
        if (stats.ParamsRemoved > 0) saved.Add($"{stats.ParamsRemoved} Tracking-Parameter entfernt");
        if (stats.ScriptsBlocked > 0) saved.Add($"{stats.ScriptsBlocked} Skripte blockiert");
        var detail = new TextBlock
        {
            Text = saved.Count > 0 ? string.Join(" · ", saved) : "auf dieser Seite",
            FontSize = 11, TextWrapping = TextWrapping.Wrap,
        };
        detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        lab.Children.Add(detail);
        Wpf.Grid.SetColumn(lab, 1);
        heroGrid.Children.Add(lab);
        hero.Child = heroGrid;
        _root.Children.Add(hero);

        // Detailed controls appear only for external pages with shields on. A disabled external
        // page gets an explanation instead, and internal pages get neither.
        if (!tab.IsInternal && shields.Enabled)
        {
            _root.Children.Add(Caption("SCHUTZ FÜR DIESE SEITE"));

            // --- Tracker & Werbung.
            var trackers = Combo(["Aus", "Standard (Drittanbieter)", "Aggressiv (auch die Seite selbst)"], (int)shields.Trackers);
            trackers.SelectionChanged += (_, _) => Apply(shields with { Trackers = (TrackerMode)trackers.SelectedIndex });
            _root.Children.Add(Row("\uE7BA", "Tracker & Werbung", trackers));

            var cookies = Combo(["Drittanbieter blockieren", "Alle blockieren", "Alle erlauben"], (int)shields.Cookies);
            cookies.SelectionChanged += (_, _) => Apply(shields with { Cookies = (CookieMode)cookies.SelectedIndex });
            _root.Children.Add(Row("\uE8D7", "Cookies", cookies));

            _root.Children.Add(Switch("\uE72E", "Verbindungen auf HTTPS umstellen", shields.HttpsUpgrade,
                v => Apply(shields with { HttpsUpgrade = v })));
            _root.Children.Add(Switch("\uE7EF", "Fingerprinting erschweren", shields.Fingerprinting,
                v => Apply(shields with { Fingerprinting = v })));
            _root.Children.Add(Switch("\uE71B", "Tracking-Parameter aus Links entfernen", shields.CleanUrls,
                v => Apply(shields with { CleanUrls = v })));
            _root.Children.Add(Switch("\uE943", "Skripte blockieren (JavaScript aus)", shields.BlockScripts,
                v => Apply(shields with { BlockScripts = v })));

            // Was genau fiel: aufklappbare Liste für den, der’s wissen will.
            var urls = stats.Recent;
            // The header shows the full count, but at most 60 addresses are listed.
            if (urls.Count > 0)
            {
                var exp = new Wpf.Expander
                {
                    Header = $"Blockierte Adressen ({urls.Count})",
                    Margin = new Thickness(0, 10, 0, 0),
                };
                exp.SetResourceReference(Wpf.Control.ForegroundProperty, "TextDim");
                var list = new StackPanel();
                // Reversed so the last entries of Recent appear at the top.
                foreach (var u in urls.AsEnumerable().Reverse().Take(60))
                {
                    var line = new TextBlock
                    {
                        Text = u, FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis,
                        Margin = new Thickness(4, 1, 0, 1), ToolTip = u,
                    };
                    line.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
                    line.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
                    list.Children.Add(line);
                }
                exp.Content = new ScrollViewer { Content = list, MaxHeight = 160, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                _root.Children.Add(exp);
            }
        }
        else if (!tab.IsInternal)
        {
            var off = new TextBlock
            {
                Text = "Alle Schutzfunktionen sind für diese Seite ausgeschaltet. Werbung und Tracker werden hier geladen.",
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0),
            };
            off.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
            _root.Children.Add(off);
        }

        // --- Fuß: zurücksetzen + zu den Einstellungen.
        var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
        // Reset appears only when this host has its own stored settings. After clearing them,
        // AfterChange reapplies the defaults and rebuilds.
        if (!tab.IsInternal && _engine.Policy.Store.HasOverride(host))
        {
            var reset = new Button { Content = "Zurücksetzen", ToolTip = "Eigene Einstellungen dieser Seite verwerfen" };
            reset.Click += (_, _) => { _engine.Policy.Store.Reset(host); AfterChange(); };
            DockPanel.SetDock(reset, Dock.Left);
            footer.Children.Add(reset);
        }
        var all = new Button { Content = "Alle Einstellungen …" };
        // Closes the popup before opening the settings so it does not stay on top of them.
        all.Click += (_, _) => { IsOpen = false; _openSettings("schilde"); };
        DockPanel.SetDock(all, Dock.Right);
        footer.Children.Add(all);
        _root.Children.Add(footer);
        _building = false;
    }

    private void Apply(SiteShields shields)
    {
        // Ignores events raised during a rebuild, before any tab is set, and on internal pages.
        if (_building || _tab is null || _tab.IsInternal) return;
        _engine.Policy.Store.Set(_tab.Host, shields);
        AfterChange();
    }

    private void AfterChange()
    {
        if (_tab is null) return;
        // Uses the tab's own request context when its Cef browser host exists; otherwise it falls
        // back to the global context, so settings are still applied before the browser is created.
        _engine.ApplyContentSettings(_tab.Cef?.GetBrowserHost()?.RequestContext ?? CefSharp.Cef.GetGlobalRequestContext(), _tab.PageUrl);
        _changed();
        // The rebuild makes the controls match the changes just stored, and shows or hides
        // sections when Enabled changes.
        Refresh(_tab);
    }

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock
        {
            Text = text, FontSize = 10, Margin = new Thickness(2, 14, 0, 6),
        };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        return caption;
    }

    /// <summary>
    /// Items and the initial selection are set in the initializer, before SelectionChanged is
    /// attached by the caller, so building the combo raises no change.
    /// </summary>
    private static Wpf.ComboBox Combo(string[] items, int selected) => new()
    {
        Width = 190, ItemsSource = items, SelectedIndex = selected,
    };

    /// <summary>
    /// The control is docked right and added first, so it keeps the right edge. The icon takes a
    /// fixed 24-unit column, and the label fills the remaining width and wraps.
    /// </summary>
    private static DockPanel Row(string glyph, string text, FrameworkElement control)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        DockPanel.SetDock(control, Dock.Right);
        row.Children.Add(control);
        var icon = new TextBlock
        {
            Text = glyph,
            Width = 24, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
        };
        icon.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        icon.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        row.Children.Add(icon);
        row.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap });
        return row;
    }

    private static DockPanel Switch(string glyph, string text, bool value, Action<bool> changed)
    {
        var box = new Wpf.CheckBox
        {
            IsChecked = value,
            VerticalAlignment = VerticalAlignment.Center,
        };
        box.SetResourceReference(FrameworkElement.StyleProperty, "ToggleSwitch");
        // Reports only user clicks, with the new checked state normalised to a plain bool.
        box.Click += (_, _) => changed(box.IsChecked == true);
        return Row(glyph, text, box);
    }
}
