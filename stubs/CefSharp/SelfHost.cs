// Stand-in for CefSharp (Chromium), which no registry here serves: the subprocess entry the program's start calls.
namespace CefSharp.BrowserSubprocess;

public static class SelfHost
{
    /// -1: not a Chromium subprocess, the caller starts the program. The stand-in has no
    /// subprocess to run, so a marked start ends at once with 0.
    public static int Main(string[] args) =>
        args.Any(a => a.StartsWith("--type=", StringComparison.Ordinal)) ? 0 : -1;
}
