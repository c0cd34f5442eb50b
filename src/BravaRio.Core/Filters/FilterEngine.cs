using System.Text.RegularExpressions;

namespace BravaRio.Core.Filters;

/// <summary>
/// Filter-Engine im Stil von uBlock: Regeln werden nicht der Reihe nach geprüft,
/// sondern über einen Index (Host, Wort-Tokens, Seiten-Domain) so vorsortiert, dass pro Anfrage nur
/// wenige Regeln übrig bleiben.
/// </summary>
public sealed class FilterEngine
{
    private readonly RuleSet _block = new();
    private readonly RuleSet _allow = new();
    private readonly List<CosmeticRule>					 _genericCosmetic = [];
    private readonly Dictionary<string, List<CosmeticRule>>						 _specificCosmetic = new(StringComparer.Ordinal);
    /// <summary>
    /// Only exceptions that name domains are stored here. Exceptions without domains go to
    /// _genericExceptions as bare selectors.
    /// </summary>
    private readonly Dictionary<string, List<CosmeticRule>>   _cosmeticExceptions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _genericExceptions = new(StringComparer.Ordinal);

    /// <summary>
    /// Has no rules, so Check on it always returns Allow.
    /// </summary>
    public static readonly FilterEngine Empty = new();

    /// <summary>
    /// Counts only rules kept after $badfilter removal, exceptions included.
    /// </summary>
    public int NetworkRuleCount { get; private set; }
    public int UnindexedCount => _block.UnindexedCount + _allow.UnindexedCount;
    internal IEnumerable<NetworkRule> Unindexed => _block.UnindexedRules.Concat(_allow.UnindexedRules);
    public int CosmeticRuleCount { get; private set; }

    /// <summary>Baut eine neue Engine aus mehreren Listen-Auszügen.</summary>
    public static FilterEngine Build(IEnumerable<FilterParser.Result> lists)
    {
        var engine = new FilterEngine();
        // Materialised because the lists are read twice: once for $badfilter texts, once for the
        // rules.
        var all = lists.ToList();
        // $badfilter wirkt über alle Regeln der Engine hinweg.
        var bad = new HashSet<string>(all.SelectMany(l => l.BadFilters), StringComparer.Ordinal);
        foreach (var list in all)
        {
            foreach (var rule in list.Network)
            {
                // Ordinal match on the rule text. Cosmetic rules are never cancelled here.
                if (bad.Contains(rule.Text)) continue;
                (rule.Exception ? engine._allow : engine._block).Add(rule);
                engine.NetworkRuleCount++;
            }

            foreach (var cosmetic in list.Cosmetic)
                engine.AddCosmetic(cosmetic);
        }

		// FindMatch sees a rule only after Freeze has indexed it.
		engine._block.Freeze();
        engine._allow.Freeze();
        return engine;
    }

    /// <summary>Bequemlichkeit für Tests und eingebettete Listen.</summary>
    public static FilterEngine FromText(params string[] lists) =>
        Build(lists.Select(FilterParser.Parse));

    // ------------------------------------------------------------------ Netzwerk

    /// <summary>
    /// Prüft eine Anfrage: Blockieren (und warum), Zulassen oder keine Regel getroffen.
    /// Eine Ausnahmeregel gibt eine blockierte Anfrage frei, solange keine <c>$important</c>-Regel greift.
    /// </summary>
    public FilterDecision Check(FilterRequest request)
    {
        // Exceptions are looked up only when some blocking rule matched.
        var blocked = _block.FindMatch(request, importantOnly: false);
        if (blocked is null) return FilterDecision.Allow;
        if (blocked.Important) return new FilterDecision(true, blocked); // $important überspielt jede Ausnahmeregel

        var exception = _allow.FindMatch(request, importantOnly: false);
        if (exception is null) return new FilterDecision(true, blocked);            // nicht betroffen

        // Die Ausnahme gilt nur, wenn keine $important-Blockierregel passt.
        var stillBlocked = _block.FindMatch(request, importantOnly: true);
        // FindMatch stops at the first hit in index order, so the non-important rule found first
        // can mask an important one. The pass above looks for that.
        return stillBlocked is null
            ? new FilterDecision(false, exception)                                  // Freigegeben
            : new FilterDecision(true, stillBlocked);                               // bleibt geblockt, blockierende Regel verbleibt
    }

