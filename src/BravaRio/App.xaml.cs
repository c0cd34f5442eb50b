/*
 * Starts the browser: it clears update leftovers, switches the culture to German if the system is
 * not German, loads settings and theme, and lets the user pick a profile. It then starts the
 * Chromium engine for that profile, imports cookies and shows the main window. URLs from later
 * launches reach that window through the single-instance listener. On exit, the single-instance
 * hold is released before any pending update restart runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using BravaRio.Browser;
using BravaRio.Dialogs;
using BravaRio.Services;

namespace BravaRio;

public partial class App : Application
{
    public bool ForceProfileChoice { get; init; }

    public IReadOnlyList<string> StartUrls { get; init; } = [];

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Während der Profilauswahl darf das Schließen eines Fensters die App nicht beenden.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        UpdateService.CleanupLeftovers();

        // Ist die Systemkultur nicht deutsch, wird de-DE festgelegt.
        if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName != "de")
        {
            var de = CultureInfo.GetCultureInfo("de-DE");
            CultureInfo.DefaultThreadCurrentCulture = de;
            CultureInfo.CurrentCulture = de;
        }
        // Sprache der WPF-Elemente an die aktuelle Kultur anpassen.
        try
        {
            // Without this override, WPF formats bound values as en-US whatever CurrentCulture is.
            // A second override for the same type throws, and the catch below absorbs that.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        }
        catch (InvalidOperationException)
        {
            // Die Metadaten sind bereits überschrieben.
        }

        // Hooked before the profile window and engine start, so failures in those steps are logged
        // and shown instead of ending the app.
        DispatcherUnhandledException += OnUnhandledException;
        CompanyBranding.Initialize();
        var settings = AppSettings.Load();
        LoadTheme(settings.Theme);

        // Null means no profile was chosen. Shutdown must be explicit because ShutdownMode is
        // OnExplicitShutdown.
        var session = ProfileWindow.Choose(settings, ForceProfileChoice);
        if (session == null) { Shutdown(); return; }
        // Saved before the engine starts, so the chosen profile is remembered even if Chromium
        // fails to start.
        settings.LastProfile = session.Info.Id;
        settings.Save();

        BrowserEngine engine;
        try
        {
            engine = BrowserEngine.Start(session);
        }
        catch (Exception ex)
        {
            Log(ex);
            MessageDialog.Show(null, "BravaRio", $"Chromium konnte nicht gestartet werden:\n\n{ex.Message}",
                    icon: DialogIcon.Error);
            session.Close();
            Shutdown();
            return;
        }

        // Cookies importieren — nach dem Start, bevor ein Fenster angezeigt wird.
        await engine.ImportCookiesAsync();

        var window = new MainWindow(engine, StartUrls, session.Recovered);
        MainWindow = window;
        // Stays explicit, so closing the main window does not end the app by itself.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        window.Show();

        // BeginInvoke queues OpenFromOutside on the UI dispatcher, the thread that owns the
        // window.
        SingleInstance.Listen(urls => Dispatcher.BeginInvoke(() => window.OpenFromOutside(urls)));
    }

    public static bool IsDark { get; private set; }

    // "Dark" lädt das dunkle Theme, jeder andere Wert das Neon-Theme.
    public static void LoadTheme(string theme)
    {
        // The static string.Equals treats null as unequal. For example, "dark" gives Dark, while
        // null or "Light" gives Neon.
        var name = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase) ? "Dark" : "Neon";
        IsDark = name == "Dark";
        // Clearing first stops a theme switch from stacking dictionaries. Browser.xaml is added
        // last, so it wins on duplicate keys, and Palette.Capture reads both.
        Current.Resources.MergedDictionaries.Clear();
        Current.Resources.MergedDictionaries.Add(CompanyBranding.LoadTheme(
            new Uri($"pack://application:,,,/BravaRio;component/Themes/{name}.xaml")));
        Current.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/BravaRio;component/Themes/Browser.xaml")
        });
        Palette.Capture();
    }

    private void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Marking it handled keeps the app running. If the themed dialog itself throws, a plain
        // MessageBox shows the full exception.
        e.Handled = true;
        Log(e.Exception);
        try
        {
            MessageDialog.Show(MainWindow, "Unerwarteter Fehler",
                "Es ist ein unerwarteter Fehler aufgetreten. Bitte den Vorgang wiederholen.\n\n" +
                e.Exception.Message, icon: DialogIcon.Error);
        }
        catch { MessageBox.Show(e.Exception.ToString(), "BravaRio – Fehler"); }
    }

    /// <summary>
    /// Write failures are swallowed, so logging cannot throw inside the error handler.
    /// </summary>
    public static void Log(Exception ex)
    {
        try
        {
            File.AppendAllText(Path.Combine(AppPaths.Root, "fehler.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\n\n");
        }
        catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance.Release();
        UpdateService.RestartIfPending();
        base.OnExit(e);
    }
}
