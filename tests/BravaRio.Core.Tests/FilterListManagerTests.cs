/*
 * Tests the manager that stores filter list settings and downloaded copies in a folder, fetches
 * lists through a supplied delegate and builds a FilterEngine from them. Fetch records each
 * requested URL. It returns one network rule and one cosmetic rule for the cookie list and only a
 * comment for every other list. The tests read state back through new FilterListManager instances
 * on the same folder to check what was persisted.
 */
using BravaRio.Core.Filters;

namespace BravaRio.Core.Tests;

public sealed class FilterListManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("brava-filterlists").FullName;
    /// <summary>
    /// Taken from the catalog, so the test follows whatever URL the cookies entry has.
    /// </summary>
    private static readonly string CookiesUrl = FilterCatalog.All.Single(i => i.Id == "cookies").Url;
    private readonly List<string> _fetched = [];

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>Serves "||cookies.example^" for the cookie list and a comment for every other list.</summary>
    private Task<string> Fetch(string url, CancellationToken ct)
    {
        _fetched.Add(url);
        return Task.FromResult(url == CookiesUrl ? "! Cookie-Liste\n||cookies.example^\n##.banner" : "! leer");
    }

    private static bool Blocks(FilterEngine engine, string host) =>
        engine.Check(new FilterRequest($"https://{host}/x.js", "https://seite.example/", ResourceType.Script)).Block;

    [Fact]
    public async Task ListSwitchedOnAndFetchedBlocksInTheBuiltEngine()
    {
        var filters = new FilterListManager(_dir);
        Assert.False(Blocks(filters.BuildEngine(), "cookies.example"));
        filters.SetEnabled("cookies", true);

        // On the first run every enabled list is fetched and counts as changed, so the result is
        // the number of default-on lists plus the cookie list.
        Assert.Equal(FilterCatalog.All.Count(i => i.DefaultOn) + 1, await filters.UpdateAsync(Fetch, false, default));
        Assert.True(Blocks(filters.BuildEngine(), "cookies.example"));
        // Rules counts the network rule and the cosmetic rule but not the comment line.
        Assert.Equal(2, filters.State("cookies").Rules);
    }

    [Fact]
    public void CustomRuleBlocksAndIsKept()
    {
        // The setter persists on its own, so a second manager on the same folder sees the rule.
        new FilterListManager(_dir).CustomRules = "||eigene.example^";
        var filters = new FilterListManager(_dir);
        Assert.True(Blocks(filters.BuildEngine(), "eigene.example"));
        Assert.True(Blocks(filters.BuildEngine(), "doubleclick.net"));   // the built-in list stays
    }

    [Fact]
    public async Task FailedFetchRecordsTheErrorAndKeepsTheLastGoodCopy()
    {
        var filters = new FilterListManager(_dir);
        filters.SetEnabled("cookies", true);
        await filters.UpdateAsync(Fetch, false, default);
        var updated = filters.State("cookies").UpdatedUtc;

        // The failing run returns 0 changed lists and stores the exception message as Error. It
        // keeps UpdatedUtc, the rule count and the saved text, so a fresh engine still blocks.
        Assert.Equal(0, await filters.UpdateAsync((_, _) => throw new HttpRequestException("Keine Verbindung"), true, default));
        var state = new FilterListManager(_dir).State("cookies");
        Assert.Equal(("Keine Verbindung", updated, 2), (state.Error, state.UpdatedUtc, state.Rules));
        Assert.True(Blocks(new FilterListManager(_dir).BuildEngine(), "cookies.example"));

        await filters.UpdateAsync(Fetch, true, default);
        // A later successful forced fetch clears the error even though the text is unchanged.
        Assert.Null(filters.State("cookies").Error);
    }

    [Fact]
    public async Task ListsAreFetchedOnceADayUnlessForcedAndOnlyWhenOn()
    {
        var filters = new FilterListManager(_dir);
        Assert.Equal((true, false), (filters.State("easylist").Enabled, filters.State("cookies").Enabled));
        await filters.UpdateAsync(Fetch, false, default);
        Assert.DoesNotContain(CookiesUrl, _fetched);

        _fetched.Clear();
        // A new manager right after the first run fetches nothing, so the time of the last fetch
        // is persisted and respected when the update is not forced.
        Assert.Equal(0, await new FilterListManager(_dir).UpdateAsync(Fetch, false, default));
        Assert.Empty(_fetched);

        // Forced: every enabled list is fetched again, but the same text counts as unchanged.
        Assert.Equal(0, await filters.UpdateAsync(Fetch, true, default));
        Assert.Equal(FilterCatalog.All.Count(i => i.DefaultOn), _fetched.Count);

        filters.SetEnabled("cookies", true);
        await filters.UpdateAsync(Fetch, false, default);
        // Disabling the list removes its rules from engines built afterwards, even though its copy
        // was fetched.
        filters.SetEnabled("cookies", false);
        Assert.False(Blocks(new FilterListManager(_dir).BuildEngine(), "cookies.example"));
    }

    [Fact]
    public async Task CancellingStopsTheUpdateInsteadOfRecordingAnError()
    {
        var filters = new FilterListManager(_dir);
        using var cts = new CancellationTokenSource();
        await Assert.ThrowsAsync<OperationCanceledException>(() => filters.UpdateAsync((_, ct) =>
        {
            cts.Cancel();
            ct.ThrowIfCancellationRequested();
            return Task.FromResult("");
        }, false, cts.Token));
        // Cancellation propagates as OperationCanceledException and is not recorded as a list
        // error.
        Assert.All(FilterCatalog.All, i => Assert.Null(filters.State(i.Id).Error));
    }
}