    /// <summary>True, wenn eine Ausnahmeregel ohne Hide-Optionen das Dokument unter dieser Adresse freigibt.</summary>
    public bool IsPageAllowed(string pageUrl)
    {
        // Exceptions with $elemhide, $generichide or $specifichide only switch off hiding, so they
        // don't count as allowing the page.
        var request = new FilterRequest(pageUrl, pageUrl, ResourceType.Document);
        return _allow.FindMatch(request, importantOnly: false,
            extra: r => !r.GenericHide && !r.ElemHide && !r.SpecificHide) is not null;
    }

    // -------------------------------------------------- Cosmetic

    /// <summary>
    /// Liefert die Selektoren der Elemente, die auf dieser Adresse ausgeblendet werden.
    /// Ausnahmeregeln (<c>$elemhide</c>, <c>$specifichide</c>, <c>$generichide</c>) werden bereits eingearbeitet.
    /// </summary>
    public CosmeticResult CosmeticFor(string pageUrl)
    {
        var host = Domains.HostOf(pageUrl);
        if (host.Length == 0) return CosmeticResult.Empty;
        var page = new FilterRequest(pageUrl, pageUrl, ResourceType.Document);

        // $elemhide switches off all hiding, and GenericApplied is false as well.
        if (_allow.FindMatch(page, false, extra: r => r.ElemHide) is not null)
            return CosmeticResult.Empty;                               // vollstaendige Ausnahme

        var genericOff = _allow.FindMatch(page, false, extra: r => r.GenericHide) is not null;
        var specificOff = _allow.FindMatch(page, false, extra: r => r.SpecificHide) is not null;

        // Pro-Selector-Ausnahmen: Domain-Ausschluss → Selektor steht auf der Black‑List.
        var blacklist = new HashSet<string>(_genericExceptions, StringComparer.Ordinal);
        // Exceptions for the host and every parent apply, unless the host falls under one of their
        // excluded domains.
        foreach (var h in HostAndParents(host))
            if (_cosmeticExceptions.TryGetValue(h, out var ex))
                foreach (var r in ex)
                    if (r.ExcludeDomains is null ||
                        !r.ExcludeDomains.Any(x => Domains.IsSameOrSubdomain(host, x)))
                        blacklist.Add(r.Selector);

        var result = new List<string>();
        // seen spans both passes. A selector listed for several matching domains, or both
        // specifically and generically, is emitted once, at its first position.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        if (!specificOff)
            foreach (var h in HostAndParents(host))          // spezifische Regeln zuerst
                if (_specificCosmetic.TryGetValue(h, out var spec))
                    foreach (var r in spec)
                    {
                        if (r.ExcludeDomains is not null &&
                            r.ExcludeDomains.Any(x => Domains.IsSameOrSubdomain(host, x)))
                            continue;
                        if (blacklist.Contains(r.Selector) || !seen.Add(r.Selector)) continue;
                        result.Add(r.Selector);
                    }

        // $generichide drops only domain-free rules. Domain-specific selectors still apply.
        if (!genericOff)
            foreach (var r in _genericCosmetic)
            {
                if (r.ExcludeDomains is not null &&
                    r.ExcludeDomains.Any(x => Domains.IsSameOrSubdomain(host, x)))
                    continue;
                if (blacklist.Contains(r.Selector) || !seen.Add(r.Selector)) continue;
                result.Add(r.Selector);
            }

        // Reports whether domain-free rules were considered, not whether any matched.
        return new CosmeticResult(result, GenericApplied: !genericOff);
    }

    private void AddCosmetic(CosmeticRule c)
    {
        // Exceptions are counted too.
        CosmeticRuleCount++;
        // A rule whose IncludeDomains is empty but not null lands in no bucket and never applies.
        if (c.Exception)
        {
            // This selector is suppressed on every page, for specific and generic rules alike.
            if (c.IncludeDomains is null) _genericExceptions.Add(c.Selector);
            else foreach (var d in c.IncludeDomains) Bucket(_cosmeticExceptions, d).Add(c);
        }
        else if (c.IncludeDomains is null) _genericCosmetic.Add(c);
        else foreach (var d in c.IncludeDomains) Bucket(_specificCosmetic, d).Add(c);
    }

