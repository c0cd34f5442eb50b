using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BravaRio.Core.Extensions;
using BravaRio.Services;
using Wpf = System.Windows.Controls;

namespace BravaRio.Dialogs;

/// <summary>Die installierten Erweiterungen unter dem Puzzle-Symbol: ein Klick öffnet ihr Popup in einem Tab.</summary>
public sealed class ExtensionsPanel : Wpf.Primitives.Popup
{
    private readonly BrowserEngine _engine;
    private readonly StackPanel _root = new() { Width = 300 };
    private readonly Action<string> _openUrl;
    private readonly Action<string> _openSettings;

    public ExtensionsPanel(BrowserEngine engine, UIElement target, Action<string> openUrl, Action<string> openSettings)
    {
        _engine = engine;
        _openUrl = openUrl;
        _openSettings = openSettings;
        // Opens toward the left, like the shields panel.
        ShieldsPanel.Frame(this, target, -250, new Thickness(14, 12, 14, 12), _root);
    }

    /// <summary>Rebuilds the list from the catalog, so installs and switches made meanwhile show.</summary>
    public void Refresh()
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock { Text = "Erweiterungen", FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });

        var catalog = _engine.Extensions;
        if (!EdgeRuntime.IsAvailable)
            _root.Children.Add(Note("Erweiterungen laufen in der Edge-Engine von Windows (WebView2-Laufzeit) – sie fehlt auf diesem PC."));
        else if (catalog.Items.Count == 0)
            _root.Children.Add(Note("Noch keine Erweiterungen installiert."));
        else
        {
            foreach (var ext in catalog.Items)
            {
                var folder = catalog.FolderOf(ext);
                ExtensionManifest? manifest = null;
                try { manifest = ExtensionManifest.Read(folder, "de"); } catch (CrxFormatException) { }
                // The popup page comes first; an extension without one opens its options.
                var page = manifest?.PopupPath ?? manifest?.OptionsPath;

                var row = new DockPanel();
                var icon = Icon(folder, manifest?.IconPath, 20);
                icon.Margin = new Thickness(0, 0, 10, 0);
                row.Children.Add(icon);
                row.Children.Add(new TextBlock
                {
                    Text = ext.Enabled ? ext.Name : ext.Name + " (aus)",
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                });
                var button = new Button { Content = row, IsEnabled = ext.Enabled && page is not null, ToolTip = ext.Name, Padding = new Thickness(8, 5, 8, 5) };
                button.SetResourceReference(FrameworkElement.StyleProperty, "PanelRow");
                button.Click += (_, _) => { IsOpen = false; _openUrl(EdgeRuntime.PageUrl(ext.Id, page!)); };
                _root.Children.Add(button);
            }
        }

        var manage = new Button { Content = "Erweiterungen verwalten …", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        // Closes the popup before the settings page opens.
        manage.Click += (_, _) => { IsOpen = false; _openSettings("erweiterungen"); };
        _root.Children.Add(manage);
    }

    /// <summary>
    /// The extension's icon at the given size, or the puzzle glyph when it has none that loads.
    /// </summary>
    public static FrameworkElement Icon(string folder, string? iconPath, double size)
    {
        if (iconPath is not null)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the file at once, so removing the extension can delete its folder.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(Path.Combine(folder, iconPath.TrimStart('/')));
                image.EndInit();
                return new Image { Source = image, Width = size, Height = size, VerticalAlignment = VerticalAlignment.Center };
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FormatException) { }
        }
        return new TextBlock
        {
            Text = "\uEA86", FontSize = size * 0.7, Width = size, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }.WithResource(TextBlock.FontFamilyProperty, "IconFont").WithResource(TextBlock.ForegroundProperty, "Accent");
    }

    private static TextBlock Note(string text) => new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
        .WithResource(TextBlock.ForegroundProperty, "TextDim");
}
