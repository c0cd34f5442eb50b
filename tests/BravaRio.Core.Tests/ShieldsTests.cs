/*
 * Tests the shields layer over the filter engine. ShieldsPolicy turns a request URL, page URL and
 * resource type into a Verdict to allow, block or redirect, using per-site settings from a
 * ShieldsStore. Policy builds a policy from filter text and an optional store, and Navigate
 * evaluates a top-level document load whose page is the URL itself. Further tests cover the
 * tracking-parameter cleaner, the HTTPS upgrade rules, and how the store normalizes hosts, keeps
 * overrides and round-trips through JSON.
 */
using BravaRio.Core.Filters;
using BravaRio.Core.Shields;

namespace BravaRio.Core.Tests;

public class ShieldsTests
{
    private const string News = "https://www.news.test/";

    private static ShieldsPolicy Policy(string rules = "", ShieldsStore? store = null) =>
        new(store ?? new ShieldsStore()) { Engine = FilterEngine.FromText(rules) };

    private static Verdict Navigate(ShieldsPolicy policy, string url) => policy.Evaluate(url, url, ResourceType.Document);

    [Fact]
    public void Navigation_loses_its_tracking_parameters()
    {
        var verdict = Navigate(Policy(), "https://shop.test/item?utm_source=mail&id=7&fbclid=x#top");
        // The redirect carries the cleaned URL, the reason params and the count of removed
        // parameters (utm_source and fbclid, so 2), with false because the scheme is unchanged.
        // The fragment is kept.
        Assert.Equal(new Verdict(VerdictKind.Redirect, "https://shop.test/item?id=7#top", "params", 2, false), verdict);
    }

    [Fact]
    public void Navigation_over_http_is_upgraded_and_cleaned_at_once()
    {
        var verdict = Navigate(Policy(), "http://shop.test/a?gclid=1");
        // Upgrading and cleaning come as a single redirect with reason https, one removed
        // parameter and true for the upgrade.
        Assert.Equal(new Verdict(VerdictKind.Redirect, "https://shop.test/a", "https", 1, true), verdict);
    }

    [Fact]
    public void Site_with_blocked_scripts_loads_no_script()
    {
        var store = new ShieldsStore();
        store.Set("news.test", SiteShields.Default with { BlockScripts = true });
        var policy = Policy(store: store);

        Assert.Equal(new Verdict(VerdictKind.Block, Reason: "script"),
            policy.Evaluate("https://cdn.other.test/app.js", News, ResourceType.Script));
        // BlockScripts blocks Script requests from any host, with reason script, and leaves other
        // types alone.
        Assert.Equal(Verdict.Allow, policy.Evaluate("https://cdn.other.test/a.css", News, ResourceType.Stylesheet));
    }

    [Fact]
    public void Standard_blocks_third_party_matches_and_aggressive_first_party_ones_too()
    {
        var store = new ShieldsStore();
        var policy = Policy("||stats.news.test^\n||tracker.test^", store);

        // In the default tracker mode a match on a first-party host is allowed, while a
        // third-party match blocks with the rule text as its reason.
        Assert.Equal(Verdict.Allow, policy.Evaluate("https://stats.news.test/p.js", News, ResourceType.Script));
        Assert.Equal(new Verdict(VerdictKind.Block, Reason: "||tracker.test^"),
            policy.Evaluate("https://tracker.test/p.js", News, ResourceType.Script));
        store.Set("news.test", SiteShields.Default with { Trackers = TrackerMode.Aggressive });
        Assert.Equal(new Verdict(VerdictKind.Block, Reason: "||stats.news.test^"),
            policy.Evaluate("https://stats.news.test/p.js", News, ResourceType.Script));
    }

    [Fact]
    public void Page_exception_lets_everything_on_that_page_through()
    {
        // The $document exception lets every request from that page through and removes its
        // cosmetic selectors; other pages are unaffected.
        var policy = Policy("||tracker.test^\n##.ad\n@@||news.test^$document");

        Assert.Equal(Verdict.Allow, policy.Evaluate("https://tracker.test/p.js", News, ResourceType.Script));
        Assert.Empty(policy.CosmeticFor(News).Selectors);
        Assert.Equal(VerdictKind.Block, policy.Evaluate("https://tracker.test/p.js", "https://other.test/", ResourceType.Script).Kind);
        Assert.Equal([".ad"], policy.CosmeticFor("https://other.test/").Selectors);
    }

    [Fact]
    public void Other_schemes_documents_and_switched_off_sites_are_let_through()
    {
        var store = new ShieldsStore();
        store.Set("news.test", SiteShields.Default with { Enabled = false });
        var policy = Policy("||tracker.test^\n##.ad", store);

        // The filter engine would block these if the scheme or the page type reached it.
        Assert.Equal(Verdict.Allow, policy.Evaluate("blob:https://tracker.test/1", "https://other.test/", ResourceType.Script));
        // Document loads are not blocked by network rules.
        Assert.Equal(Verdict.Allow, Navigate(policy, "https://tracker.test/"));
        // With shields off for news.test there is no upgrade, no cleaning, no blocking and no
        // hiding.
        Assert.Equal(Verdict.Allow, Navigate(policy, "http://news.test/?utm_source=x"));
        Assert.Equal(Verdict.Allow, policy.Evaluate("https://tracker.test/p.js", News, ResourceType.Script));
        Assert.Empty(policy.CosmeticFor(News).Selectors);
    }

