using System.Runtime.InteropServices;

namespace BravaRio.Services;

public static class Compat
{
    /// <summary>Wine's ntdll exports wine_get_version; Windows' does not.</summary>
    public static bool IsWine { get; } =
        NativeLibrary.TryLoad("ntdll.dll", out var ntdll) && NativeLibrary.TryGetExport(ntdll, "wine_get_version", out _);
}
