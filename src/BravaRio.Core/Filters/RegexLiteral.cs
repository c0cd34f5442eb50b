namespace BravaRio.Core.Filters;

/// <summary>Festes Mindeststück eines Regex-Patterns.</summary>
/// <remarks>
/// So eng wie möglich, nie zu eng: lieber prüft das Regex einmal zu viel als eine
/// treffende Regel zu überspringen. <c>(</c> und <c>[</c> öffnen eine <i>eigene</i>
/// Welt (Gruppe, Klasse) — ein Buchstabe darin steht an einer anderen Stelle des
/// Patterns als im normalen Ablauf. Deshalb schließt jede Öffnung das Mindeststück.
/// </remarks>
internal static class RegexLiteral
{
    /// <summary>Festes Mindeststück, sonst <c>null</c>.</summary>
    public static string? Extract(string pattern)
    {
        // A top-level '|' means no text is required in every match, so there is no literal.
        // Escapes and classes are skipped so that "\|" and "[|]" do not count.
        int depth = 0;
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            if (c == '\\') i++;
            else if (c == '[') i = SkipClass(pattern, i);
            else if (c == '(') depth++;
            else if (c == ')') depth--;
            else if (c == '|' && depth == 0) return null;
        }

        // The second pass keeps the longest run of characters every match must contain.
        // "ad[sv]/banner\.js" yields "/banner.js".
        string best = "", cur = "";
        void Close()
        {
            if (cur.Length > best.Length) best = cur;
            cur = "";
        }
        for (int i = 0; i < pattern.Length; i++)
        {
            char c = pattern[i];
            char? lit = null;
            if (c == '\\' && i + 1 < pattern.Length)
            {
                char next = pattern[i + 1];
                i++;
                // Buchstabe oder Ziffer nach dem \ ist Sonderbedeutung, nicht der Buchstabe: \d, \w, \L …
                if (!char.IsAsciiLetterOrDigit(next)) lit = next;
                else
                {
                    // The digits of \x41, \u0041 and \012, the letter of \cX and the name of \k<name>
                    // belong to the escape, not to the text.
                    i = next switch
                    {
                        'x' => i + 2,
                        'u' => i + 4,
                        'c' => i + 1,
                        'k' when i + 1 < pattern.Length => Math.Max(i, pattern.IndexOf(pattern[i + 1] == '<' ? '>' : '\'', i + 2)),
                        _ => i,
                    };
                    while (char.IsAsciiDigit(next) && i + 1 < pattern.Length && char.IsAsciiDigit(pattern[i + 1]))
                        i++;
                    Close();
                }
            }
            else if (c == '[')
            {
                i = SkipClass(pattern, i);
                Close();
                continue;
            }
            else if (c == '(')
            {
                // Ganze Gruppe samt Inhalt zu — steht sie nicht da, steht ihr Wort nicht da.
                int gd = 1;
                // Afterwards i stands past the closing ')'. The i-- makes up for the for loop's
                // own increment.
                i++;
                while (i < pattern.Length && gd > 0)
                {
                    if (pattern[i] == '\\') i++;
                    else if (pattern[i] == '[') i = SkipClass(pattern, i);
                    else if (pattern[i] == '(') gd++;
                    else if (pattern[i] == ')') gd--;
                    i++;
                }
                i--;
                Close();
                continue;
            }
            else if ("^$.|)".Contains(c))
            {
                Close();
                continue;
            }
            else if (c is '*' or '+' or '?' or '{')
            {
                // Wiederholung: das davor ist keine Pflicht.
                if (cur.Length > 0) cur = cur[..^1];
                Close();
                if (c == '{')
                {
                    // The bounds of "{n,m}" are skipped so their digits are not taken as literals.
                    int close = pattern.IndexOf('}', i);
                    if (close > i) i = close;
                }
                continue;
            }
            else
            {
                lit = c;
            }

            if (lit is not { } ch)
                continue;
            // ? und * dahinter nehmen es weg — "a?b" steht nicht immer da.
            if (i + 1 < pattern.Length && pattern[i + 1] is '*' or '?' or '{')
                Close();
            else
                cur += char.ToLowerInvariant(ch);
        }
        Close();
        // Fewer than three characters filter too little, so no literal is returned.
        return best.Length < 3 ? null : best;
    }

    /// <summary>Position der schließenden <c>]</c> einer Zeichenklasse.</summary>
    private static int SkipClass(string p, int i)
    {
        for (i++; i < p.Length; i++)
            if (p[i] == '\\') i++;
            else if (p[i] == ']') return i;
        // An unclosed class runs to the end, which stops both scans.
        return p.Length;
    }
}
