/*
 * Builds, in code, a modal dialog for picking, opening, creating or deleting an encrypted profile,
 * and hands the opened ProfileSession back to the caller. Choose is the entry point: unless
 * forced, it tries to open the last-used Windows-account profile without any window and shows the
 * dialog only when that does not apply or fails. Inside the dialog, Refresh rebuilds the left-hand
 * list from the store, Select and ShowCreate swap the right-hand detail panel, and
 * RefreshSelection recolours list rows. A successful open or create stores the session in _result
 * and sets DialogResult, which closes the dialog; otherwise _result stays null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BravaRio.Controls;
using BravaRio.Core.Profiles;
using BravaRio.Services;

namespace BravaRio.Dialogs;

/// <summary>
/// Profil-Manager im Look des Einstellungs-Fensters: links die Profilliste, rechts das Detail
/// (für das gewählte Profil oder das Anlege-Formular). Das Windows-Konto-Profil öffnet sich direkt
/// beim Klick auf „Öffnen", das Passwort-Profil nach Eingabe seines Passworts.
/// </summary>
public sealed class ProfileWindow : Controls.NeonWindow
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Read once at construction, while Choose reads ProfileSession.Store again on its own; list,
    /// delete and the in-window listings all go through this field.
    /// </summary>
    private readonly ProfileStore _store = ProfileSession.Store;
    private readonly StackPanel _list = new() { };
    private readonly ContentControl _detail = new();
    /// <summary>
    /// The profile whose detail panel is shown; null while the create form is shown or right after
    /// a deletion, which is what makes Refresh pick a profile again.
    /// </summary>
    private ProfileInfo? _selected;
    /// <summary>
    /// Stays null until ProfileSession.Open or Create succeeds; Choose returns it after ShowDialog,
    /// so closing the window any other way yields null.
    /// </summary>
    private ProfileSession? _result;

    private ProfileWindow(AppSettings settings)
    {
        _settings = settings;
        Title = "BravaRio – Profil";
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = true;
        Icon = new BitmapImage(new Uri("pack://application:,,,/BravaRio;component/Assets/BravaRio.ico"));

        // Fixed 640×380 content area: the left column is 230 wide and the detail column takes the
        // rest.
        var grid = new Grid { Width = 640, Height = 380 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Linke Spalte: Logo + Liste + Neues-Profil-Button
        var left = new DockPanel { Margin = new Thickness(0, 4, 18, 0) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 14) };
        var icon = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/BravaRio;component/Assets/logo.png")),
            Width = 34,
            Height = 34
        };
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
        head.Children.Add(icon);
        var name = new TextBlock { FontSize = 21, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var accentRun = new Run("NEO") { FontWeight = FontWeights.SemiBold };
        // A resource reference rather than a fixed brush, so this part of the name follows the
        // "Accent" resource whenever it changes.
        accentRun.SetResourceReference(TextElement.ForegroundProperty, "Accent");
        name.Inlines.Add(accentRun);
        name.Inlines.Add(new Run("WEB") { FontWeight = FontWeights.Light });
        head.Children.Add(name);
        DockPanel.SetDock(head, Dock.Top);
        left.Children.Add(head);

        // The button is docked bottom before the ScrollViewer is added, because a DockPanel lets
        // its last child fill the leftover space; the list therefore takes everything between
        // header and button.
        var newBtn = new Button { Content = "+  Neues Profil", Margin = new Thickness(0, 10, 0, 0) };
        newBtn.Click += (_, _) => ShowCreate();
        DockPanel.SetDock(newBtn, Dock.Bottom);
        left.Children.Add(newBtn);

        left.Children.Add(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        grid.Children.Add(left);

        // The left column has an 18-pixel right margin; a left margin of −9 pulls this 1-pixel
        // line back into the middle of that gap.
        var divider = new System.Windows.Shapes.Rectangle
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(-9, 0, 0, 0)
        };
        divider.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Line");
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);

        Grid.SetColumn(_detail, 1);
        grid.Children.Add(_detail);

        Content = grid;
        // Runs last, once _list and _detail are in the tree; with an empty store this shows the
        // welcome form instead of a profile.
        Refresh();
    }

    /// <summary>
    /// Wählt das zuletzt genutzte Profil, falls es ohnehin keine Eingabe nötig macht
    /// (Windows-Konto), sonst das Profil-Fenster.
    /// </summary>
    public static ProfileSession? Choose(AppSettings settings, bool force)
    {
        // With force set, the auto-open below is skipped and the dialog is always shown.
        var all = ProfileSession.Store.List();
        if (!force)
        {
            var last = all.FirstOrDefault(p => p.Id == settings.LastProfile);
            // Only Windows-account profiles are opened silently, since they need no password;
            // password profiles always go through the dialog.
            if (last is { Protection: ProfileProtection.WindowsAccount })
            {
                try
                {
                    // Only CryptographicException and IOException fall through to the dialog; any
                    // other exception from Open reaches the caller of Choose.
                    return ProfileSession.Open(last, null);
                }
                catch (CryptographicException)
                {
                    // anderes Windows-Konto → Manager zeigen
                }
                catch (IOException)
                {
                    // Profil in Benutzung (z. B. zweites Fenster) → Manager zeigen
                }
            }
        }

        var win = new ProfileWindow(settings);
        // Blocks until the window closes, either through DialogResult being set by an open or
        // create handler or by the user.
        win.ShowDialog();
        return win._result;
    }

    private void Refresh()
    {
        // The list is rebuilt from scratch, so rows and their click handlers always match the
        // current store contents.
        _list.Children.Clear();
        var all = _store.List();
        foreach (var profile in all)
        {
            var item = new Border
            {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderThickness = new Thickness(1)
            };
            // A row counts as selected when it is the same object or has the same Id, since each
            // List call may return new instances.
            item.SetResourceReference(Border.BackgroundProperty, profile == _selected || profile.Id == _selected?.Id ? "Bg3" : "Bg2");
            item.SetResourceReference(Border.BorderBrushProperty, profile.Id == _selected?.Id ? "Accent" : "Line");
            var row = new DockPanel();
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 26,
                Height = 26,
                Fill = Brush(profile.Color),
                Margin = new Thickness(0, 0, 10, 0)
            };
            row.Children.Add(dot);
            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(new TextBlock { Text = profile.Name, FontSize = 13.5, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            var info = new TextBlock
            {
                Text = profile.Protection == ProfileProtection.Password ? "🔒 Passwort · portabel" : "🪟 Windows-Konto",
                FontSize = 11
            };
            info.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
            texts.Children.Add(info);
            row.Children.Add(texts);
            item.Child = row;
            // foreach gives every iteration its own variable, so each row's handler selects its
            // own profile.
            item.MouseLeftButtonUp += (_, _) => Select(profile);
            _list.Children.Add(item);
        }

        // With no profiles at all, the create form is shown in welcome mode instead of a detail
        // panel.
        if (all.Count == 0)
        {
            ShowCreate(first: true);
        }
        else if (_selected is null)
        {
            // Only when nothing is selected: prefer the last-used profile, otherwise the first
            // entry; after a deletion this picks a remaining profile.
            Select(all.FirstOrDefault(p => p.Id == _settings.LastProfile) ?? all[0]);
        }
    }

    /// <summary>
    /// Any colour string the converter rejects falls back to a fixed blue, so a bad stored value
    /// never breaks the list.
    /// </summary>
    private static SolidColorBrush Brush(string hex)
    {
        try
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }
        catch
        {
            return Brushes.DeepSkyBlue;
        }
    }

    private void Select(ProfileInfo p)
    {
        // The detail panel is built anew on each selection; pw exists only for password profiles
        // and is null for Windows-account ones.
        _selected = p;
        var panel = new StackPanel { Margin = new Thickness(8, 6, 0, 0) };
        panel.Children.Add(new TextBlock { Text = p.Name, FontSize = 22, FontWeight = FontWeights.SemiBold });
        var desc = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 16), LineHeight = 18 };
        desc.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        panel.Children.Add(desc);
        PasswordBox? pw = null;
        if (p.Protection == ProfileProtection.Password)
        {
            desc.Text = "Verschlüsselt mit AES-256. Lesezeichen, Verlauf, Cookies und Logins sind nur mit dem Passwort lesbar – auf jedem PC.";
            panel.Children.Add(Label("Passwort"));
            pw = new PasswordBox();
            panel.Children.Add(pw);
        }
        else
        {
            desc.Text = "Verschlüsselt mit AES-256, geschützt durch dein Windows-Konto: öffnet sich ohne Passwort, aber nur unter diesem Windows-Benutzer.";
        }
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        panel.Children.Add(error);

        var actions = new DockPanel { Margin = new Thickness(0, 18, 0, 0), LastChildFill = false };
        var open = new Button { Content = "Öffnen", IsDefault = true, MinWidth = 110 };
        open.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        DockPanel.SetDock(open, Dock.Left);
        actions.Children.Add(open);

        var delete = new Button { Content = "Profil löschen …" };
        DockPanel.SetDock(delete, Dock.Right);
        actions.Children.Add(delete);
        panel.Children.Add(actions);
        var busy = new TextBlock { Margin = new Thickness(0, 12, 0, 0), Visibility = Visibility.Collapsed, Text = "Entschlüssele Profil …" };
        busy.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        panel.Children.Add(busy);
        open.Click += async (_, _) =>
        {
            // Checked before any decryption, so a profile already open elsewhere is refused at
            // once with a message.
            if (ProfileSession.IsInUse(p.Id))
            {
                Show(error, "Dieses Profil ist bereits in einem anderen BravaRio-Fenster geöffnet.");
                return;
            }
            // PasswordBox may only be read on the UI thread, so the password is captured here
            // before the work moves to Task.Run.
            var password = pw?.Password;
            open.IsEnabled = false;
            busy.Visibility = Visibility.Visible;
            error.Visibility = Visibility.Collapsed;
            try
            {
                // AES-Entschlüsselung über die ganze Datenbank kann je nach Größe ein paar Sekunden dauern,
                // daher im Hintergrund – der Zustand ist durch open.IsEnabled = false abgesichert.
                _result = await Task.Run(() => ProfileSession.Open(p, password));
                // The continuation after await runs back on the UI thread, where setting
                // DialogResult closes the dialog.
                DialogResult = true;
            }
            catch (VaultAuthenticationException e)
            {
                // Only the exact message "Passwort falsch" is replaced with friendlier text; any
                // other authentication message is shown unchanged.
                Show(error, e.Message == "Passwort falsch" ? "Das Passwort stimmt nicht." : e.Message);
                // Focusing and selecting the password lets the user simply retype after a wrong
                // entry.
                pw?.Focus();
                pw?.SelectAll();
            }
            catch (CryptographicException)
            {
                Show(error, "Dieses Profil ist an ein anderes Windows-Konto gebunden und lässt sich hier nicht öffnen.");
            }
            catch (Exception e)
            {
                // Unexpected failures are logged, and their message is shown to the user.
                App.Log(e);
                Show(error, "Profil konnte nicht geöffnet werden: " + e.Message);
            }
            finally
            {
                open.IsEnabled = true;
                busy.Visibility = Visibility.Collapsed;
            }
        };
        delete.Click += (_, _) =>
        {
            // The user must confirm first; only then is the in-use check made, so an open profile
            // is never deleted from here.
            if (MessageDialog.Show(this, "Profil löschen", $"Profil „{p.Name}“ mit allen Lesezeichen, Verlauf, Cookies und gespeicherten Logins endgültig löschen?", MessageBoxButton.YesNo, DialogIcon.Warning) != MessageBoxResult.Yes)
                return;
            if (ProfileSession.IsInUse(p.Id))
            {
                Show(error, "Das Profil ist gerade geöffnet.");
                return;
            }
            _store.Delete(p.Id);
            // Clearing the selection before Refresh makes it select another profile, or show the
            // welcome form if this was the last one.
            _selected = null;
            Refresh();
        };
        _detail.Content = panel;
        RefreshSelection();
        // Focus is deferred to Input priority because the new panel is not yet loaded when Select
        // returns; it goes to the password box if there is one, else to Open.
        Dispatcher.BeginInvoke(() => (pw as IInputElement ?? open).Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Aktualisiert nur die Hintergründe in der Liste (statt die ganze Liste neu zu bauen).</summary>
    private void RefreshSelection()
    {
        // Rows are paired with a fresh listing by index, which relies on the store returning
        // profiles in the same order Refresh used; the loop stops at the shorter of the two
        // counts.
        var all = _store.List();
        for (int i = 0; i < _list.Children.Count && i < all.Count; i++)
        {
            if (_list.Children[i] is not Border item) continue;
            bool sel = all[i].Id == _selected?.Id;
            item.SetResourceReference(Border.BackgroundProperty, sel ? "Bg3" : "Bg2");
            item.SetResourceReference(Border.BorderBrushProperty, sel ? "Accent" : "Line");
        }
    }

    private void ShowCreate(bool first = false)
    {
        // Clearing the selection first means no row stays highlighted while the create form is
        // shown.
        _selected = null;
        RefreshSelection();
        var panel = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        panel.Children.Add(new TextBlock { Text = first ? "Willkommen bei BravaRio" : "Neues Profil", FontSize = 22, FontWeight = FontWeights.SemiBold });
        var intro = new TextBlock { Text = "Jedes Profil wird verschlüsselt gespeichert (AES-256) – Lesezeichen, Verlauf, Cookies, Logins.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
        intro.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        panel.Children.Add(intro);
        panel.Children.Add(Label("Name"));
        // On first run the name is prefilled; the deferred SelectAll below lets typing replace it
        // at once.
        var name = new TextBox { Text = first ? "Privat" : "" };
        panel.Children.Add(name);
        // Password protection is checked by default, matching pwPanel being visible from the
        // start; the two Checked handlers below toggle it.
        var byPassword = new RadioButton { Content = Wrap("Mit Passwort – funktioniert auf jedem PC (z. B. USB-Stick)"), IsChecked = true, Margin = new Thickness(0, 12, 0, 4) };
        var byWindows = new RadioButton { Content = Wrap("Mit Windows-Konto – kein Passwort, nur unter diesem Windows-Benutzer"), Margin = new Thickness(0, 0, 0, 4) };
        panel.Children.Add(byPassword);
        panel.Children.Add(byWindows);
        var pwPanel = new StackPanel();
        pwPanel.Children.Add(Label("Passwort (mindestens 8 Zeichen)"));
        var pw1 = new PasswordBox();
        pwPanel.Children.Add(pw1);
        pwPanel.Children.Add(Label("Passwort wiederholen"));
        var pw2 = new PasswordBox();
        pwPanel.Children.Add(pw2);
        panel.Children.Add(pwPanel);
        byPassword.Checked += (_, _) => pwPanel.Visibility = Visibility.Visible;
        byWindows.Checked += (_, _) => pwPanel.Visibility = Visibility.Collapsed;
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed };
        error.SetResourceReference(TextBlock.ForegroundProperty, "Danger");
        panel.Children.Add(error);
        var create = new Button { Content = "Profil anlegen", IsDefault = true, Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 140 };
        create.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        panel.Children.Add(create);
        create.Click += async (_, _) =>
        {
            // The name is trimmed, so a name of only spaces counts as empty and is rejected.
            var n = name.Text.Trim();
            if (n.Length == 0)
            {
                Show(error, "Bitte einen Namen eingeben.");
                return;
            }
            var protection = byWindows.IsChecked == true ? ProfileProtection.WindowsAccount : ProfileProtection.Password;
            string? password = null;
            if (protection == ProfileProtection.Password)
            {
                // Only the first box's length is tested, e.g. 7 characters is rejected and 8
                // passes, then both boxes must match exactly.
                if (pw1.Password.Length < 8)
                {
                    Show(error, "Das Passwort braucht mindestens 8 Zeichen.");
                    return;
                }
                if (pw1.Password != pw2.Password)
                {
                    Show(error, "Die Passwörter stimmen nicht überein.");
                    return;
                }
                password = pw1.Password;
            }
            // The button is re-enabled only on failure; on success DialogResult closes the window.
            create.IsEnabled = false;
            try
            {
                // n, protection and password are plain locals captured on the UI thread, so the
                // background task touches no controls.
                _result = await Task.Run(() => ProfileSession.Create(n, protection, password));
                DialogResult = true;
            }
            catch (Exception e)
            {
                App.Log(e);
                Show(error, "Profil konnte nicht angelegt werden: " + e.Message);
                create.IsEnabled = true;
            }
        };
        // Wrapped in a ScrollViewer, since this form can be taller than the fixed 380-pixel area.
        _detail.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Dispatcher.BeginInvoke(
            () =>
            {
                name.Focus();
                name.SelectAll();
            },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Lets long radio-button captions wrap inside the narrow detail column instead of being cut
    /// off.
    /// </summary>
    private static TextBlock Wrap(string text)
    {
        return new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
    }

    private static TextBlock Label(string text)
    {
        var tb = new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 4), FontSize = 12 };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        return tb;
    }

    /// <summary>
    /// Shows the message by making the block visible; only the Open handler collapses it again,
    /// while the create form just replaces the text.
    /// </summary>
    private static void Show(TextBlock error, string text)
    {
        error.Text = text;
        error.Visibility = Visibility.Visible;
    }
}
