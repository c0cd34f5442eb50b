using System.Text.RegularExpressions;

namespace BravaRio.Core.Filters;

/// <summary>
/// Liest Filterlisten im Adblock-Format (Netzwerk- und Ausblenderegeln) und im Hosts-Format.
/// Regeln, die die Engine nicht genau so umsetzen kann, werden verworfen statt ausgeweitet.
/// </summary>
public static class FilterParser
{
    /// <summary>Die Regeln einer Liste.</summary>
    public sealed class Result
    {
        public List<NetworkRule> Network { get; } = [];
        public List<CosmeticRule> Cosmetic { get; } = [];
        /// <summary>Texts of the rules that a <c>$badfilter</c> rule cancels, across all lists of an engine.</summary>
        public List<string> BadFilters { get; } = [];
    }

    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// The domain part of a cosmetic rule holds no URL characters, so "||a.com/#x" stays a network
    /// rule. Separators with ?, $ or % (procedural, snippet, scriptlet) are captured so they can be
    /// rejected.
    /// </summary>
    private static readonly Regex CosmeticLine = new(@"^([^/|$^@""!#\s]*)#(@?)([?$%]?)#(\S.*)$", RegexOptions.CultureInvariant);

    /// <summary>Pseudo-classes of procedural filters that no browser understands as CSS.</summary>
    private static readonly string[] Procedural =
    [
        ":has-text(", ":-abp-", ":matches-css", ":matches-attr(", ":matches-path(", ":matches-prop(",
        ":matches-media(", ":min-text-length(", ":upward(", ":xpath(", ":remove(", ":remove-attr(",
        ":remove-class(", ":style(", ":watch-attr(", ":others(", ":if(", ":if-not(", ":nth-ancestor(",
        ":spath(", ":shadow(", ":contains(",
    ];

    public static Result Parse(string text)
    {
        var result = new Result();
        using var reader = new StringReader(text);
        while (reader.ReadLine() is { } raw)
        {
            var line = raw.Trim();
            // '!' starts a comment or a preprocessor line, '[' the list header.
            if (line.Length == 0 || line[0] is '!' or '[')
                continue;
            if (CosmeticLine.Match(line) is { Success: true } m)
            {
                AddCosmetic(result, m);
                continue;
            }
            // A lone '#' starts a comment in hosts files.
            if (line[0] == '#')
                continue;
            if (HostsLine(line) is { } hosts)
            {
                foreach (var host in hosts)
                    result.Network.Add(new NetworkRule(host) { HostOnly = host });
                continue;
            }
            AddNetwork(result, line);
        }
        return result;
    }

