/*
 * Tests BrowserData against files in a temporary folder, reloading a fresh instance to see what
 * was persisted, and tests the helpers AddressInput and SearchEngines. The reloads show
 * preferences and history kept after Flush, and bookmark changes kept after SaveBookmarks or
 * RemoveBookmark.
 */
using BravaRio.Core.Data;

namespace BravaRio.Core.Tests;

public sealed class DataTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brava-data").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void BookmarkFolderPreferenceAndVisitsSurviveANewInstance()
    {
        var data = new BrowserData(_dir);
        data.AddBookmark("Beispiel", "https://example.com/");
        data.AddFolder("Ordner").Children!.Add(new Bookmark { Title = "Drin", Url = "https://inner.example/" });
        data.SaveBookmarks();
        data.Prefs.ShowBookmarksBar = false;
        data.AddVisit("https://a.example/", "A");
        data.AddVisit("https://b.example/", "B");
        data.Flush();
        // A second Flush with nothing new must leave the stored data intact.
        data.Flush();

        var again = new BrowserData(_dir);
        Assert.Equal(["Beispiel", "Ordner"], again.Bookmarks.Select(b => b.Title));
        Assert.True(again.Bookmarks[1].IsFolder);
        Assert.Equal("Drin", again.FindBookmark("https://inner.example/")?.Title);
        Assert.False(again.Prefs.ShowBookmarksBar);
        // Sorted, so the test does not depend on the order History returns.
        Assert.Equal(["https://a.example/", "https://b.example/"], again.History().Select(h => h.Url).Order());
    }

    [Theory]
    [InlineData("example.com/pfad", true, "https://example.com/pfad")]
    [InlineData("beispiel.рф", true, "https://beispiel.рф")]
    [InlineData("node.js", false, "https://duckduckgo.com/?q=node.js")]
    [InlineData("localhost:8080", true, "http://localhost:8080")]
    [InlineData("192.168.0.1/admin", true, "http://192.168.0.1/admin")]
    [InlineData("view-source:https://example.com/", true, "view-source:https://example.com/")]
    [InlineData("neo://start", true, "neo://start")]
    [InlineData(" neue schuhe ", false, "https://duckduckgo.com/?q=neue%20schuhe")]
    [InlineData("c#&1.5", false, "https://duckduckgo.com/?q=c%23%261.5")]
    [InlineData("1.5", false, "https://duckduckgo.com/?q=1.5")]
    [InlineData("   ", false, "")]
    public void AddressInputResolvesAddressesAndSearches(string text, bool isUrl, string expected)
    {
        // Hosts with a known ending become https, localhost and IP addresses become http, and
        // schemes are kept; node.js or 1.5 go to the engine's search, trimmed and percent-encoded.
        Assert.Equal(expected, AddressInput.Resolve(text, SearchEngines.ById("duckduckgo")));
        Assert.Equal(isUrl, AddressInput.LooksLikeUrl(text, out var url));
        // For a search the out value is empty, and whitespace alone resolves to an empty string.
        Assert.Equal(isUrl ? expected : "", url);
    }

    [Fact]
    public void SearchEnginesFitTheStartPageFormAndFallBack()
    {
        // Every template is an https address whose only query parameter, q or query, ends in the
        // %s placeholder.
        Assert.All(SearchEngines.All, e => Assert.Matches(@"^https://[^?]+\?(q|query)=%s$", e.Template));
        // An unknown id falls back to the first engine instead of failing.
        Assert.Same(SearchEngines.All[0], SearchEngines.ById("gibt-es-nicht"));
    }

    [Fact]
    public void HistoryCountsVisitsKeepsTitlesAndListsNewestFirst()
    {
        var data = new BrowserData(_dir);
        data.AddVisit("https://a.example/", "Alpha");
        // The short pauses give each visit a later timestamp, so the newest-first order is
        // certain.
        Thread.Sleep(2);
        data.AddVisit("https://b.example/", "Beta");
        Thread.Sleep(2);
        // A repeat visit with an empty title raises the count to 2, keeps Alpha as the title and
        // moves the page to the front.
        data.AddVisit("https://a.example/", "");

        var all = data.History();
        Assert.Equal(["https://a.example/", "https://b.example/"], all.Select(h => h.Url));
        Assert.Equal((2, "Alpha"), (all[0].Visits, all[0].Title));
        // The filter matches titles regardless of case, and the second argument caps the count.
        Assert.Equal(["https://b.example/"], data.History("BETA", 5).Select(h => h.Url));
        Assert.Single(data.History("", 1));

        data.RemoveHistory("https://a.example/");
        Assert.Equal(["https://b.example/"], data.History().Select(h => h.Url));
        data.ClearHistory();
        data.Flush();
        Assert.Empty(new BrowserData(_dir).History());
    }

    [Fact]
    public void SuggestPutsStarredBookmarksFirstOnceEachUpToMax()
    {
        var data = new BrowserData(_dir);
        data.AddVisit("https://news.example/", "Nachrichten");
        data.AddVisit("https://shop.example/", "Laden");
        data.AddVisit("https://other.example/", "Nachrichten 2");
        data.AddFolder("Ordner").Children!.Add(new Bookmark { Title = "Shop", Url = "https://shop.example/" });

        // The page is in both history and a nested folder, yet comes back once, marked as starred.
        Assert.Equal([("Shop", "https://shop.example/", true)], data.Suggest("shop", 5));
        Assert.Equal(2, data.Suggest("nachrichten", 5).Count);
        // With max 1, only one of the three matching pages is returned.
        Assert.Single(data.Suggest("example", 1));
    }

    [Fact]
    public void BookmarksAreRemovedInsideFoldersAndRenamesAreSaved()
    {
        var data = new BrowserData(_dir);
        var folder = data.AddFolder("Ordner");
        var inner = new Bookmark { Title = "Drin", Url = "https://inner.example/" };
        folder.Children!.Add(inner);
        folder.Title = "Umbenannt";
        data.SaveBookmarks();
        // No SaveBookmarks follows, yet the reload sees the folder empty, so removal saves on its
        // own.
        data.RemoveBookmark(inner);

        var again = new BrowserData(_dir);
        Assert.Equal("Umbenannt", again.Bookmarks.Single().Title);
        Assert.Empty(again.Bookmarks.Single().Children!);
        Assert.Null(again.FindBookmark("https://inner.example/"));
    }
}
