using System.Collections.Concurrent;
using BravaRio.Core.Filters;

namespace BravaRio.Core.Shields;

/// <summary>
/// Die fertig zusammengesetzte Entscheidungslogik für Shields – die Engine ist
/// asynchron nachladbar (Listen), die Navigation läuft trotzdem sofort an.
/// </summary>
public sealed class ShieldsPolicy
{
    private volatile FilterEngine _engine = FilterEngine.Empty;
    public ShieldsStore Store { get; }
    public FilterEngine Engine { get => _engine; set => _engine = value; }

    private readonly ConcurrentDictionary<string, byte> _httpsFailed =
        new(StringComparer.Ordinal);

    public ShieldsPolicy(ShieldsStore store) => Store = store;

    /// <summary>
    /// <paramref name="url"/> ist die Anfrage, <paramref name="pageUrl"/>
    /// die aktuell angezeigte Seite. Bei Navigationsanfragen sind beide gleich.
    /// </summary>
    public Verdict Evaluate(string url, string pageUrl, ResourceType type)
    {
        // Only http(s) and ws(s) requests are judged; every other scheme is allowed before any
        // settings lookup.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("ws", StringComparison.OrdinalIgnoreCase))
            return Verdict.Allow; // blob/data/file: gehören zur selben Seite

        bool doc = type == ResourceType.Document;
        // Subresources use the settings of the displayed page, but a navigation uses its own
        // target host, so a site's switches apply as soon as it is opened.
        string host = Domains.HostOf(doc ? url : pageUrl);
        var shields = Store.For(host);

        if (doc)
        {
            string target = url;
            int removed = 0;
            if (shields.EffectiveCleanUrls)
                (target, removed) = UrlCleaner.Clean(target);

            bool upgraded = false;
            if (shields.EffectiveHttpsUpgrade && ShouldUpgrade(target))
            {
                target = "https" + target[4..]; // http → https
                upgraded = true;
            }

            // Cleaning and upgrading can both apply at once. The rule then says "https", while
            // removed still carries the parameter count.
            if (!ReferenceEquals(target, url) && !string.Equals(target, url, StringComparison.Ordinal))
                return new Verdict(VerdictKind.Redirect, target,
                    upgraded ? "https" : "params", removed, upgraded);
        }

        if (shields.EffectiveBlockScripts && type == ResourceType.Script)
            return new Verdict(VerdictKind.Block, Reason: "script");

        var tracker = shields.EffectiveTrackers;
        // Documents never reach the filter engine; they are only redirected or allowed.
        if (tracker == TrackerMode.Off || doc)
            return Verdict.Allow;

        var engine = _engine; // Referenz zu Beginn halten – kann gleich ersetzt werden
        var req = new FilterRequest(url, pageUrl, type);
        var decision = engine.Check(req);
        if (!decision.Block)
            return Verdict.Allow;

        // Standard blocks only third-party matches, while Aggressive also blocks first-party ones.
        if (tracker == TrackerMode.Standard && !req.ThirdParty)
            return Verdict.Allow;

        // A page-level allow entry overrides any match. It is checked on the same engine snapshot
        // as the match.
        if (engine.IsPageAllowed(pageUrl))
            return Verdict.Allow;

        return new Verdict(VerdictKind.Block, Reason: decision.Rule?.Text);
    }

    public CosmeticResult CosmeticFor(string pageUrl)
    {
        var host = Domains.HostOf(pageUrl);
        var shields = Store.For(host);
        if (shields.EffectiveTrackers == TrackerMode.Off)
            return CosmeticResult.Empty;

        var engine = _engine;
        return engine.IsPageAllowed(pageUrl)
            ? CosmeticResult.Empty
            : engine.CosmeticFor(pageUrl);
    }

    public void ReportHttpsFailure(string host) => _httpsFailed[ShieldsStore.KeyFor(host)] = 1;

    /// <summary>http→https nur für "normale" Hosts – nicht für IP/localhost/LAN
    /// und nicht für Hosts, die HTTPS bereits verweigert haben (endlose Redirects).</summary>
    public bool ShouldUpgrade(string url)
    {
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return false;
        var host = Domains.HostOf(url);
        // IP addresses and bare names without a dot are never upgraded.
        if (host.Length == 0 || Domains.IsIp(host) || !host.Contains('.'))
            return false;
        if (host.EndsWith(".local", StringComparison.Ordinal) ||
            host.EndsWith(".lan", StringComparison.Ordinal) ||
            host.EndsWith(".internal", StringComparison.Ordinal) ||
            host.EndsWith(".home.arpa", StringComparison.Ordinal) ||
            host.EndsWith(".localhost", StringComparison.Ordinal))
            return false;
        // A URL that does not parse falls through to the failure check.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && !u.IsDefaultPort)
            return false; // Nicht-Standardport: nicht aufwerten
        return !_httpsFailed.ContainsKey(ShieldsStore.KeyFor(host));
    }
}
