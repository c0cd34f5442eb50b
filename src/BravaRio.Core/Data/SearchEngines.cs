namespace BravaRio.Core.Data;

/// <summary>A search engine; <c>%s</c> in the template stands for the search text.</summary>
public sealed record SearchEngine(string Id, string Name, string Template);

/// <summary>The search engines to choose from.</summary>
public static class SearchEngines
{
    /// <summary>
    /// The start page posts its form to the part before '?' with the field "q", or "query" where
    /// the template says "?query=", so every template keeps the search text as that one parameter.
    /// </summary>
    public static readonly IReadOnlyList<SearchEngine> All =
    [
        new("duckduckgo", "DuckDuckGo", "https://duckduckgo.com/?q=%s"),
        new("startpage", "Startpage", "https://www.startpage.com/sp/search?query=%s"),
        new("brave", "Brave Search", "https://search.brave.com/search?q=%s"),
        new("ecosia", "Ecosia", "https://www.ecosia.org/search?q=%s"),
        new("qwant", "Qwant", "https://www.qwant.com/?q=%s"),
    ];

    /// <summary>An unknown or removed id falls back to the first engine.</summary>
    public static SearchEngine ById(string? id) => All.FirstOrDefault(e => e.Id == id) ?? All[0];
}
