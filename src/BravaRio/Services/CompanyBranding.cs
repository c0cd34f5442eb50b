using System.IO;
using System.Text.Json;
using System.Windows;

namespace BravaRio.Services;

/// <summary>
/// A company roll-out can put a branding.json beside the exe ({"CompanyName": "…"}); its name then
/// shows on the start page.
/// </summary>
public static class CompanyBranding
{
    public sealed record CompanyTheme(string? CompanyName);

    public static CompanyTheme? Theme { get; private set; }

    public static void Initialize()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "branding.json");
        try
        {
            if (File.Exists(file))
                Theme = JsonSerializer.Deserialize<CompanyTheme>(File.ReadAllText(file));
        }
        catch (Exception e) when (e is IOException or JsonException) { Theme = null; }
    }

    public static ResourceDictionary LoadTheme(Uri source) => new() { Source = source };
}
