/*
 * Decides whether a URL or host belongs to an audio or video service. ShieldsStore uses
 * IsStreamingHost to turn off fingerprint protection by default for these hosts. A host matches if
 * it equals, or is a subdomain of, one of the listed hosts, or if its registrable domain is listed
 * and not restricted to those hosts. Amazon counts only on video paths.
 */
using BravaRio.Core.Filters;

namespace BravaRio.Core.Shields;

/// <summary>
/// Audio-/Video-Dienste, die eine Fingerprintfläche selber brauchen. Bei ihnen wird der
/// Fingerprintschutz auch dann nicht aufgesetzt, wenn er als Voreinstellung an ist – er
/// griffe sonst in Wiedergabe und Rechteanfragen ein.
/// </summary>
public static class StreamingSites
{
    public static bool IsStreaming(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https"))
            return false;
        var host = Domains.Normalize(u.Host);
        if (host.Length == 0)
            return false;
        // On Amazon shops, only URLs whose path starts with one of AmazonVideoPaths count, so
        // "/gp/video/…" matches and product pages do not.
        if (IsAmazon(Domains.RegistrableDomain(host)))
            return AmazonVideoPaths.Any(p => u.AbsolutePath.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        return IsStreamingHost(host);
    }

    public static bool IsStreamingHost(string host)
    {
        host = Domains.Normalize(host);
        if (host.Length == 0)
            return false;
        // Exact hosts are checked first: "tv.apple.com" and its subdomains match, even though
        // apple.com is host-only.
        foreach (var root in Hosts)
            if (Domains.IsSameOrSubdomain(host, root))
                return true;
        var registrable = Domains.RegistrableDomain(host);
        return RegistrableDomains.Contains(registrable) && !HostOnly.Contains(registrable);
    }

    private static readonly HashSet<string> RegistrableDomains = new(StringComparer.Ordinal)
    {
        "netflix.com", "primevideo.com", "disneyplus.com", "disney-plus.net",
        "joyn.de", "joyn.at", "joyn.ch", "wowtv.de", "sky.de", "skyq.de",
        "dazn.com", "paramountplus.com", "crunchyroll.com", "max.com", "hbomax.com",
        "tidal.com", "deezer.com", "magentatv.de", "waipu.tv", "zattoo.com",
        "rtlplus.com", "rtlplus.de", "mubi.com", "apple.com", "spotify.com",
        "plex.tv", "canalplus.com", "hulu.com", "peacocktv.com",
    };

    private static readonly HashSet<string> Hosts = new(StringComparer.Ordinal)
    {
        "tv.apple.com", "music.apple.com", "plus.rtl.de", "open.spotify.com",
        "listen.tidal.com", "play.max.com",
    };

    // Domains, bei denen nur die einzelnen Hosts oben als Streaming gelten.
    private static readonly HashSet<string> HostOnly = new(StringComparer.Ordinal)
    {
        "apple.com", "spotify.com", "rtl.de",
    };

    private static readonly string[] AmazonVideoPaths =
        ["/gp/video", "/Amazon-Video/", "/-/de/gp/video", "/prime-video"];

    /// <summary>
    /// Requires "amazon" to be the first label: "amazon.de" passes, but "amazonaws.com" fails
    /// because it does not start with "amazon.".
    /// </summary>
    private static bool IsAmazon(string domain) =>
        domain.StartsWith("amazon.", StringComparison.Ordinal) && domain.IndexOf('.') == "amazon".Length;
}