    /// <summary>"0.0.0.0 ads.example.com tracker.example.com # comment" → the host names; null for no hosts line.</summary>
    private static List<string>? HostsLine(string line)
    {
        var hash = line.IndexOf('#');
        var parts = (hash >= 0 ? line[..hash] : line)
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2 || !Domains.IsIp(parts[0]))
            return null;
        // Names without a dot (localhost, broadcasthost) and addresses name this machine, not a server.
        return parts[1..]
            .Select(p => Domains.Normalize(p))
            .Where(h => h.Contains('.') && !Domains.IsIp(h) && h != "localhost.localdomain")
            .ToList();
    }

    private static void AddCosmetic(Result result, Match m)
    {
        var selector = m.Groups[4].Value.Trim();
        // Scriptlets (+js), HTML filters (^) and procedural selectors are no plain CSS selector.
        if (m.Groups[3].Length > 0 || selector.Length == 0 || selector[0] is '+' or '^'
            || Procedural.Any(p => selector.Contains(p, StringComparison.Ordinal)))
            return;
        var (include, exclude) = SplitDomains(m.Groups[1].Value, ',');
        result.Cosmetic.Add(new CosmeticRule(selector, m.Groups[2].Length > 0, include, exclude));
    }

    private static void AddNetwork(Result result, string line)
    {
        var rule = new NetworkRule(line);
        var body = line;
        if (body.StartsWith("@@", StringComparison.Ordinal))
        {
            rule.Exception = true;
            body = body[2..];
        }

        // A rule of the form /regex/ has no options unless a '$' follows the closing slash.
        var dollar = body.LastIndexOf('$');
        var isBareRegex = body.Length > 2 && body[0] == '/' && body[^1] == '/';
        string[] options = [];
        if (dollar >= 0 && !isBareRegex)
        {
            options = body[(dollar + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            body = body[..dollar];
        }

        if (options.Any(o => o.Equals("badfilter", StringComparison.OrdinalIgnoreCase)))
        {
            // The cancelled rule's text is this text without the badfilter option.
            var rest = options.Where(o => !o.Equals("badfilter", StringComparison.OrdinalIgnoreCase)).ToArray();
            result.BadFilters.Add((rule.Exception ? "@@" : "") + body + (rest.Length > 0 ? "$" + string.Join(',', rest) : ""));
            return;
        }
        if (!ApplyOptions(rule, options))
            return;

        if (body.Length > 2 && body[0] == '/' && body[^1] == '/')
        {
            var source = body[1..^1];
            try
            {
                rule.Regex = new Regex(source,
                    RegexOptions.CultureInvariant | (rule.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase),
                    RegexTimeout);
            }
            catch (ArgumentException)
            {
                return;
            }
            rule.RegexLiteral = RegexLiteral.Extract(source);
            result.Network.Add(rule);
            return;
        }

        if (body.StartsWith("||", StringComparison.Ordinal))
        {
            rule.AnchorDomain = true;
            body = body[2..];
        }
        else if (body.StartsWith('|'))
        {
            rule.AnchorStart = true;
            body = body[1..];
        }
        if (body.EndsWith('|'))
        {
            rule.AnchorEnd = true;
            body = body[..^1];
        }
        // Matching runs on the lowercased URL unless the rule asks for match-case.
        rule.Pattern = rule.MatchCase ? body : body.ToLowerInvariant();

        // A pattern that matches every URL is kept only where domain= narrows it.
        if (rule.Pattern.Trim('*').Length == 0 && rule.IncludeDomains is null)
            return;
        // "||host^" is nothing but a host and goes into the host index.
        if (rule.AnchorDomain && !rule.AnchorEnd && rule.Pattern.EndsWith('^')
            && rule.Pattern.Length > 1 && rule.Pattern[..^1].All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_'))
            rule.HostOnly = rule.Pattern[..^1];
        result.Network.Add(rule);
    }

    /// <summary>Sets what the options ask for; false for an option the engine cannot honour.</summary>
    private static bool ApplyOptions(NetworkRule rule, string[] options)
    {
        TypeMask include = TypeMask.None, exclude = TypeMask.None;
        bool hide = false;
        foreach (var raw in options)
        {
            var option = raw.ToLowerInvariant();
            var negated = option.StartsWith('~');
            var name = negated ? option[1..] : option;
            if (TypeOf(name) is { } type)
            {
                if (negated) exclude |= type;
                else include |= type;
                continue;
            }
            switch (name)
            {
                case "third-party" or "3p":
                    rule.ThirdParty = !negated;
                    break;
                case "first-party" or "1p":
                    rule.ThirdParty = negated;
                    break;
                case "important" when !negated:
                    rule.Important = true;
                    break;
                case "match-case" when !negated:
                    rule.MatchCase = true;
                    break;
                case "elemhide" or "ehide" when !negated:
                    rule.ElemHide = hide = true;
                    break;
                case "generichide" or "ghide" when !negated:
                    rule.GenericHide = hide = true;
                    break;
                case "specifichide" or "shide" when !negated:
                    rule.SpecificHide = hide = true;
                    break;
                default:
                    if (negated || !name.StartsWith("domain=", StringComparison.Ordinal))
                        return false;
                    (rule.IncludeDomains, rule.ExcludeDomains) = SplitDomains(raw["domain=".Length..], '|');
                    break;
            }
        }
        // Hide options concern the page itself, which is checked as a document request.
        if (hide)
            include |= TypeMask.Document;
        if (include != TypeMask.None || exclude != TypeMask.None)
            rule.Types = (include == TypeMask.None ? TypeMask.AllButDocument : include) & ~exclude;
        return rule.Types != TypeMask.None;
    }

    private static TypeMask? TypeOf(string name) => name switch
    {
        "document" or "doc" => TypeMask.Document,
        "subdocument" or "frame" => TypeMask.Subdocument,
        "stylesheet" or "css" => TypeMask.Stylesheet,
        "script" => TypeMask.Script,
        "image" => TypeMask.Image,
        "font" => TypeMask.Font,
        "media" => TypeMask.Media,
        "xmlhttprequest" or "xhr" => TypeMask.Xhr,
        "websocket" => TypeMask.WebSocket,
        "ping" or "beacon" => TypeMask.Ping,
        "object" => TypeMask.Object,
        "other" => TypeMask.Other,
        "all" => TypeMask.All,
        _ => null,
    };

    /// <summary>"a.com|~b.a.com" → ([a.com], [b.a.com]); an empty side is null.</summary>
    private static (string[]? Include, string[]? Exclude) SplitDomains(string list, char separator)
    {
        List<string> include = [], exclude = [];
        foreach (var part in list.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (part.StartsWith('~')) exclude.Add(Domains.Normalize(part[1..]));
            else include.Add(Domains.Normalize(part));
        }
        return (include.Count > 0 ? [.. include] : null, exclude.Count > 0 ? [.. exclude] : null);
    }
}