    private static List<CosmeticRule> Bucket(Dictionary<string, List<CosmeticRule>> map, string key)
    {
        if (!map.TryGetValue(key, out var list)) map[key] = list = [];
        return list;
    }

    /// <summary>
    /// Hostname, dann jede übergeordnete Domain:
    /// <c>www.example.com → www.example.com, example.com, com</c>.
    /// </summary>
    internal static IEnumerable<string> HostAndParents(string host)
    {
        // Goes down to the last label, so a bucket keyed "com" applies to every .com host.
        // "localhost" yields only itself.
        for (var h = host; ; )
        {
            yield return h;
            var dot = h.IndexOf('.');
            if (dot < 0) yield break;
            h = h[(dot + 1)..];
        }
    }

	/// <summary>
	/// Eine Regelsammlung einer Art (Blockier- oder Ausnahmeregeln), indiziert nach Host, Wort-Token
	/// und Seiten-Domain; Regeln ohne Index werden bei jeder Anfrage geprüft.
	/// </summary>
	private sealed class RuleSet
	{
		private readonly Dictionary<string, List<NetworkRule>> _byHost = new(StringComparer.Ordinal);
		private readonly Dictionary<string, List<NetworkRule>> _byToken = new(StringComparer.Ordinal);
		private readonly Dictionary<string, List<NetworkRule>> _byPageDomain = new(StringComparer.Ordinal);
		private readonly List<NetworkRule> _unindexed = new();
		/// <summary>
		/// Add only stages rules here. Freeze distributes them into the indexes and empties this
		/// list.
		/// </summary>
		private readonly List<NetworkRule> _pending = new();

		public int UnindexedCount => _unindexed.Count;
		public IEnumerable<NetworkRule> UnindexedRules => _unindexed;

		public void Add(NetworkRule rule) => _pending.Add(rule);

		public void Freeze()
		{
			// Index auf das seltenste Wort setzen — weniger Kandidaten pro Token.
			var counts = new Dictionary<string, int>(StringComparer.Ordinal);
			// Entries stay null for host-only rules. The second loop handles those before reading
			// tokens.
			var tokens = new List<string>[_pending.Count];
			for (var i = 0; i < _pending.Count; i++)
			{
				var rule = _pending[i];
				if (rule.HostOnly is not null) continue;
				// Regex rules are tokenised from their literal part only.
				tokens[i] = rule.Regex is null ? PatternTokens(rule) : LiteralTokens(rule.RegexLiteral);
				foreach (var t in tokens[i])
					counts[t] = counts.GetValueOrDefault(t) + 1;
			}

			for (var i = 0; i < _pending.Count; i++)
			{
				var rule = _pending[i];
				if (rule.HostOnly is not null)
				{
					Add(_byHost, rule.HostOnly, rule);
					continue;
				}

				// The rarest token wins, the longer one on a tie. With counts ads=500 and
				// banner=3, the rule goes under "banner".
				var best = tokens[i].OrderBy(t => counts[t]).ThenByDescending(t => t.Length).FirstOrDefault();
				if (best is not null)
				{
					Add(_byToken, best, rule);
					continue;
				}

				// Rules without a token fall back to their page domains. Rules with neither are
				// tested on every request.
				if (rule.IncludeDomains?.Length > 0)
					foreach (var d in rule.IncludeDomains)
						Add(_byPageDomain, d, rule);
				else
					_unindexed.Add(rule);
			}
			// A later Freeze indexes only rules staged since the previous one.
			_pending.Clear();
		}

		private static void Add(Dictionary<string, List<NetworkRule>> map, string key, NetworkRule r)
		{
			if (!map.TryGetValue(key, out var list)) map[key] = list = [];
			list.Add(r);
		}

