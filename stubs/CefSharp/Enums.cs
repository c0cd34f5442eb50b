// Stand-in for CefSharp (Chromium), which no registry here serves: the enums of CefSharp.Enums the program uses.
namespace CefSharp.Enums;

public enum ContentSettingTypes { Cookies, Javascript }

public enum ContentSettingValues { Default, Allow, Block }

// Only cast to and from int by the program.
public enum CookieSameSite { }

public enum CookiePriority { }
