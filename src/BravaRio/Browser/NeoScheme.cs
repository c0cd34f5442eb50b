using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web;
using CefSharp;
using BravaRio.Core.Data;
using BravaRio.Core.Filters;
using BravaRio.Services;

namespace BravaRio.Browser;

/// <summary>
/// Liefert die internen neo://-Seiten: Startseite mit Tiles + Suche, Fehlerseite.
/// </summary>
public sealed class NeoScheme : ISchemeHandlerFactory
{
    /// <summary>
    /// Scheme name under which this factory handles requests. It matches the prefix of StartUrl and
    /// of the error URLs.
    /// </summary>
    public const string Name = "neo";

    /// <summary>
    /// Supplies the data, filter policy, block counter and session for the start page. The static
    /// error page does not use it.
    /// </summary>
    private BrowserEngine browserEngine;

    public NeoScheme(BrowserEngine engine) => browserEngine = engine;

    public const string StartUrl = "neo://start/";

    public IResourceHandler Create(IBrowser browser, IFrame frame, string schemeName, IRequest request)
    {
        // An unparseable URL gets a plain 400 message instead of a styled page.
        if (!Uri.TryCreate(request.Url, UriKind.Absolute, out var u))
            return ResourceHandler.ForErrorMessage("Ungültige Adresse", HttpStatusCode.BadRequest);

        var html = u.Host switch
        {
            "start" => StartPage(),
            "fehler" => ErrorPage(HttpUtility.ParseQueryString(u.Query)),
            _ => ErrorPage(new NameValueCollection { ["url"] = request.Url, ["text"] = "Diese interne Seite gibt es nicht." }),
        };

        return ResourceHandler.FromString(html, Encoding.UTF8, false, "text/html");
    }

    // ----- Seiten --------------------------------------------------------------------

    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");

    /// <summary>
    /// German culture, so counts print with a dot as the thousands separator: 12345 becomes 12.345.
    /// </summary>
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Layout and background shared by both pages. It relies on custom properties such as --bg0,
    /// --accent and --line that it does not define itself, so it is always appended after
    /// Palette.Css.
    /// </summary>
    private const string BaseCss = """
        *{box-sizing:border-box}
        html,body{margin:0;height:100%;background:var(--bg0);color:var(--text);font-family:"Segoe UI Variable Text","Segoe UI",system-ui,sans-serif}
        body{background:
         radial-gradient(1200px 600px at 50% -10%,color-mix(in srgb,var(--accent) 16%,transparent),transparent 70%),
         radial-gradient(900px 500px at 100% 110%,color-mix(in srgb,var(--accent3) 12%,transparent),transparent 70%),
         linear-gradient(var(--bg0),var(--bg0));}
        body:before{content:"";position:fixed;inset:0;pointer-events:none;
         background-image:linear-gradient(color-mix(in srgb,var(--line) 55%,transparent) 1px,transparent 1px),linear-gradient(90deg,color-mix(in srgb,var(--line) 55%,transparent) 1px,transparent 1px);
         background-size:44px 44px;mask-image:radial-gradient(ellipse at 50% 30%,#000 30%,transparent 75%)}
        a{color:inherit;text-decoration:none}
        .wrap{position:relative;max-width:980px;margin:0 auto;padding:12vh 24px 40px}
        """;

