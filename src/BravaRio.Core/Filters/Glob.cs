namespace BravaRio.Core.Filters;

/// <summary>Muster einer Netzwerk-Regel gegen eine URL.</summary>
internal static class Glob
{
    /// <summary>Muster irgendwo in der URL.</summary>
    public static bool MatchAnywhere(string pattern, string text, bool anchorEnd)
    {
        // An empty pattern matches every URL.
        if (pattern.Length == 0)
            return true;
        // Nur Stellen, an denen das feste Stück am Anfang des Musters steht, kommen in Frage.
        string prefix = LiteralPrefix(pattern);
        if (prefix.Length > 0)
        {
            // Searching again from idx + 1 also finds overlapping occurrences of the prefix.
            int idx = text.IndexOf(prefix, StringComparison.Ordinal);
            while (idx >= 0)
            {
                if (MatchAt(pattern, text, idx, anchorEnd))
                    return true;
                idx = text.IndexOf(prefix, idx + 1, StringComparison.Ordinal);
            }
            return false;
        }
        // Start runs up to text.Length because '^' and '*' can match at the very end.
        for (int start = 0; start <= text.Length; start++)
            if (MatchAt(pattern, text, start, anchorEnd))
                return true;
        return false;
    }

    public static bool MatchAt(string pattern, string text, int start, bool anchorEnd) =>
        Match(pattern, 0, text, start, anchorEnd);

    /// <summary>
    /// Sternchen frisst beliebig viel, auch nichts; <c>^</c> trifft ein Trennzeichen oder
    /// das Ende der URL: <c>host^</c> trifft die nackte Domain.
    /// </summary>
    private static bool Match(string p, int pi, string t, int ti, bool anchorEnd)
    {
        while (pi < p.Length)
        {
            char c = p[pi];
            if (c == '*')
            {
                while (pi < p.Length && p[pi] == '*') pi++;
                // Trailing stars swallow the rest of the text, so anchorEnd makes no difference
                // here.
                if (pi == p.Length) return true;
                // Every possible length for the star is tried, shortest first, by recursing.
                for (int s = ti; s <= t.Length; s++)
                    if (Match(p, pi, t, s, anchorEnd)) return true;
                return false;
            }
            if (c == '^')
            {
                // At the end of the text, '^' consumes nothing and succeeds.
                if (ti == t.Length) { pi++; continue; }
                if (!UrlParts.IsSeparator(t[ti])) return false;
                pi++; ti++;
                continue;
            }
            if (ti >= t.Length || t[ti] != c) return false;
            pi++;
            ti++;
        }
        // With anchorEnd set, the pattern must use up the whole text.
        return !anchorEnd || ti == t.Length;
    }

    /// <summary>Die wörtlichen Zeichen am Anfang eines Musters.</summary>
    private static string LiteralPrefix(string pattern)
    {
        int i = 0;
        while (i < pattern.Length && pattern[i] is not ('*' or '^'))
            i++;
        return pattern[..i];
    }
}
