/*
 * Strips known tracking parameters from a URL's query string. It matches exact names
 * case-insensitively and also matches names that start with a listed prefix. The fragment is left
 * as it was.
 */
namespace BravaRio.Core.Shields;

/// <summary>Entfernt bekannte Tracking-Parameter aus Anfragen.</summary>
public static class UrlCleaner
{
    private static readonly HashSet<string> Exact = new(StringComparer.OrdinalIgnoreCase)
    {
        // Werbung / soziale Netze
        "fbclid", "gclid", "gclsrc", "dclid", "gbraid", "wbraid", "msclkid",
        "mc_eid", "mc_cid", "igshid", "igsh", "_hsenc", "_hsmi", "__hssc", "__hstc", "__hsfp",
        "hsctatracking", "yclid", "ysclid", "twclid", "ttclid", "li_fat_id", "oly_anon_id",
        "oly_enc_id", "vero_id", "vero_conv", "rb_clickid", "s_cid", "wickedid", "_openstat",
        "mkt_tok", "epik", "srsltid", "ndclid", "sc_cid", "_kx", "_branch_match_id",
        // E-Mail-Marketing
        "irclickid", "trk_contact", "trk_msg", "trk_module", "trk_sid", "zanpid",
        // Analytics außerhalb der utm_-Familie
        "_ga", "_gl", "pk_campaign", "pk_kwd", "pk_keyword", "pk_source", "pk_medium",
        "pk_content", "pk_cid", "pk_vid",
    };

    // Nur mit Trennstrich im Namen – eine nackte Wortgrenze träfe fremde Parameter,
    // die lediglich so anfangen (`hmb_…` schön, aber `humboldt_…` nicht).
    private static readonly string[] Prefixes =
        ["utm_", "piwik_", "mtm_", "matomo_", "hmb_", "stm_"];

    public static (string Url, int Removed) Clean(string url)
    {
        int q = url.IndexOf('?');
        if (q < 0)
            return (url, 0);
        // The fragment is searched only after the '?', so a '#' inside the query ends it and
        // everything from there on is kept as tail.
        int frag = url.IndexOf('#', q);
        var query = frag >= 0 ? url[(q + 1)..frag] : url[(q + 1)..];
        var tail = frag >= 0 ? url[frag..] : "";
        // Empty pieces from "&&" are dropped, but only when something is removed. Otherwise the
        // original string is returned as it was.
        var pairs = query.Split('&');
        var kept = new List<string>(pairs.Length);
        int removed = 0;
        foreach (var pair in pairs)
        {
            if (pair.Length == 0)
                continue;
            int eq = pair.IndexOf('=');
            // Names are percent-decoded before matching, so "utm%5Fsource" counts as "utm_source".
            // Kept pairs stay in their original encoded form.
            var name = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
            if (IsTracking(name))
                removed++;
            else
                kept.Add(pair);
        }
        if (removed == 0)
            return (url, 0);
        var rebuilt = url[..q] + (kept.Count > 0 ? "?" + string.Join('&', kept) : "") + tail;
        return (rebuilt, removed);
    }

    public static bool IsTracking(string name)
    {
        if (Exact.Contains(name))
            return true;
        foreach (var p in Prefixes)
            if (name.StartsWith(p, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }
}