    private string StartPage()
    {
        BrowserData d = browserEngine.Data;
        SearchEngine engine = SearchEngines.ById(d.Prefs.SearchEngine);

        var tiles = new List<(string title, string url)>();
        // Up to eight bookmarks that have a URL come first, in stored order. Bookmarks may share a
        // host.
        foreach (Bookmark b in d.Bookmarks.Where(b => b.Url != null).Take(8)) tiles.Add((b.Title, b.Url!));
        // History is reduced to its most visited entry per host and ranked by visits. At most 16
        // candidates are considered.
        foreach (HistoryEntry h in d.History()
                                    .GroupBy(h => Domains.HostOf(h.Url))
                                    .Select(g => g.OrderByDescending(x => x.Visits).First())
                                    .OrderByDescending(h => h.Visits)
                                    .Take(16))
        {
            // Tiles stop at eight in total, so eight qualifying bookmarks leave no room for
            // history. For example, five bookmarks leave room for three history hosts.
            if (tiles.Count >= 8) break;
            // A history host already present among the tiles is skipped. An empty title falls back
            // to the host name.
            if (!tiles.Any(t => Domains.HostOf(t.url) == Domains.HostOf(h.Url)))
                tiles.Add((h.Title.Length > 0 ? h.Title : Domains.HostOf(h.Url), h.Url));
        }

        var html = new StringBuilder();
        html.Append(
            $"<!doctype html><html lang=de><head><meta charset=utf-8><title>Neuer Tab</title><style>" +
            Palette.Css + BaseCss + """
            .logo{display:flex;align-items:center;justify-content:center;gap:14px;margin-bottom:34px;user-select:none}
            .logo .mark{width:54px;height:54px;border-radius:14px;display:grid;place-items:center;
             background:linear-gradient(135deg,color-mix(in srgb,var(--accent) 30%,transparent),color-mix(in srgb,var(--accent3) 26%,transparent));
             border:1px solid color-mix(in srgb,var(--accent) 60%,transparent);box-shadow:0 0 24px color-mix(in srgb,var(--accent) 35%,transparent)}
            .logo .mark svg{width:30px;height:30px}
            .logo h1{margin:0;font-size:42px;letter-spacing:6px;font-weight:300}
            .logo h1 b{font-weight:600;color:var(--accent);text-shadow:0 0 18px color-mix(in srgb,var(--accent) 60%,transparent)}
            form{display:flex;align-items:center;gap:10px;margin:0 auto;max-width:680px;padding:6px 6px 6px 20px;border-radius:16px;
             background:color-mix(in srgb,var(--bg1) 88%,transparent);border:1px solid var(--line);box-shadow:0 10px 40px rgba(0,0,0,.35)}
            form:focus-within{border-color:var(--accent);box-shadow:0 0 0 3px color-mix(in srgb,var(--accent) 22%,transparent),0 10px 40px rgba(0,0,0,.35)}
            form input{flex:1;background:none;border:0;outline:0;color:var(--text);font-size:17px;padding:12px 0}
            form input::placeholder{color:var(--textmute)}
            form button{border:0;border-radius:11px;padding:11px 18px;font-size:14px;font-weight:600;color:var(--bg0);cursor:pointer;
             background:linear-gradient(90deg,var(--accent),var(--accent2))}
            .engine{text-align:center;color:var(--textmute);font-size:12px;margin-top:10px}
            .tiles{display:grid;grid-template-columns:repeat(4,1fr);gap:14px;margin-top:44px}
            .tile{display:flex;align-items:center;gap:12px;padding:14px;border-radius:14px;background:color-mix(in srgb,var(--bg1) 85%,transparent);
             border:1px solid var(--line);transition:.15s;min-width:0}
            .tile:hover{border-color:var(--accent);transform:translateY(-2px);box-shadow:0 0 22px color-mix(in srgb,var(--accent) 22%,transparent)}
            .av{flex:none;width:36px;height:36px;border-radius:10px;display:grid;place-items:center;font-weight:700;color:var(--bg0)}
            .tile span{white-space:nowrap;overflow:hidden;text-overflow:ellipsis;font-size:13.5px;color:var(--textdim)}
            .stats{display:flex;gap:14px;margin-top:40px}
            .card{flex:1;padding:16px 18px;border-radius:14px;background:color-mix(in srgb,var(--bg1) 85%,transparent);border:1px solid var(--line)}
            .card .n{font-size:30px;font-weight:600;color:var(--accent)}
            .card .l{font-size:12px;color:var(--textmute);text-transform:uppercase;letter-spacing:1.5px;margin-top:2px}
            .foot{margin-top:36px;text-align:center;color:var(--textmute);font-size:12px}
            @media (max-width:760px){.tiles{grid-template-columns:repeat(2,1fr)}.stats{flex-direction:column}}
            </style></head><body><div class=wrap>
            <div class=logo><div class=mark><svg viewBox="0 0 24 24" fill="none" stroke="currentColor" stroke-width="1.6" style="color:var(--accent)">
            <path d="M12 2.8 20 6v5.6c0 4.9-3.3 8.4-8 9.6-4.7-1.2-8-4.7-8-9.6V6z"/><path d="m8.6 12.2 2.3 2.3 4.6-4.8"/></svg></div>
            <h1><b>NEO</b>WEB</h1></div>
            """);

        // Such-Template: das Formular schickt das Suchwort als ?q=… bzw. ?query=… an die Basisadresse
        string action = engine.Template.Split('?')[0];
        // The form submits to the template's part before the first '?'. The field is named query
        // if the template contains "?query=", and q otherwise, whatever name the template itself
        // uses.
        string param = engine.Template.Contains("?query=") ? "query" : "q";
        html.Append($"<form action=\"{E(action)}\" method=get><input name={param} autofocus autocomplete=off " +
                    $"placeholder=\"Suchen mit {E(engine.Name)} oder Adresse eingeben\"><button>Suchen</button></form>");
        html.Append($"<div class=engine>Suchmaschine: {E(engine.Name)} · ohne Google-Dienste, ohne Telemetrie</div>");

        if (tiles.Count > 0)
        {
            html.Append("<div class=tiles>");
            // Tile avatar colors cycle through these five variables, so the sixth tile reuses the
            // first color.
            string[] av = ["var(--accent)", "var(--accent2)", "var(--accent3)", "var(--success)", "var(--warning)"];
            int i = 0;
            foreach ((string title, string url) in tiles)
            {
                string host = Domains.HostOf(url);
                string letter = host.StartsWith("www.") ? host[4..] : host;
                html.Append(
                    $"<a class=tile href=\"{E(url)}\" title=\"{E(url)}\">" +
                    $"<div class=av style=\"background:{av[i++ % av.Length]}\">{E(letter.Length > 0 ? char.ToUpperInvariant(letter[0]).ToString() : "?")}</div>" +
                    $"<span>{E(title)}</span></a>");
            }
            html.Append("</div>");
        }

        // The rule card sums the network and cosmetic rules of the active filter engine.
        int rules = browserEngine.Policy.Engine.NetworkRuleCount + browserEngine.Policy.Engine.CosmeticRuleCount;
        html.Append(
            "<div class=stats>" +
            $"<div class=card><div class=n>{browserEngine.TotalBlocked.ToString("N0", De)}</div><div class=l>Tracker &amp; Werbung blockiert</div></div>" +
            $"<div class=card><div class=n>{rules.ToString("N0", De)}</div><div class=l>Filterregeln aktiv</div></div>" +
            $"<div class=card><div class=n>AES-256</div><div class=l>Profil „{E(browserEngine.Session.Info.Name)}“ verschlüsselt</div></div>" +
            "</div>");

        // If the branding theme has a company name that is non-empty, it is prefixed to the
        // footer. A null theme counts as no name.
        string? company = CompanyBranding.Theme?.CompanyName;
        html.Append($"<div class=foot>{(string.IsNullOrEmpty(company) ? "" : E(company) + " · ")}BravaRio · Gebaut von GalvoVel</div></div></body></html>");
        return html.ToString();
    }

