using System.Windows;
using System.Windows.Media;

namespace BravaRio.Browser;

/// <summary>
/// The active theme's colors as CSS custom properties, for pages
/// rendered inside the browser.
/// </summary>
public static class Palette
{
    /// <summary>
    /// Volatile, so threads other than the WPF thread read the latest published string. It stays
    /// empty until Capture runs.
    /// </summary>
    static volatile string _css = "";

    public static string Css => _css;

    /// <summary>
    /// Call on the WPF thread: walks the tokens the active skin
    /// declares.
    /// </summary>
    public static void Capture()
    {
        var builder = new System.Text.StringBuilder(":root{");
        string[] names =
        {
            "Bg0", "Bg1", "Bg2", "Bg3", "Line", "LineBright", "Text", "TextDim",
            "TextMute", "Accent", "Accent2", "Accent3", "Success", "Warning", "Danger"
        };
        foreach (var name in names)
        {
            var value = Application.Current.TryFindResource(name + "Color");
            // A missing or non-Color resource is skipped. Alpha is dropped, e.g. AccentColor
            // #FF3A7BD5 becomes "--accent:#3A7BD5;".
            if (value is Color color)
                builder.Append("--").Append(name.ToLowerInvariant()).Append(':')
                    .Append($"#{color.R:X2}{color.G:X2}{color.B:X2}").Append(';');
        }
        builder.Append('}');
        // Published in one assignment after the string is built, so readers never see a half-built
        // rule.
        _css = builder.ToString();
    }
}
