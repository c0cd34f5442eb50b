using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BravaRio.Core.Extensions;

/// <summary>What the UI shows from an unpacked extension's manifest.json.</summary>
public sealed class ExtensionManifest
{
    private static readonly JsonDocumentOptions Options =
        new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly Regex Message = new(@"__MSG_([A-Za-z0-9_@]+?)__", RegexOptions.CultureInvariant);

    public string Name { get; private init; } = "";
    public string Version { get; private init; } = "";
    public string Description { get; private init; } = "";
    public int ManifestVersion { get; private init; }
    /// <summary>Path inside the extension, without a leading '/'.</summary>
    public string? OptionsPath { get; private init; }
    /// <summary>The toolbar button's popup page (MV3 "action", MV2 "browser_action"/"page_action").</summary>
    public string? PopupPath { get; private init; }
    /// <summary>Path inside the extension of its largest declared icon.</summary>
    public string? IconPath { get; private init; }

    /// <summary>
    /// Reads manifest.json in the folder; <c>__MSG_name__</c> comes from <c>_locales/&lt;locale&gt;</c>,
    /// else from the default locale of the extension.
    /// </summary>
    public static ExtensionManifest Read(string folder, string locale)
    {
        var path = Path.Combine(folder, "manifest.json");
        if (!File.Exists(path))
            throw new CrxFormatException("Die Erweiterung enthält kein manifest.json");
        var m = Parse(path, false) ?? throw new CrxFormatException("Das manifest.json der Erweiterung ist beschädigt");
        var own = Messages(folder, locale);
        var fallback = Str(m["default_locale"]) is { } d ? Messages(folder, d) : null;

        // Chrome puts an empty text where a message is missing.
        string Text(JsonNode? node) => Message.Replace(Str(node) ?? "",
            x => Lookup(own, x.Groups[1].Value) ?? Lookup(fallback, x.Groups[1].Value) ?? "");

        return new ExtensionManifest
        {
            Name = Text(m["name"]),
            Version = Str(m["version"]) ?? "",
            Description = Text(m["description"]),
            ManifestVersion = m["manifest_version"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0,
            PopupPath = new[] { "action", "browser_action", "page_action" }
                .Select(k => Str((m[k] as JsonObject)?["default_popup"])).FirstOrDefault(x => x is { Length: > 0 })?.TrimStart('/'),
            OptionsPath = (Str(m["options_page"]) ?? Str((m["options_ui"] as JsonObject)?["page"]))?.TrimStart('/'),
            IconPath = (Icon(m["icons"]) ?? Icon((m["action"] as JsonObject)?["default_icon"])
                        ?? Icon((m["browser_action"] as JsonObject)?["default_icon"]))?.TrimStart('/'),
        };
    }

    /// <summary>Message names are case-insensitive, as in Chrome.</summary>
    private static JsonObject? Messages(string folder, string locale)
    {
        var path = Path.Combine(folder, "_locales", locale, "messages.json");
        return File.Exists(path) ? Parse(path, true) : null;
    }

    private static string? Lookup(JsonObject? messages, string name) => Str((messages?[name] as JsonObject)?["message"]);

    /// <summary>A string, or of a size map ("16": …, "128": …) the largest size.</summary>
    private static string? Icon(JsonNode? node) => node is JsonObject sizes
        ? sizes.Where(p => int.TryParse(p.Key, out _)).OrderByDescending(p => int.Parse(p.Key))
            .Select(p => Str(p.Value)).FirstOrDefault(s => s is not null)
        : Str(node);

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static JsonObject? Parse(string path, bool ignoreCase)
    {
        try
        {
            return JsonNode.Parse(Crx.StripBom(File.ReadAllText(path)),
                new JsonNodeOptions { PropertyNameCaseInsensitive = ignoreCase }, Options) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
