using System.Text;
using System.Text.Json;

namespace BravaRio.Core.Filters;

/// <summary>
/// Erzeugt ein Skript, das Cosmetic-Selektoren über ein adoptiertes Stylesheet ausblendet
/// (<c>display:none!important</c>). Ein zweiter Aufruf auf derselben Seite bleibt wirkungslos.
/// </summary>
public static class CosmeticScript
{
    /// <summary>
    /// <paramref name="selectors"/> → kompaktes JS; leer, wenn es keine Selektoren gibt.
    /// </summary>
    public static string Build(IReadOnlyList<string> selectors)
    {
        // An empty list yields an empty string, not a script that does nothing.
        if (selectors.Count == 0) return "";
        // Capacity estimate: each selector plus 4 for quotes, comma and slack, plus 600 for the
        // fixed code. For ["#ad", ".banner"] that is 7 + 11 + 600 = 618.
        var sb = new StringBuilder(selectors.Sum(s => s.Length + 4) + 600);
        // The flag is set before any rule is inserted, so a run that fails later is still not
        // repeated.
        sb.Append("(()=>{try{if(window.__neoCosmetic)return;window.__neoCosmetic=1;const s=");
        AppendJsonArray(sb, selectors);
        sb.Append(Tail);
        return sb.ToString();
    }

    private static void AppendJsonArray(StringBuilder sb, IReadOnlyList<string> items)
    {
        sb.Append('[');
        for (var i = 0; i < items.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // JSON escaping keeps quotes and backslashes inside a selector from ending the JS
            // string early.
            sb.Append(JsonSerializer.Serialize(items[i]));
        }
        sb.Append(']');
    }

    /// <summary>
    /// One invalid selector rejects a whole batch of 40, so that batch is retried selector by
    /// selector. Only the bad selector is lost.
    /// </summary>
    private const string Tail = """
        ;
        const sh=new CSSStyleSheet();const add=r=>{try{sh.insertRule(r+'{display:none!important}',sh.cssRules.length);return true}catch(e){return false}};
        for(let i=0;i<s.length;i+=40){const g=s.slice(i,i+40);if(!add(g.join(',')))g.forEach(add);}
        const apply=()=>{try{document.adoptedStyleSheets=[...document.adoptedStyleSheets,sh]}catch(e){}};
        if(document.documentElement)apply();else document.addEventListener('readystatechange',apply,{once:true});
        }catch(e){}})();
        """;
}
