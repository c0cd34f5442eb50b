using System.Text.RegularExpressions;
using BravaRio.Core.Filters;

namespace BravaRio.Core.Data;

/// <summary>Turns what is typed into the address bar into an address or a search.</summary>
public static class AddressInput
{
    private static readonly string[] Schemes =
        ["http:", "https:", "neo:", "file:", "about:", "view-source:", "chrome-extension:"];

    /// <summary>localhost, a dotted IPv4 or a bracketed IPv6 address; these get http.</summary>
    private static readonly Regex Local = new(
        @"^(localhost|\d{1,3}(\.\d{1,3}){3}|\[[0-9a-f:.]+\])(:\d{1,5})?([/?#].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>A dotted host name; its last label must be a top-level domain of the Public Suffix List.</summary>
    private static readonly Regex Host = new(
        @"^([\p{L}\p{N}]([\p{L}\p{N}-]*[\p{L}\p{N}])?\.)+(?<tld>\p{L}{2,}|xn--[a-z0-9-]+)(:\d{1,5})?([/?#].*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The address for the input; blank input gives "".</summary>
    public static string Resolve(string text, SearchEngine engine)
    {
        text = text.Trim();
        if (text.Length == 0) return "";
        return LooksLikeUrl(text, out var url) ? url : engine.Template.Replace("%s", Uri.EscapeDataString(text));
    }

    /// <summary>True if the input is an address; <paramref name="url"/> is then the full address.</summary>
    public static bool LooksLikeUrl(string text, out string url)
    {
        text = text.Trim();
        url = "";
        // Text with spaces is a search, whatever else it looks like.
        if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return false;
        if (Schemes.Any(s => text.StartsWith(s, StringComparison.OrdinalIgnoreCase))) url = text;
        else if (Local.IsMatch(text)) url = "http://" + text;
        else if (Host.Match(text) is { Success: true } host && Domains.IsTopLevelDomain(host.Groups["tld"].Value)) url = "https://" + text;
        return url.Length > 0;
    }
}