		/// <summary>
		/// Order is host, token, page domain, unindexed. The first rule that matches wins, so this
		/// order also decides which rule is reported.
		/// </summary>
		public NetworkRule? FindMatch(FilterRequest req, bool importantOnly,
			Func<NetworkRule, bool>? extra = null)
		{
			// 1. Host-Regeln: für Hostname und jeden weniger spezifischen Hostnamen.
			foreach (var host in FilterEngine.HostAndParents(req.Host))
				if (_byHost.TryGetValue(host, out var bucket) &&
					First(bucket, req, importantOnly, extra) is { } hit)
					return hit;

			// 2. Token-Regeln: zunächst jedes Wort der Anfrage-Adresse.
			var url = req.UrlLower;
			// URL words are split the same way as rule tokens. A token rule is found only if its
			// token appears here as a whole word.
			for (var i = 0; i < url.Length;)
			{
				while (i < url.Length && !UrlParts.IsTokenChar(url[i])) i++;
				var start = i;
				while (i < url.Length && UrlParts.IsTokenChar(url[i])) i++;
				if (i - start < 2) continue;
				if (_byToken.TryGetValue(url[start..i], out var bucket) &&
					First(bucket, req, importantOnly, extra) is { } hit)
					return hit;
			}

			// 3. Regeln, die nur über die Domain der Seite indiziert sind.
			if (_byPageDomain.Count > 0)
				foreach (var host in FilterEngine.HostAndParents(req.PageHost))
					if (_byPageDomain.TryGetValue(host, out var bucket) &&
						First(bucket, req, importantOnly, extra) is { } hit)
						return hit;

			// Unindexed rules are tested on every call, so their number drives the cost of every
			// lookup.
			return First(_unindexed, req, importantOnly, extra);

			static NetworkRule? First(List<NetworkRule> list, FilterRequest req, bool importantOnly,
				Func<NetworkRule, bool>? extra)
			{
				foreach (var rule in list)
				{
					// Flag and predicate checks run before the costlier pattern match.
					if (importantOnly && !rule.Important) continue;
					if (extra is not null && !extra(rule)) continue;
					// A timeout skips only this rule. The scan goes on with the next one.
					try
					{
						if (rule.Matches(req)) return rule;
					}
					catch (RegexMatchTimeoutException)
					{
						// Regex-Zeitüberschreitung → Regel greift nicht.
					}
				}
				return null;
			}
		}

		/// <summary>Wort-Bausteine aus dem Literal einer Regex-Regel, die auf beiden Seiten begrenzt sind.</summary>
		private static List<string> LiteralTokens(string? literal)
		{
			var tokens = new List<string>();
			if (literal is null) return tokens;
			for (var i = 0; i < literal.Length;)
			{
				while (i < literal.Length && !UrlParts.IsTokenChar(literal[i])) i++;
				var start = i;
				while (i < literal.Length && UrlParts.IsTokenChar(literal[i])) i++;
				// A word needs a literal character on both sides, since a word at the edge may run
				// on into the regex. "/ads/" gives "ads". "ad-banner" gives nothing.
				if (i - start >= 2 && start > 0 && i < literal.Length)
					tokens.Add(literal[start..i]);
			}
			return tokens;
		}

		/// <summary>
		/// Wort-Bausteine eines Musters, die auf beiden Seiten begrenzt sind (kein angrenzendes <c>*</c>,
		/// am Rand nur mit Anker); Regeln mit <c>$match-case</c> liefern keine.
		/// </summary>
		private static List<string> PatternTokens(NetworkRule r)
		{
			var p = r.Pattern;
			var tokens = new List<string>();
			for (var i = 0; i < p.Length;)
			{
				while (i < p.Length && !UrlParts.IsTokenChar(p[i])) i++;
				var start = i;
				while (i < p.Length && UrlParts.IsTokenChar(p[i])) i++;
				if (i - start < 2) continue;
				// A word qualifies only if the URL word it matches can't be longer. An adjacent
				// '*' or an unanchored edge could extend it: "ads*" also matches "adserver", whose
				// URL word is "adserver".
				var startBordered = start == 0 ? r.AnchorDomain || r.AnchorStart : p[start - 1] != '*';
				var endBordered = i == p.Length ? r.AnchorEnd : p[i] != '*';
				// Lookups use the lowercased URL. $match-case rules therefore get no token and are
				// indexed by page domain or not at all.
				if (startBordered && endBordered && !r.MatchCase)
					tokens.Add(p[start..i]);
			}
			return tokens;
		}
	}
}
