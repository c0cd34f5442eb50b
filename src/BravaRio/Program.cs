using BravaRio.Services;

namespace BravaRio;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The program's own exe is Chromium's subprocess (CefSettings.BrowserSubprocessPath), so a
        // subprocess start must go to Chromium before anything of the app runs.
        var exitCode = CefSharp.BrowserSubprocess.SelfHost.Main(args);
        if (exitCode >= 0) return exitCode;

        var urls = args.Where(a => a != "--profilwahl").ToList();
        if (!SingleInstance.Claim(urls)) return 0;
        // App.xaml holds nothing to load, so WPF generates no InitializeComponent for it.
        return new App { ForceProfileChoice = args.Contains("--profilwahl"), StartUrls = urls }.Run();
    }
}
