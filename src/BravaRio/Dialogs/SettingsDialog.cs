/*
 * Builds a modal settings window in which a left column of buttons switches one content area
 * between pages, and Show rebuilds the chosen page from scratch on every switch. Each control
 * writes straight into the engine's live objects (Prefs, the shield store's Defaults and
 * Overrides, filter states, extensions) as soon as the user clicks, selects or leaves a text box,
 * and the data store is flushed when the window closes. Long operations run from async click
 * handlers, log failures through App.Log, and then usually call Show again so the page reflects
 * the new state. Because a redraw throws away every control of the old page, a handler that must
 * report after a redraw looks up the fresh controls instead of the ones it captured.
 * OpenAfterClose lets the window close while leaving an address for whoever opened it to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BravaRio.Controls;
using BravaRio.Core.Data;
using BravaRio.Core.Extensions;
using BravaRio.Core.Shields;
using BravaRio.Services;

namespace BravaRio.Dialogs;

/// <summary>
/// Einstellungsfenster – führt wie Brave Nutzern das, was sie jetzt überall brauchen: Schild-
/// Standard, Filterlisten, Datenschutz und Profil, ohne im Tab-Meer zu landen.
/// </summary>
public sealed class SettingsDialog : NeonWindow
{
    /// <summary>
    /// Set just before closing with DialogResult = true, either to the WebView2 download page or to
    /// an extension's options page; otherwise it stays null.
    /// </summary>
    public string? OpenAfterClose { get; private set; }

    /// <summary>
    /// Id is the key that Show switches on and that each nav button stores in Tag, so an entry here
    /// needs a matching case in Show. The entry order is the order of the nav buttons. No entry
    /// uses "erweiterungen", so that page is reached only through the constructor's page argument
    /// or through its own redraws.
    /// </summary>
    private static readonly (string Id, string Icon, string Label)[] Pages =
    [
        ("allgemein", "\uE713", "Allgemein"),
        ("schilde", "\uEA18", "Schutzschild"),
        ("filter", "\uE71C", "Filterlisten"),
        ("seiten", "\uE774", "Seiten-Ausnahmen"),
        ("daten", "\uE72E", "Datenschutz"),
        ("profil", "\uE77B", "Profil"),
    ];

    /// <summary>
    /// The single host for the current page: Show replaces its Content on every switch, so controls
    /// from the previous page become unreachable.
    /// </summary>
    private readonly ContentControl _page = new();
    private readonly StackPanel _nav = new() { Width = 170, Margin = new Thickness(0, 0, 16, 0) };
    /// <summary>
    /// Id of the last page passed to Show. ReloadFiltersAsync reads it so that a late filter reload
    /// does not pull the user back to the filter page.
    /// </summary>
    private string _current = "";
    private readonly BrowserEngine _engine;

    public SettingsDialog(BrowserEngine engine, string? page)
    {
        // The engine is kept in a field because each page builder reads its live state again each
        // time it runs.
        _engine = engine;
        Title = "Einstellungen";
        var shell = new DockPanel { Width = 760, Height = 520 };

        // Each nav button carries its page id in Tag, which Show compares to decide which button
        // gets the highlight background.
        foreach (var (id, icon, label) in Pages)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new TextBlock { Text = icon, Width = 26, FontSize = 14, VerticalAlignment = VerticalAlignment.Center }.WithResource(TextBlock.FontFamilyProperty, "IconFont")
                .WithResource(TextBlock.ForegroundProperty, "Accent"));
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
            var tab = new Button { Content = row, Tag = id, Margin = new Thickness(0, 0, 0, 2) }.WithResource(FrameworkElement.StyleProperty, "PanelRow");
            tab.Click += (_, _) => Show(id);
            _nav.Children.Add(tab);
        }
        // Docking order matters in a DockPanel: nav takes the left edge, the close button the
        // bottom, and the ScrollViewer, added last, fills whatever remains.
        DockPanel.SetDock(_nav, Dock.Left);
        shell.Children.Add(_nav);

        var close = new Button { Content = "Schließen", IsCancel = true, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) }.WithResource(FrameworkElement.StyleProperty, "PrimaryButton");
        // Flushes the data store before closing with a positive result, so all edits made on any
        // page are written out.
        close.Click += (_, _) => { _engine.Data.Flush(); DialogResult = true; };
        DockPanel.SetDock(close, Dock.Bottom);
        shell.Children.Add(close);

        shell.Children.Add(new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 8, 0) });
        Content = shell;
        // Also flushes when the window is closed some other way, such as through the title bar, so
        // edits are not lost when the close button is skipped.
        Closed += (_, _) => _engine.Data.Flush();
        // A null page opens "allgemein". Any id without a case in Show, for example a mistyped
        // one, falls to the profile page.
        Show(page ?? "allgemein");
    }

    /// <summary>
    /// Rebuilds the whole page on every call, including when the same id is shown again. That lets
    /// async handlers refresh their page simply by calling Show with its id.
    /// </summary>
    private void Show(string id)
    {
        _current = id;
        // Only the button whose Tag equals id gets the Bg3 background; ClearValue on the rest
        // drops their earlier highlight. For "erweiterungen" no nav button matches, so none is
        // highlighted.
        foreach (var b in _nav.Children.OfType<Button>())
        {
            if ((string?)b.Tag == id)
                b.WithResource(Control.BackgroundProperty, "Bg3");
            else
                b.ClearValue(Control.BackgroundProperty);
        }
        var p = new StackPanel();
        switch (id)
        {
            case "allgemein": General(p); break;
            case "schilde": ShieldDefaults(p); break;
            case "filter": FilterPage(p); break;
            case "seiten": SitesPage(p); break;
            case "daten": PrivacyPage(p); break;
            case "erweiterungen": ExtensionsPage(p); break;
            // Both "profil" and any unknown id end up here.
            default: ProfilePage(p); break;
        }
        // Swapping the content discards the previous page's controls along with their handlers.
        _page.Content = p;
    }

    private void General(StackPanel p)
    {
        var prefs = _engine.Data.Prefs;
        p.Children.Add(Heading("Allgemein"));

        p.Children.Add(Label("Suchmaschine"));
        var engines = SearchEngines.All;
        var search = new ComboBox { ItemsSource = engines.Select(e => e.Name).ToList(), Width = 260, HorizontalAlignment = HorizontalAlignment.Left };
        // FindIndex returns -1 when the stored id is not in the list, and Math.Max turns that into
        // 0. The first engine is then shown, but the preference keeps its old value until the user
        // picks one. SelectedIndex is set before the handler is attached, so this initial
        // selection writes nothing back.
        search.SelectedIndex = Math.Max(0, engines.ToList().FindIndex(e => e.Id == prefs.SearchEngine));
        // Math.Max guards against a SelectedIndex of -1, which would otherwise index the array out
        // of range.
        search.SelectionChanged += (_, _) => prefs.SearchEngine = engines[Math.Max(0, search.SelectedIndex)].Id;
        p.Children.Add(search);

        p.Children.Add(Label("Startseite (leer = BravaRio-Startseite)"));
        var home = new TextBox { Text = prefs.HomePage == "neo://start" ? "" : prefs.HomePage };
        home.LostFocus += (_, _) => prefs.HomePage = string.IsNullOrWhiteSpace(home.Text)
            ? "neo://start" : AddressInput.Resolve(home.Text, SearchEngines.ById(prefs.SearchEngine));
        p.Children.Add(home);

        p.Children.Add(Check("Beim Start die Tabs der letzten Sitzung wiederherstellen", prefs.RestoreTabs, v => prefs.RestoreTabs = v));
        p.Children.Add(Check("Lesezeichenleiste anzeigen", prefs.ShowBookmarksBar, v => prefs.ShowBookmarksBar = v));

        p.Children.Add(Label("Downloads speichern in (leer = Downloads-Ordner von Windows)"));
        var folderRow = new DockPanel();
        var browse = new Button { Content = "Wählen …", Margin = new Thickness(8, 0, 0, 0) };
        DockPanel.SetDock(browse, Dock.Right);
        folderRow.Children.Add(browse);
        var folder = new TextBox { Text = prefs.DownloadFolder };
        // Saved only when the box loses focus, and trimmed. An empty string is kept as-is and
        // stands for the system Downloads folder, as the label says.
        folder.LostFocus += (_, _) => prefs.DownloadFolder = folder.Text.Trim();
        folderRow.Children.Add(folder);
        browse.Click += (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Download-Ordner" };
            if (dlg.ShowDialog(this) == true)
            {
                // Setting Text in code raises no LostFocus, so the chosen folder is written to
                // prefs directly as well.
                folder.Text = dlg.FolderName;
                prefs.DownloadFolder = dlg.FolderName;
            }
        };
        p.Children.Add(folderRow);
        p.Children.Add(Check("Bei jedem Download fragen, wo gespeichert werden soll", prefs.AskWhereToSave, v => prefs.AskWhereToSave = v));
    }

    private void ShieldDefaults(StackPanel p)
    {
        var store = _engine.Policy.Store;
        // d is only a snapshot used for the initial control values. Each handler below reads
        // store.Defaults again and copies it with `with`, so a change does not undo another change
        // made earlier on the same page.
        var d = store.Defaults;
        p.Children.Add(Heading("Schutzschild – Standard für alle Seiten"));
        p.Children.Add(Hint("Gilt für jede Seite, für die du im Schild-Fenster (Symbol rechts neben der Adresszeile) nichts Eigenes eingestellt hast."));

        p.Children.Add(Label("Tracker & Werbung"));
        // The combo's item order must follow the numeric order of TrackerMode, because the enum is
        // cast to SelectedIndex here and the index is cast back to the enum in the handler.
        var trackers = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "Aus", "Standard – Drittanbieter blockieren", "Aggressiv – auch die Seite selbst" }, SelectedIndex = (int)d.Trackers };
        trackers.SelectionChanged += (_, _) => store.Defaults = store.Defaults with { Trackers = (TrackerMode)trackers.SelectedIndex };
        p.Children.Add(trackers);

        p.Children.Add(Label("Cookies"));
        // The same index-to-enum mapping applies to CookieMode: the first item stands for value 0,
        // the second for 1, the third for 2.
        var cookies = new ComboBox { Width = 300, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "Drittanbieter-Cookies blockieren", "Alle Cookies blockieren", "Alle erlauben" }, SelectedIndex = (int)d.Cookies };
        cookies.SelectionChanged += (_, _) => store.Defaults = store.Defaults with { Cookies = (CookieMode)cookies.SelectedIndex };
        p.Children.Add(cookies);

        p.Children.Add(Check("Verbindungen automatisch auf HTTPS umstellen", d.HttpsUpgrade, v => store.Defaults = store.Defaults with { HttpsUpgrade = v }));
        p.Children.Add(Check("Fingerprinting erschweren (Canvas, WebGL, Audio, Hardware-Angaben)", d.Fingerprinting, v => store.Defaults = store.Defaults with { Fingerprinting = v }));
        p.Children.Add(Check("Tracking-Parameter (utm_*, fbclid, gclid …) aus Links entfernen", d.CleanUrls, v => store.Defaults = store.Defaults with { CleanUrls = v }));
        p.Children.Add(Check("Skripte überall blockieren (viele Seiten funktionieren dann nicht)", d.BlockScripts, v => store.Defaults = store.Defaults with { BlockScripts = v }));

        p.Children.Add(Label("Weitere Signale"));
        // The GPC/DNT signal is stored in the general prefs, not in the shield defaults, so site
        // overrides do not affect it.
        var prefs = _engine.Data.Prefs;
        p.Children.Add(Check("„Global Privacy Control“ und „Do Not Track“ senden", prefs.SendGpc, v => prefs.SendGpc = v));
    }

    private void FilterPage(StackPanel p)
    {
        var filters = _engine.Filters;
        var engine = _engine.Policy.Engine;
        p.Children.Add(Heading("Filterlisten"));
        // The counts come from the policy engine at the moment the page is built. They change only
        // after a rebuild followed by a redraw.
        p.Children.Add(Hint($"Aktiv: {engine.NetworkRuleCount:N0} Netzwerkregeln und {engine.CosmeticRuleCount:N0} Ausblenderegeln. " +
                            "Die Listen werden täglich direkt von den Projekten geladen (uBlock Origin, EasyList …) – BravaRio nutzt ihre Filter, nicht die Erweiterung selbst."));

        foreach (var info in BravaRio.Core.Filters.FilterCatalog.All)
        {
            var state = filters.State(info.Id);
            var box = new CheckBox { IsChecked = state.Enabled, Margin = new Thickness(0, 8, 0, 0) };
            var panel = new StackPanel { MaxWidth = 520 };
            panel.Children.Add(new TextBlock { Text = info.Name, FontWeight = FontWeights.SemiBold });
            // Precedence: a load error wins, then a known update time with its rule count, and
            // otherwise the text depends only on whether the list is switched on.
            var status = state.Error is not null ? "Fehler beim Laden: " + state.Error
                : state.UpdatedUtc is { } updated ? $"{state.Rules:N0} Regeln · aktualisiert {updated.ToLocalTime():dd.MM.yyyy HH:mm}"
                : state.Enabled ? "wird beim nächsten Abgleich geladen" : "aus";
            var line = new TextBlock
            {
                Text = $"{info.Description}  ·  {status}  ·  Lizenz: {info.License}",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            }.WithResource(TextBlock.ForegroundProperty, state.Error is not null ? "Danger" : "TextMute");
            panel.Children.Add(line);
            box.Content = panel;
            // The state change is stored at once. Reloading and rebuilding then run without being
            // awaited, so the click returns straight away and the page is redrawn later by
            // ReloadFiltersAsync.
            box.Click += (_, _) => { filters.SetEnabled(info.Id, box.IsChecked == true); _ = ReloadFiltersAsync(); };
            p.Children.Add(box);
        }

        var update = new Button { Content = "Jetzt aktualisieren", Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        update.Click += async (_, _) =>
        {
            // The button stays disabled until Show("filter") replaces it with a new, enabled one
            // after the forced update, whether the update worked or not.
            update.IsEnabled = false;
            update.Content = "Lade Listen …";
            try { await _engine.UpdateFiltersAsync(force: true); } catch (Exception ex) { App.Log(ex); }
            Show("filter");
        };
        p.Children.Add(update);

        p.Children.Add(Label("Eigene Regeln (Adblock-/uBlock-Format, z. B. ||werbung.example^ oder example.com##.banner)"));
        var custom = new TextBox
        {
            Text = filters.CustomRules,
            AcceptsReturn = true,
            Height = 120,
            TextWrapping = TextWrapping.NoWrap,
            VerticalContentAlignment = VerticalAlignment.Top,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        }.WithResource(Control.FontFamilyProperty, "MonoFont");
        custom.LostFocus += (_, _) =>
        {
            // Leaving the box without editing it skips the rebuild of all filters.
            if (custom.Text == filters.CustomRules) return;
            filters.CustomRules = custom.Text;
            // The new custom rules take effect only through this rebuild.
            _engine.RebuildFilters();
        };
        p.Children.Add(custom);

        async Task ReloadFiltersAsync()
        {
            // Not forced, unlike "Jetzt aktualisieren", so lists that were already loaded are not
            // fetched again. A failure is logged, and the rebuild still applies the toggle.
            try { await _engine.UpdateFiltersAsync(false); } catch (Exception ex) { App.Log(ex); }
            _engine.RebuildFilters();
            // Redraws only if the user is still on the filter page, because the reload can finish
            // after they have switched to another page.
            if (_current == "filter") Show("filter");
        }
    }

    private void SitesPage(StackPanel p)
    {
        var store = _engine.Policy.Store;
        p.Children.Add(Heading("Seiten mit eigenen Schild-Einstellungen"));
        // Each entry pairs a host with its own shield settings. Reset removes that host's entry,
        // and the redraw then drops its row, or shows the empty hint once none are left.
        var list = store.Overrides;
        if (list.Count == 0)
        {
            p.Children.Add(Hint("Noch keine. Über das Schild-Symbol neben der Adresszeile lässt sich der Schutz je Seite ein- und ausschalten oder anpassen."));
            return;
        }
        foreach (var (host, entry) in list)
        {
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var reset = new Button { Content = "Zurücksetzen" };
            reset.Click += (_, _) => { store.Reset(host); Show("seiten"); };
            DockPanel.SetDock(reset, Dock.Right);
            row.Children.Add(reset);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = host, FontWeight = FontWeights.SemiBold });
            var parts = new List<string>();
            // A switched-off shield is reported alone, because its other settings do not apply.
            if (!entry.Enabled) parts.Add("Schutzschild AUS");
            else
            {
                parts.Add("Tracker: " + entry.Trackers switch { TrackerMode.Off => "aus", TrackerMode.Aggressive => "aggressiv", _ => "Standard" });
                parts.Add("Cookies: " + (entry.Cookies == CookieMode.BlockAll ? "alle blockiert" : entry.Cookies == CookieMode.AllowAll ? "alle erlaubt" : "Drittanbieter blockiert"));
                // HTTPS, fingerprinting and scripts are listed only when they differ from the
                // usual protective setting, so a typical entry shows just trackers and cookies.
                if (!entry.HttpsUpgrade) parts.Add("kein HTTPS-Upgrade");
                if (!entry.Fingerprinting) parts.Add("Fingerprinting erlaubt");
                if (entry.BlockScripts) parts.Add("Skripte blockiert");
            }
            // Rows whose shield is switched off use the Warning brush, so they stand out from rows
            // that only carry adjusted settings.
            text.Children.Add(new TextBlock { Text = string.Join(" · ", parts), FontSize = 11 }.WithResource(TextBlock.ForegroundProperty, entry.Enabled ? "TextMute" : "Warning"));
            row.Children.Add(text);
            p.Children.Add(row);
        }
    }

    private void PrivacyPage(StackPanel p)
    {
        var prefs = _engine.Data.Prefs;
        p.Children.Add(Heading("Datenschutz"));
        p.Children.Add(Hint("BravaRio nutzt Chromium ohne Google-Dienste: keine Synchronisierung, kein Safe-Browsing-Abgleich, " +
                            "keine Nutzungsstatistik, keine Übersetzungs- oder Vorschlagsdienste, keine Hintergrundverbindungen. Die Suchmaschine wählst du selbst."));
        p.Children.Add(Check("Verlauf beim Beenden löschen", prefs.ClearHistoryOnExit, v => prefs.ClearHistoryOnExit = v));

        var clear = new Button { Content = "Browserdaten jetzt löschen …", Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        clear.Click += async (_, _) =>
        {
            var dlg = new ClearDataDialog { Owner = this };
            // Anything other than a confirmed dialog, including closing it, clears nothing.
            if (dlg.ShowDialog() != true) return;
            // The message appears only after clearing has finished, and tells a failure as one.
            try { await _engine.ClearBrowsingDataAsync(dlg.History, dlg.Cookies, dlg.Cache); }
            catch (Exception ex)
            {
                App.Log(ex);
                MessageDialog.Show(this, "Browserdaten", "Löschen fehlgeschlagen: " + ex.Message, MessageBoxButton.OK, DialogIcon.Error);
                return;
            }
            MessageDialog.Show(this, "Browserdaten", "Gelöscht.", MessageBoxButton.OK, DialogIcon.Info);
        };
        p.Children.Add(clear);

        p.Children.Add(Label("Profil zwischendurch sichern (Absturzschutz)"));
        var save = new ComboBox { Width = 220, HorizontalAlignment = HorizontalAlignment.Left, ItemsSource = new[] { "nur beim Beenden", "alle 5 Minuten", "alle 10 Minuten", "alle 30 Minuten" } };
        // Maps the stored minutes to the nearest bucket at or above them: 0 or less goes to index
        // 0, 7 to index 2 ("alle 10 Minuten"), and 45 to index 3. The stored value changes only
        // when the user picks an entry.
        save.SelectedIndex = prefs.AutoSaveMinutes <= 0 ? 0 : prefs.AutoSaveMinutes <= 5 ? 1 : prefs.AutoSaveMinutes <= 10 ? 2 : 3;
        // Writes back exactly 0, 5, 10 or 30 minutes, so a stored 7 becomes 10 once the user
        // reselects.
        save.SelectionChanged += (_, _) => prefs.AutoSaveMinutes = save.SelectedIndex switch { 0 => 0, 1 => 5, 2 => 10, _ => 30 };
        p.Children.Add(save);
        p.Children.Add(Hint("Wirkt nach dem nächsten Start."));
    }

    private void ProfilePage(StackPanel p)
    {
        var session = _engine.Session;
        p.Children.Add(Heading("Profil „" + session.Info.Name + "“"));
        // The explanation depends on the profile's protection mode: password-based profiles are
        // described as portable, the other mode as tied to this Windows account.
        p.Children.Add(Hint(session.Info.Protection == BravaRio.Core.Profiles.ProfileProtection.Password
            ? "Verschlüsselt mit AES-256-GCM, Schlüssel aus deinem Passwort (PBKDF2-SHA256, 600 000 Runden). Das Profil lässt sich auf jedem PC öffnen."
            : "Verschlüsselt mit AES-256-GCM, Schlüssel durch dein Windows-Konto geschützt (nur auf diesem PC/Benutzer)."));
        var info = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
            FontSize = 11.5,
            Text = "Gespeichert in: " + ProfileSession.Store.VaultOf(session.Info.Id) +
                   "\nWährend BravaRio läuft, liegt das Profil entschlüsselt hier (wird beim Beenden gelöscht): " + session.WorkDir +
                   (session.LastSavedUtc is { } t ? $"\nZuletzt gesichert: {t.ToLocalTime():HH:mm:ss}" : ""),
        }.WithResource(TextBlock.ForegroundProperty, "TextMute");
        p.Children.Add(info);
        var saveNow = new Button { Content = "Jetzt sichern", Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        saveNow.Click += async (_, _) =>
        {
            // Disabled while saving. The redraw afterward creates a new enabled button, even if
            // the save failed and was only logged.
            saveNow.IsEnabled = false;
            try { await _engine.AutoSaveAsync(); } catch (Exception ex) { App.Log(ex); }
            Show("profil");
        };
        p.Children.Add(saveNow);
    }

    /// <summary>Erweiterungen verwalten – und Streaming in der Edge-Engine freischalten.</summary>
    private void ExtensionsPage(StackPanel p)
    {
        var prefs = _engine.Data.Prefs;
        p.Children.Add(Heading("Erweiterungen & Streaming"));
        p.Children.Add(Hint(
            "Chrome-Erweiterungen und Streaming mit Kopierschutz (Netflix, Prime Video, Disney+ …) laufen in der Edge-Engine von Windows " +
            "(WebView2) – das eigene Chromium von BravaRio darf diese Codecs und den Kopierschutz nicht mitbringen. Das Schutzschild " +
            "(Werbe-/Trackerblocker, HTTPS, Tracking-Parameter) gilt dort ebenso. Tabs in der Edge-Engine erkennst du am Kennzeichen „Edge“ in der Adresszeile."));

        // Without the WebView2 runtime the page stops after the download button, so no extension
        // controls are built.
        if (!EdgeRuntime.IsAvailable)
        {
            p.Children.Add(Hint("Die WebView2-Laufzeit von Microsoft ist auf diesem PC nicht installiert (unter Windows 10/11 normalerweise vorhanden). " +
                                "Ohne sie gibt es keine Erweiterungen und kein Netflix & Co.").WithResource(TextBlock.ForegroundProperty, "Warning"));
            var getWebView = new Button { Content = "WebView2-Laufzeit herunterladen", HorizontalAlignment = HorizontalAlignment.Left };
            getWebView.Click += (_, _) =>
            {
                OpenAfterClose = "https://developer.microsoft.com/microsoft-edge/webview2/";
                // Closing with a positive result is how the download page reaches the owner: the
                // address is left in OpenAfterClose.
                DialogResult = true;
            };
            p.Children.Add(getWebView);
            return;
        }

        p.Children.Add(Check("Streaming-Seiten mit Kopierschutz automatisch in der Edge-Engine öffnen", prefs.StreamingInEdge,
            v => prefs.StreamingInEdge = v));
        p.Children.Add(Check("Normale Tabs in der Edge-Engine öffnen, solange Erweiterungen eingeschaltet sind (nur dort laufen sie; private Tabs bleiben im eigenen Chromium)",
            prefs.EdgeTabsWithExtensions, v => prefs.EdgeTabsWithExtensions = v));

        // Store per ID installieren
        p.Children.Add(Label("Aus dem Chrome Web Store installieren – Adresse der Erweiterung " +
                             "(chromewebstore.google.com/detail/…) oder ihre ID"));
        var storeRow = new DockPanel();
        var install = new Button { Content = "Installieren", Margin = new Thickness(8, 0, 0, 0) };
        install.WithResource(FrameworkElement.StyleProperty, "PrimaryButton");
        DockPanel.SetDock(install, Dock.Right);
        storeRow.Children.Add(install);
        var input = new TextBox();
        storeRow.Children.Add(input);
        p.Children.Add(storeRow);

        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0), FontSize = 11.5 }
            .WithResource(TextBlock.ForegroundProperty, "TextDim");
        // The tag lets RunInstallAsync find the status line again after a redraw, since the
        // captured status block belongs to the discarded page.
        status.Tag = "status";
        install.Click += async (_, _) =>
        {
            await RunInstallAsync(() => _engine.Edge.InstallFromStoreAsync(input.Text));
        };
        // Enter in the box starts the same store install as the button.
        input.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await RunInstallAsync(() => _engine.Edge.InstallFromStoreAsync(input.Text)); };

        // Aus Datei oder entpacktem Ordner
        var localRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        var pickFile = new Button { Content = "Aus Datei (.crx/.zip) …" };
        pickFile.Click += async (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Chrome-Erweiterung|*.crx;*.zip|Alle Dateien|*.*", Title = "Erweiterung installieren" };
            if (dlg.ShowDialog(this) == true) await RunInstallAsync(() => _engine.Edge.InstallFromFileAsync(dlg.FileName));
        };
        var pickFolder = new Button { Content = "Entpackten Ordner …", Margin = new Thickness(6, 0, 0, 0) };
        pickFolder.Click += async (_, _) =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Ordner mit manifest.json wählen" };
            if (dlg.ShowDialog(this) == true) await RunInstallAsync(() => _engine.Edge.InstallFromFolderAsync(dlg.FolderName));
        };
        localRow.Children.Add(pickFile);
        localRow.Children.Add(pickFolder);
        p.Children.Add(localRow);
        p.Children.Add(status);

        // Installierte
        p.Children.Add(Label("Installiert"));
        var exts = _engine.Extensions.Items;
        if (exts.Count == 0) p.Children.Add(Hint("Noch keine Erweiterungen installiert."));
        foreach (var ext in exts)
        {
            var folder = _engine.Extensions.FolderOf(ext);
            ExtensionManifest? manifest = null;
            // An unreadable manifest leaves manifest null. The row then shows "Manifest V0", has
            // no options button and passes a null icon path.
            try { manifest = ExtensionManifest.Read(folder, "de"); } catch (CrxFormatException) { }

            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var remove = new Button { Content = "Entfernen", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Asks for confirmation first. The page is redrawn after a failure as well as after
            // success, so the list always shows the catalog as it is.
            remove.Click += async (_, _) =>
            {
                if (MessageDialog.Show(this, "Erweiterung entfernen", $"„{ext.Name}“ und ihre Daten entfernen?", MessageBoxButton.OKCancel, DialogIcon.Question) != MessageBoxResult.OK) return;
                try { await _engine.Edge.RemoveAsync(ext.Id); }
                catch (Exception ex)
                {
                    App.Log(ex);
                    MessageDialog.Show(this, "Erweiterung entfernen", "Entfernen fehlgeschlagen: " + ex.Message, MessageBoxButton.OK, DialogIcon.Error);
                }
                Show("erweiterungen");
            };
            DockPanel.SetDock(remove, Dock.Right);
            // The right-docked buttons are added first, so they line up from the right edge in
            // this order: remove, options, toggle. The text panel, added last, fills the middle.
            row.Children.Add(remove);

            var options = manifest?.OptionsPath;
            if (options is not null)
            {
                // Disabled while the extension is off.
                var openOptions = new Button { Content = "Optionen", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, IsEnabled = ext.Enabled };
                // Opening the options page also closes the settings window, leaving the extension
                // page address in OpenAfterClose.
                openOptions.Click += (_, _) => { OpenAfterClose = EdgeRuntime.PageUrl(ext.Id, options); DialogResult = true; };
                DockPanel.SetDock(openOptions, Dock.Right);
                row.Children.Add(openOptions);
            }

            var toggle = new CheckBox { IsChecked = ext.Enabled, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0), ToolTip = "An/Aus" };
            toggle.WithResource(FrameworkElement.StyleProperty, "ToggleSwitch");
            toggle.Click += async (_, _) =>
            {
                // On a failure the catalog and the switch go back, so the switch shows whether the
                // extension runs; the page is not redrawn.
                var on = toggle.IsChecked == true;
                try { await _engine.Edge.SetEnabledAsync(ext.Id, on); }
                catch (Exception ex) { App.Log(ex); _engine.Extensions.SetEnabled(ext.Id, !on); toggle.IsChecked = !on; }
            };
            DockPanel.SetDock(toggle, Dock.Right);
            row.Children.Add(toggle);

            // The icon is docked left, before the text, which then takes the remaining width.
            var icon = ExtensionsPanel.Icon(folder, manifest?.IconPath, 28);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = ext.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock
            {
                Text = $"Version {ext.Version} · Manifest V{manifest?.ManifestVersion ?? 0} · {ext.Source}" + (manifest?.Description is { Length: > 0 } dsc ? "\n" + dsc : ""),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
            }.WithResource(TextBlock.ForegroundProperty, "TextMute"));
            row.Children.Add(text);
            p.Children.Add(row);
        }

        p.Children.Add(Label("Gut zu wissen"));
        p.Children.Add(Hint("• Unterstützt werden Erweiterungen, die die Edge-Engine laden kann (Manifest V3, viele V2). Funktionen, die eine Chrome-Oberfläche brauchen (Seitenleiste, eigene Tab-Leiste, Synchronisierung), fehlen.\n" +
                            "• Das Popup einer Erweiterung öffnet sich über das Puzzle-Symbol in der Symbolleiste.\n" +
                            "• Erweiterungen liegen verschlüsselt im Profil und wandern mit ihm auf andere PCs."));

        // Used by the store box, the Enter key and both file pickers; each passes in only the
        // install call that differs.
        async Task RunInstallAsync(Func<Task<InstalledExtension>> action)
        {
            // Only the store install button is disabled while an install runs.
            install.IsEnabled = false;
            status.WithResource(TextBlock.ForegroundProperty, "TextDim");
            status.Text = "Wird installiert …";
            try
            {
                var ext = await action();
                // The redraw builds a new page, so the status block and install button captured by
                // this method belong to the old one; the success message has to go to the new
                // status line found by its tag.
                Show("erweiterungen");
                // Nach dem Neuaufbau die Statuszeile mit dem Ergebnis füllen.
                if (_page.Content is StackPanel panel &&
                    panel.Children.OfType<TextBlock>().LastOrDefault(t => t.Tag as string == "status") is { } again)
                    again.Text = $"„{ext.Name}“ {ext.Version} ist installiert. Neue Tabs in der Edge-Engine nutzen sie sofort.";
            }
            catch (Exception ex)
            {
                App.Log(ex);
                status.WithResource(TextBlock.ForegroundProperty, "Danger");
                // A CRX format error's message is shown as-is; any other failure gets a generic
                // prefix. Re-enabling the captured button works here because no redraw happened.
                status.Text = ex is CrxFormatException ? ex.Message : "Installation fehlgeschlagen: " + ex.Message;
                install.IsEnabled = true;
            }
        }
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private static TextBlock Hint(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8), LineHeight = 18 }.WithResource(TextBlock.ForegroundProperty, "TextDim");
    private static TextBlock Label(string text) => new TextBlock { Text = text, Margin = new Thickness(0, 14, 0, 5), FontSize = 12 }.WithResource(TextBlock.ForegroundProperty, "TextDim");

    /// <summary>
    /// Reacts to Click rather than Checked or Unchecked, so only a user's click calls changed,
    /// never the initial IsChecked value.
    /// </summary>
    private static CheckBox Check(string text, bool value, Action<bool> changed)
    {
        var box = new CheckBox { Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = 520 }, IsChecked = value, Margin = new Thickness(0, 10, 0, 0) };
        box.Click += (_, _) => changed(box.IsChecked == true);
        return box;
    }
}
