/*
 * Holds one parsed network filter rule and decides whether it applies to a request. Matches tests
 * cheap conditions first (request type, third-party flag, page domain) and then exactly one way of
 * matching the URL: host equality for HostOnly, a regular expression guarded by RegexLiteral, a
 * domain-anchored glob, a start-anchored glob or a glob anywhere. The hide flags, Exception and
 * Important are only stored here.
 */
using System.Text.RegularExpressions;

namespace BravaRio.Core.Filters;

/// <summary>Eine geparste Netzwerk-Regel.</summary>
public sealed class NetworkRule
{
    internal string Pattern { get; set; } = "";

    /// <summary>Der Text der Regel.</summary>
    public string Text { get; }

    /// <summary>Ausnahmeregel.</summary>
    public bool Exception { get; internal set; }

    /// <summary>Regel mit Vorrang.</summary>
    public bool Important { get; internal set; }

    internal bool MatchCase { get; set; }
    internal bool AnchorDomain { get; set; }
    internal bool AnchorStart { get; set; }
    internal bool AnchorEnd { get; set; }
    internal TypeMask Types { get; set; } = TypeMask.AllButDocument;
    internal bool? ThirdParty { get; set; }
    internal Regex? Regex { get; set; }

    /// <summary>Festes Mindeststück des Patterns.</summary>
    internal string? RegexLiteral { get; set; }

    internal string[]? IncludeDomains { get; set; }
    internal string[]? ExcludeDomains { get; set; }

    internal bool GenericHide { get; set; }
    internal bool ElemHide { get; set; }
    internal bool SpecificHide { get; set; }

    /// <summary>Netzwerk-Regel, die nichts als ein Host ist.</summary>
    internal string? HostOnly { get; set; }

    internal NetworkRule(string text) => Text = text;

    internal bool Matches(FilterRequest r)
    {
        // Each request type owns one bit, and the default mask sets every type except the document
        // itself.
        if ((Types & (TypeMask)(1 << (int)r.Type)) == 0)
            return false;
        // Null accepts first- and third-party requests alike.
        if (ThirdParty is { } tp && tp != r.ThirdParty)
            return false;
        if (!DomainAllows(r.PageHost))
            return false;

        if (HostOnly is { } host)
            return Domains.IsSameOrSubdomain(r.Host, host);
        // The literal is checked with an ordinal test on the lowercased URL before the regex runs,
        // while the regex itself sees the original URL.
        if (Regex is { } regex)
            return (RegexLiteral is null || r.UrlLower.Contains(RegexLiteral, StringComparison.Ordinal))
                && regex.IsMatch(r.Url);

        // Without MatchCase both rule pattern and URL are compared in lowercase.
        string url = MatchCase ? r.Url : r.UrlLower;
        if (AnchorDomain)
        {
            // The pattern is tried only at the host start or right after a dot, so a rule for
            // "example.com" hits "sub.example.com" but not "badexample.com".
            for (int i = r.HostStart; i < r.HostEnd; i++)
                if ((i == r.HostStart || url[i - 1] == '.') && Glob.MatchAt(Pattern, url, i, AnchorEnd))
                    return true;
            return false;
        }
        return AnchorStart
            ? Glob.MatchAt(Pattern, url, 0, AnchorEnd)
            : Glob.MatchAnywhere(Pattern, url, AnchorEnd);
    }

    internal bool DomainAllows(string pageHost)
    {
        // Exclusions are tested first and win over inclusions; a null include list allows every
        // page not excluded.
        if (ExcludeDomains is not null)
            foreach (string d in ExcludeDomains)
                if (Domains.IsSameOrSubdomain(pageHost, d))
                    return false;
        if (IncludeDomains is null)
            return true;
        foreach (string d in IncludeDomains)
            if (Domains.IsSameOrSubdomain(pageHost, d))
                return true;
        return false;
    }

    public override string ToString() => Text;
}
