using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;

namespace BravaRio.Core.Filters;

/// <summary>
/// Registrable domain (eTLD+1) and party check via Mozilla Public Suffix List.
/// PSL-correct classification rather than naive suffix matching.
/// </summary>
public static class Domains
{
    /// <summary>
    /// The list is parsed once on first use. Lazy's default mode makes this thread-safe.
    /// </summary>
    private static readonly Lazy<SuffixRules> Rules = new(LoadEmbedded);

    /// <summary>Registrable domain: "a.sub.example.co.uk" → "example.co.uk". IPs and hosts without rules unchanged.</summary>
    public static string RegistrableDomain(string host)
    {
        host = Normalize(host);
        if (host.Length == 0 || IsIp(host) || !host.Contains('.'))
            return host;
        var labels = host.Split('.');
        int suffixLen = Rules.Value.SuffixLength(labels);
        // For labels [a, sub, example, co, uk] with suffixLen 2, the last 3 labels give
        // "example.co.uk". A host that is itself a suffix, such as "co.uk", is returned unchanged.
        return suffixLen >= labels.Length ? host : string.Join('.', labels[^(suffixLen + 1)..]);
    }

    /// <summary>Request host vs. page host — compares registrable domains.</summary>
    public static bool IsThirdParty(string requestHost, string pageHost)
    {
        // Without a page host, a request is never treated as third-party.
        if (string.IsNullOrEmpty(pageHost))
            return false;
        // Ordinal comparison works because Normalize lowercases both hosts.
        return !string.Equals(RegistrableDomain(requestHost), RegistrableDomain(pageHost), StringComparison.Ordinal);
    }

    /// <summary>Pattern domain vs. host, subdomain-aware ("example.org" also matches "sub.example.org").</summary>
    public static bool IsSameOrSubdomain(string host, string domain)
        => host.Length == domain.Length
            ? string.Equals(host, domain, StringComparison.Ordinal)
            : host.Length > domain.Length
              && host[host.Length - domain.Length - 1] == '.'
              && host.EndsWith(domain, StringComparison.Ordinal);

    public static string Normalize(string host)
    {
        // Removes the trailing dot of a fully qualified name, so "example.com." equals
        // "example.com".
        host = host.Trim().TrimEnd('.').ToLowerInvariant();
        if (host.StartsWith('[') && host.EndsWith(']'))
            host = host[1..^1]; // IPv6 literal in URL brackets
        return host;
    }

    /// <summary>True if the list names this label as a top-level domain; Unicode labels are checked as Punycode.</summary>
    public static bool IsTopLevelDomain(string label) => Rules.Value.IsTopLevel(label);

    public static bool IsIp(string host) => IPAddress.TryParse(host, out _);

    public static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Host is { Length: > 0 }
        ? Normalize(u.IdnHost) : "";

    private static SuffixRules LoadEmbedded()
    {
        using var gz = typeof(Domains).Assembly.GetManifestResourceStream("public_suffix_list.dat.gz")
            ?? throw new InvalidOperationException("Public Suffix List fehlt");
        using var dec = new GZipStream(gz, CompressionMode.Decompress);
        using var r = new StreamReader(dec);
        return SuffixRules.Parse(r);
    }

    /// <summary>PSL rules list (raw format: comments //, UTF-8; rules stored as Punycode/ASCII)</summary>
    internal sealed class SuffixRules
    {
        private readonly HashSet<string> _exact = new(StringComparer.Ordinal);
        private readonly HashSet<string> _wildcard = new(StringComparer.Ordinal);
        private readonly HashSet<string> _exception = new(StringComparer.Ordinal);

        public static SuffixRules Parse(TextReader reader)
        {
            var idn = new IdnMapping();
            var rules = new SuffixRules();
            while (reader.ReadLine() is { } raw)
            {
                string line = raw.Trim();
                // A rule ends at the first space.
                int ws = line.IndexOf(' ');
                if (ws >= 0)
                    line = line[..ws];                  // ignore anything after the rule
                if (line.Length == 0 || line.StartsWith("//", StringComparison.Ordinal))
                    continue;
                var set = rules._exact;
                if (line.StartsWith('!')) { set = rules._exception; line = line[1..]; }
                else if (line.StartsWith("*.", StringComparison.Ordinal)) { set = rules._wildcard; line = line[2..]; }
                try
                {
                    // Unicode rules become Punycode so they match IdnHost output. Lines that
                    // IdnMapping rejects are dropped.
                    line = idn.GetAscii(line);
                }
                catch (ArgumentException)
                {
                    continue;
                }
                set.Add(line.ToLowerInvariant());
            }
            return rules;
        }

        public bool IsTopLevel(string label)
        {
            try { label = new IdnMapping().GetAscii(label).ToLowerInvariant(); }
            catch (ArgumentException) { return false; }
            // "*.ck" names "ck" as well, though the list has no plain "ck" rule.
            return _exact.Contains(label) || _wildcard.Contains(label);
        }

        /// <summary>Suffix length in labels (at least 1 — the implicit "*" rule)</summary>
        public int SuffixLength(string[] labels)
        {
            // The implicit "*" rule: an unknown TLD counts as a one-label suffix.
            int best = 1;
            for (int i = 0; i < labels.Length; i++)
            {
                var suffix = string.Join('.', labels, i, labels.Length - i);
                int len = labels.Length - i;
                if (_exception.Contains(suffix))
                    return len - 1;
                if (_exact.Contains(suffix) && len > best)
                    best = len;
                // Wildcards are stored without "*.", so a match adds one label. i > 0 ensures
                // there is a label to fill "*". For "a.b.ck" under "*.ck", the result is 2, giving
                // "a.b.ck" as the registrable domain.
                if (i > 0 && _wildcard.Contains(suffix) && len + 1 > best)
                    best = len + 1;
            }
            return best;
        }
    }
}