    /// <summary>
    /// Only plain http to a dotted public host name on the default port is upgraded. https, IP
    /// addresses, single-label names, .local names and explicit ports are not.
    /// </summary>
    [Theory]
    [InlineData("http://shop.test/", true)]
    [InlineData("https://shop.test/", false)]
    [InlineData("http://192.168.1.5/", false)]
    [InlineData("http://intranet/", false)]
    [InlineData("http://drucker.local/", false)]
    [InlineData("http://shop.test:8080/", false)]
    public void Upgrade_only_for_public_hosts_on_the_default_port(string url, bool upgrade) =>
        Assert.Equal(upgrade, Policy().ShouldUpgrade(url));

    [Fact]
    public void Host_that_failed_over_https_is_not_upgraded_again()
    {
        var policy = Policy();
        // The failure is recorded under the normalized host, so neither www nor letter case
        // matters, and the later http navigation without parameters is simply allowed.
        policy.ReportHttpsFailure("WWW.shop.test");
        Assert.Equal(Verdict.Allow, Navigate(policy, "http://shop.test/"));
    }

    /// <summary>
    /// Only parameters with listed names are removed, never ones whose value holds such a name.
    /// Names match regardless of case and after percent-decoding, parameters without a value are
    /// removed too, and empty pairs are dropped. humboldt_x is kept while hmb_x is removed.
    /// </summary>
    [Theory]
    [InlineData("https://a.test/p", "https://a.test/p", 0)]
    [InlineData("https://a.test/p?id=1&q=utm_source", "https://a.test/p?id=1&q=utm_source", 0)]
    [InlineData("https://a.test/p?fbclid=1", "https://a.test/p", 1)]
    [InlineData("https://a.test/p?UTM_Medium=x&&id=2&#f", "https://a.test/p?id=2#f", 1)]
    [InlineData("https://a.test/p?utm%5Fsource=x&mc_eid", "https://a.test/p", 2)]
    [InlineData("https://a.test/p?humboldt_x=1&hmb_x=2", "https://a.test/p?humboldt_x=1", 1)]
    public void Url_cleaner_removes_tracking_parameters_only(string url, string expected, int removed)
    {
        var (clean, count) = UrlCleaner.Clean(url);
        Assert.Equal((expected, removed), (clean, count));
        // The policy tells "unchanged" by reference.
        if (removed == 0) Assert.Same(url, clean);
    }

    [Fact]
    public void Site_override_applies_to_its_host_until_reset()
    {
        var store = new ShieldsStore();
        var changes = 0;
        // Changed fires once for Set and once for Reset, which gives 2.
        store.Changed += () => changes++;
        var strict = SiteShields.Default with { Trackers = TrackerMode.Aggressive };

        store.Set("WWW.News.test", strict);
        Assert.True(store.HasOverride("news.test"));
        Assert.Equal(strict, store.For("www.news.test"));
        Assert.Equal(SiteShields.Default, store.For("sport.news.test"));
        store.Reset("www.news.test");
        Assert.False(store.HasOverride("news.test"));
        Assert.Equal(SiteShields.Default, store.For("news.test"));
        Assert.Equal(2, changes);
    }

    [Fact]
    public void Override_equal_to_the_sites_default_is_not_kept()
    {
        var store = new ShieldsStore();
        // This host has a built-in default with fingerprinting protection off, so setting exactly
        // that is not kept as an override.
        Assert.False(store.For("www.netflix.com").Fingerprinting);
        store.Set("netflix.com", SiteShields.Default with { Fingerprinting = false });
        store.Set("news.test", SiteShields.Default with { BlockScripts = true });
        // Setting a site back to the defaults removes its override.
        store.Set("news.test", SiteShields.Default);
        Assert.Empty(store.Overrides);
    }

    [Fact]
    public void Store_survives_the_json_round_trip()
    {
        var store = new ShieldsStore { Defaults = SiteShields.Default with { HttpsUpgrade = false } };
        store.Set("news.test", SiteShields.Default with { Cookies = CookieMode.BlockAll, BlockScripts = true });

        var json = store.Serialize();
        // Enums are written as names, and the Effective member is not serialized.
        Assert.Contains("\"BlockAll\"", json);
        Assert.DoesNotContain("Effective", json);
        var back = ShieldsStore.Deserialize(json);
        Assert.Equal(store.Defaults, back.Defaults);
        Assert.Equal(store.Overrides, back.Overrides);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ kaputt")]
    [InlineData("{\"Defaults\":null,\"Sites\":null}")]
    public void Missing_or_broken_file_gives_the_built_in_defaults(string? json)
    {
        // Null, unparseable JSON and null sections all give the built-in defaults with no
        // overrides instead of throwing.
        var store = ShieldsStore.Deserialize(json!);
        Assert.Equal(SiteShields.Default, store.Defaults);
        Assert.Empty(store.Overrides);
    }
}
