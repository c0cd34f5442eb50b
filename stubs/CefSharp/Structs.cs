// Stand-in for CefSharp (Chromium), which no registry here serves: the structs of CefSharp.Structs the program uses.
namespace CefSharp.Structs;

public struct Rect { }
