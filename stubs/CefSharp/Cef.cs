// Stand-in for CefSharp (Chromium), which no registry here serves: startup, request contexts,
// cookies and scheme handlers, only as far as the program calls them.
using System.Net;
using System.Text;
using CefSharp.Enums;

namespace CefSharp;

public static class Cef
{
    static readonly RequestContext Global = new(new RequestContextSettings());

    /// <summary>
    /// A fixed string here; CefSharp reports the version of the Chromium it ships with.
    /// </summary>
    public static string ChromiumVersion => "0.0.0.0";
    // No Chromium UI thread exists here, so queued work runs on the thread pool.
    public static TaskFactory UIThreadTaskFactory { get; } = new();

    /// <summary>
    /// Does nothing and always returns true, whereas CefSharp starts Chromium with these settings
    /// and can return false.
    /// </summary>
    public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler? browserProcessHandler) => true;
    public static void Shutdown() { }
    public static uint ColorSetARGB(uint a, uint r, uint g, uint b) => (a << 24) | (r << 16) | (g << 8) | b;
    public static IRequestContext GetGlobalRequestContext() => Global;
    public static ICookieManager GetGlobalCookieManager(ICompletionCallback? callback) => CookieManager.Instance;
}

public interface IBrowserProcessHandler { }

public enum LogSeverity { Error }

public class CefSettings
{
    public string BrowserSubprocessPath { get; set; } = "";
    public string RootCachePath { get; set; } = "";
    public string CachePath { get; set; } = "";
    public bool PersistSessionCookies { get; set; }
    public string Locale { get; set; } = "";
    public string AcceptLanguageList { get; set; } = "";
    public string UserAgentProduct { get; set; } = "";
    public LogSeverity LogSeverity { get; set; }
    public string LogFile { get; set; } = "";
    public uint BackgroundColor { get; set; }
    public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    /// <summary>
    /// The scheme is dropped here, while CefSharp registers it with Chromium at startup.
    /// </summary>
    public void RegisterScheme(CefCustomScheme scheme) { }
}

public class CefCustomScheme
{
    public string SchemeName { get; set; } = "";
    public ISchemeHandlerFactory? SchemeHandlerFactory { get; set; }
    public bool IsStandard { get; set; }
    public bool IsSecure { get; set; }
    public bool IsCorsEnabled { get; set; }
    public bool IsCSPBypassing { get; set; }
}

public interface ISchemeHandlerFactory
{
    IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request);
}

public interface IResourceHandler { }

public class ResourceHandler : IResourceHandler
{
    /// <summary>
    /// Both factories ignore their arguments and give an empty handler, whereas CefSharp's handlers
    /// serve the given text or error status.
    /// </summary>
    public static ResourceHandler ForErrorMessage(string error, HttpStatusCode statusCode) => new();
    public static ResourceHandler FromString(string text, Encoding encoding, bool includePreamble, string mimeType) => new();
}

public interface ICompletionCallback : IDisposable
{
    bool IsDisposed { get; }
    void OnComplete();
}

public interface IRequestContext
{
    bool CanSetPreference(string name);
    bool SetPreference(string name, object value, out string error);
    bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory);
    void SetContentSetting(string? requestingUrl, string? topLevelUrl, ContentSettingTypes contentType, ContentSettingValues value);
    void ClearHttpCache(ICompletionCallback callback);
}

public class RequestContextSettings
{
    public string CachePath { get; set; } = "";
    public bool PersistSessionCookies { get; set; }
    public string AcceptLanguageList { get; set; } = "";
}

public class RequestContext : IRequestContext
{
    public RequestContext(RequestContextSettings settings) { }
    public bool CanSetPreference(string name) => true;
    /// <summary>
    /// Reports success and stores nothing, whereas CefSharp applies the preference and can return
    /// false with an error.
    /// </summary>
    public bool SetPreference(string name, object value, out string error) { error = ""; return true; }
    public bool RegisterSchemeHandlerFactory(string schemeName, string domainName, ISchemeHandlerFactory factory) => true;
    public void SetContentSetting(string? requestingUrl, string? topLevelUrl, ContentSettingTypes contentType, ContentSettingValues value) { }
    public void ClearHttpCache(ICompletionCallback callback) => callback.OnComplete();
}

public class Cookie
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string? Domain { get; set; }
    public string Path { get; set; } = "/";
    public bool Secure { get; set; }
    public bool HttpOnly { get; set; }
    public DateTime? Expires { get; set; }
    public CookieSameSite SameSite { get; set; }
    public CookiePriority Priority { get; set; }
}

public interface ICookieManager
{
    Task<bool> FlushStoreAsync();
    Task<List<Cookie>> VisitAllCookiesAsync();
    Task<bool> SetCookieAsync(string url, Cookie cookie);
    Task<int> DeleteCookiesAsync(string? url, string? name);
}

// No cookie store exists: every call completes at once with an empty result.
sealed class CookieManager : ICookieManager
{
    public static readonly CookieManager Instance = new();
    public Task<bool> FlushStoreAsync() => Task.FromResult(true);
    public Task<List<Cookie>> VisitAllCookiesAsync() => Task.FromResult(new List<Cookie>());
    public Task<bool> SetCookieAsync(string url, Cookie cookie) => Task.FromResult(true);
    public Task<int> DeleteCookiesAsync(string? url, string? name) => Task.FromResult(0);
}
