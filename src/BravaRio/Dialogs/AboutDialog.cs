using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using BravaRio.Services;

namespace BravaRio.Dialogs;

public sealed class AboutDialog : FormDialog
{
    private AboutDialog()
    {
        Title = "Über BravaRio";
        var panel = new StackPanel { Width = 320 };
        panel.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/BravaRio;component/Assets/logo.png")),
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Left,
        });
        panel.Children.Add(new TextBlock { Text = "BravaRio", FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 2) });
        var version = new TextBlock { Text = "Version " + UpdateService.DisplayVersion };
        version.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        panel.Children.Add(version);
        var text = new TextBlock { Text = "Der private Browser: Schutzschild gegen Tracker und Werbung, verschlüsselte Profile.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        panel.Children.Add(text);
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        panel.Children.Add(ok);
        Content = panel;
    }

    public static void Show(Window owner)
    {
        var dialog = new AboutDialog();
        Place(dialog, owner);
        dialog.ShowDialog();
    }
}
