/*
 * Shows a dialog where the user picks which browsing data to clear (history, cookies and site
 * data, cached files), with history and cache ticked by default. The caller reads the History,
 * Cookies and Cache properties after the Löschen button accepts.
 */
using System.Windows;
using System.Windows.Controls;
using Wpf = System.Windows.Controls;

namespace BravaRio.Dialogs;

public sealed class ClearDataDialog : FormDialog
{
    private readonly Wpf.CheckBox _history;
    private readonly Wpf.CheckBox _cookies;
    private readonly Wpf.CheckBox _cache;

    public ClearDataDialog()
    {
        Title = "Browserdaten löschen";
        _history = new Wpf.CheckBox { Content = "Verlauf", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        // Cookies start unticked because clearing them signs the user out everywhere, as the label
        // warns.
        _cookies = new Wpf.CheckBox { Content = "Cookies und Website-Daten (meldet dich überall ab)", Margin = new Thickness(0, 6, 0, 0) };
        _cache = new Wpf.CheckBox { Content = "Zwischengespeicherte Bilder und Dateien", IsChecked = true, Margin = new Thickness(0, 6, 0, 0) };
        Content = new StackPanel { Width = 420 }.With(p =>
        {
            p.Children.Add(Lbl("Was soll gelöscht werden?"));
            p.Children.Add(_history);
            p.Children.Add(_cookies);
            p.Children.Add(_cache);
            p.Children.Add(Buttons("Löschen", Accept));
        });
    }

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true turns an indeterminate or unset box
    /// into false.
    /// </summary>
    public bool History => _history.IsChecked == true;
    public bool Cookies => _cookies.IsChecked == true;
    public bool Cache => _cache.IsChecked == true;
}