    /// <summary>
    /// Static page built only from the passed query collection, with every value HTML-encoded
    /// through E.
    /// </summary>
    private static string ErrorPage(NameValueCollection q)
    {
        // Missing parameters fall back to defaults: no url leaves failed empty, and an empty
        // derived host makes the title and heading use Fehler and Seite. No code omits the code
        // line.
        string failed = q["url"] ?? "";
        string text = q["text"] ?? "Die Seite konnte nicht geladen werden.";
        string code = q["code"] ?? "";
        // The retry link appears only when the failed URL starts with http in any letter case, so
        // an empty or internal address gets no button.
        string host = Domains.HostOf(failed);

        return
            "<!doctype html><html lang=de><head><meta charset=utf-8><title>" + E(host.Length > 0 ? host : "Fehler") + "</title><style>" +
            Palette.Css + BaseCss + """
            .box{max-width:620px;margin:0 auto;padding:30px 34px;border-radius:18px;background:color-mix(in srgb,var(--bg1) 88%,transparent);border:1px solid var(--line)}
            h1{margin:0 0 10px;font-weight:400;font-size:26px}h1 b{color:var(--danger);font-weight:600}
            p{color:var(--textdim);line-height:1.55}code{color:var(--textmute);font-size:12px;word-break:break-all}
            a.btn{display:inline-block;margin-top:14px;padding:10px 18px;border-radius:11px;background:linear-gradient(90deg,var(--accent),var(--accent2));color:var(--bg0);font-weight:600}
            </style></head><body><div class=wrap><div class=box><h1><b>Hoppla.</b>
            """ + " " + E(host.Length > 0 ? host : "Seite") + " ist nicht erreichbar</h1><p>" + E(text) + "</p>" +
            (code.Length > 0 ? $"<code>{E(code)}</code><br>" : "") +
            (failed.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? $"<a class=btn href=\"{E(failed)}\">Erneut versuchen</a>" : "") +
            "</div></div></body></html>";
    }

    /// <summary>Baut die Fehlerseiten-URL auf neo://fehler/.</summary>
    public static string ErrorUrl(string failedUrl, string text, string code) =>
        $"neo://fehler/?url={Uri.EscapeDataString(failedUrl)}&text={Uri.EscapeDataString(text)}&code={Uri.EscapeDataString(code)}";

    /// <summary>Zeigt in der Adressleiste statt neo://… etwas Sprechendes.</summary>
    public static string DisplayUrl(string url)
    {
        if (url.StartsWith("neo://start", StringComparison.OrdinalIgnoreCase)) return "";
        if (url.StartsWith("neo://fehler", StringComparison.OrdinalIgnoreCase) && Uri.TryCreate(url, UriKind.Absolute, out var u))
            return HttpUtility.ParseQueryString(u.Query)["url"] ?? url;
        return url;
    }
}
