using BravaRio.Core.Filters;

namespace BravaRio.Core.Tests;

public class FilterTests
{
    private const string Page = "https://site.test/";

    private static FilterDecision Check(FilterEngine engine, string url, string page = Page,
        ResourceType type = ResourceType.Script) => engine.Check(new FilterRequest(url, page, type));

    private static string[] Hidden(FilterEngine engine, string pageUrl) => [.. engine.CosmeticFor(pageUrl).Selectors];

    [Fact]
    public void Engine_from_list_text_blocks_a_listed_request_and_lets_another_through()
    {
        // FromText takes several list texts; the second one here adds a path rule limited to
        // images.
        var engine = FilterEngine.FromText(FilterCatalog.BuiltIn, "/banner/*$image");

        var hit = Check(engine, "https://stats.g.doubleclick.net/collect?v=1");
        Assert.True(hit.Block);
        // The decision carries the rule that decided it.
        Assert.Equal("||doubleclick.net^", hit.Rule?.Text);
        Assert.True(Check(engine, "https://cdn.site.test/banner/top.png", type: ResourceType.Image).Block);
        // An unmatched request gives a decision equal by value to FilterDecision.Allow.
        Assert.Equal(FilterDecision.Allow, Check(engine, "https://cdn.site.test/app.js"));
    }

    [Fact]
    public void Cosmetic_selectors_for_a_page_become_the_hiding_script()
    {
        var engine = FilterEngine.FromText("""
            ##.ad-box
            news.test##.promo
            news.test#@#.ad-box
            ##a[href="x"]
            """);

        // The news.test rules also apply on the www subdomain. The news.test exception removes the
        // generic .ad-box there, and the remaining selectors keep their list order.
        var cosmetic = engine.CosmeticFor("https://www.news.test/artikel");
        Assert.Equal([".promo", "a[href=\"x\"]"], cosmetic.Selectors);
        Assert.True(cosmetic.GenericApplied);
        var script = CosmeticScript.Build(cosmetic.Selectors);
        Assert.Contains("\".promo\"", script);
        // The quote inside the selector is escaped and cannot end the JS string.
        Assert.DoesNotContain("[href=\"x\"]", script);
        // An empty selector list gives an empty script.
        Assert.Equal("", CosmeticScript.Build([]));
        // On another site only the generic rules apply, including .ad-box, which is excluded only
        // on news.test.
        Assert.Equal([".ad-box", "a[href=\"x\"]"], Hidden(engine, "https://other.test/"));
    }

    [Theory]
    [InlineData("||ads.test^", "https://cdn.ads.test/x.js", true)]
    [InlineData("||ads.test^", "https://badads.test/x.js", false)]
    [InlineData("||ads.test/pixel", "https://www.ads.test/pixel.gif", true)]
    [InlineData("||ads.test/pixel", "https://site.test/?u=ads.test/pixel", false)]
    [InlineData("|http://", "http://plain.test/", true)]
    [InlineData("|http://", "https://site.test/?r=http://x", false)]
    [InlineData(".swf|", "https://site.test/a.swf", true)]
    [InlineData(".swf|", "https://site.test/a.swf?x=1", false)]
    [InlineData("/ad*banner", "https://site.test/ad/top/banner.gif", true)]
    [InlineData("/ads^", "https://site.test/ads?x=1", true)]
    [InlineData("/ads^", "https://site.test/ads", true)]
    [InlineData("/ads^", "https://site.test/ads.js", false)]
    [InlineData("/track/", "https://site.test/TRACK/1", true)]
    [InlineData("/Track/$match-case", "https://site.test/track/1", false)]
    [InlineData("/ad\\d\\.gif/", "https://site.test/ad1.gif", true)]
    [InlineData("/ad\\d\\.gif/", "https://site.test/adx.gif", false)]
    [InlineData("/\\.js$/", "https://site.test/a.js", true)]
    [InlineData("/ad\\u002Fbanner/", "https://site.test/ad/banner", true)]
    [InlineData("/ADS\\d/", "https://site.test/ads1", true)]
    [InlineData("/ADS\\d/$match-case", "https://site.test/ads1", false)]
    [InlineData("||site.test/#promo", "https://site.test/#promo", true)]
    public void Pattern_syntax(string rule, string url, bool blocked) =>
        Assert.Equal(blocked, Check(FilterEngine.FromText(rule), url).Block);

    [Theory]
    [InlineData("||cdn.test^$script", Page, ResourceType.Script, true)]
    [InlineData("||cdn.test^$script", Page, ResourceType.Image, false)]
    [InlineData("||cdn.test^$~script", Page, ResourceType.Script, false)]
    [InlineData("||cdn.test^$~script", Page, ResourceType.Image, true)]
    [InlineData("||cdn.test^", "https://cdn.test/", ResourceType.Document, false)]
    [InlineData("||cdn.test^$document", "https://cdn.test/", ResourceType.Document, true)]
    [InlineData("||cdn.test^$third-party", "https://www.cdn.test/", ResourceType.Script, false)]
    [InlineData("||cdn.test^$third-party", Page, ResourceType.Script, true)]
    [InlineData("||cdn.test^$~third-party", Page, ResourceType.Script, false)]
    [InlineData("||cdn.test^$1p", "https://www.cdn.test/", ResourceType.Script, true)]
    [InlineData("||cdn.test^$domain=site.test|~shop.site.test", "https://news.site.test/", ResourceType.Script, true)]
    [InlineData("||cdn.test^$domain=site.test|~shop.site.test", "https://shop.site.test/", ResourceType.Script, false)]
    [InlineData("||cdn.test^$domain=site.test|~shop.site.test", "https://other.test/", ResourceType.Script, false)]
    [InlineData("$script,domain=site.test", Page, ResourceType.Script, true)]
    public void Request_options(string rule, string page, ResourceType type, bool blocked) =>
        Assert.Equal(blocked, Check(FilterEngine.FromText(rule), "https://cdn.test/a", page, type).Block);

    [Fact]
    public void Exception_frees_a_request_unless_an_important_rule_blocks_it()
    {
        var engine = FilterEngine.FromText("""
            ||ads.test^
            @@||ads.test/ok/*
            ||ads.test/ok/forced$important
            """);

        Assert.True(Check(engine, "https://ads.test/x.js").Block);
        // The exception frees the request and becomes the reported rule; the forced URL below also
        // matches it, yet $important overrides it.
        var freed = Check(engine, "https://ads.test/ok/x.js");
        Assert.False(freed.Block);
        Assert.Equal("@@||ads.test/ok/*", freed.Rule?.Text);
        // The host rule is found first; the important one behind it must still win.
        var forced = Check(engine, "https://ads.test/ok/forced.js");
        Assert.True(forced.Block);
        Assert.Equal("||ads.test/ok/forced$important", forced.Rule?.Text);
    }

    [Fact]
    public void Badfilter_cancels_the_same_rule_in_any_list()
    {
        // The second text cancels rules of the first. Options must match as a set, in any order,
        // so $badfilter,script cancels $script, while a bare $badfilter on keep.test does not
        // cancel keep.test's $script rule. Exception rules can be cancelled too.
        var engine = FilterEngine.FromText(
            "||ads.test^\n||track.test^$script\n||keep.test^$script\n@@||keep.test/ok",
            "||ads.test^$badfilter\n||track.test^$badfilter,script\n||keep.test^$badfilter\n@@||keep.test/ok$badfilter");

        Assert.False(Check(engine, "https://ads.test/a.js").Block);
        Assert.False(Check(engine, "https://track.test/a.js").Block);
        Assert.True(Check(engine, "https://keep.test/a.js").Block);
        Assert.True(Check(engine, "https://keep.test/ok.js").Block);
        // Only ||keep.test^$script remains; neither cancelled rules nor the badfilter rules
        // themselves are counted.
        Assert.Equal(1, engine.NetworkRuleCount);
    }

    [Fact]
    public void Hosts_file_lines_block_their_hosts()
    {
        // Loopback, localhost and broadcast entries are skipped. One line may hold several hosts
        // separated by spaces or tabs and may end with a # comment.
        var parsed = FilterParser.Parse("""
            # Ad servers, hosts format
            127.0.0.1 localhost
            ::1 ip6-localhost ip6-loopback
            255.255.255.255 broadcasthost
            0.0.0.0 ads.test	tracker.test # two on one line
            """);

        // A hosts entry becomes a rule whose text is the bare host name.
        Assert.Equal(["ads.test", "tracker.test"], parsed.Network.Select(r => r.Text));
        var engine = FilterEngine.Build([parsed]);
        // It blocks subdomains and any port of its host, for any resource type, but not a host
        // that merely ends with the same letters.
        Assert.True(Check(engine, "https://x.ads.test/a.png", type: ResourceType.Image).Block);
        Assert.True(Check(engine, "https://tracker.test:8443/p").Block);
        Assert.False(Check(engine, "https://notads.test/").Block);
    }

    [Fact]
    public void Comments_and_headers_are_skipped()
    {
        // Bracketed headers, ! comments, !# directives, # comments and blank lines yield no rules.
        var parsed = FilterParser.Parse("""
            [Adblock Plus 2.0]
            ! Title: Testliste
            !#if env_firefox
            # a hosts comment

            ||ads.test^
            """);

        Assert.Equal(["||ads.test^"], parsed.Network.Select(r => r.Text));
        Assert.Empty(parsed.Cosmetic);
    }

    [Fact]
    public void Rules_the_engine_cannot_honour_are_dropped()
    {
        // All of these rules are dropped: redirects, popups, csp, removeparam, a negated
        // important, a type both required and excluded, a bare * with only a type, a regex that
        // does not compile, scriptlets, procedural and extended selectors, style injection and
        // HTML filters. Only the plain CSS :has rule and the last network rule survive.
        var parsed = FilterParser.Parse("""
            ||ads.test^$redirect=noop.js
            ||ads.test^$popup
            ||ads.test^$csp=script-src 'none'
            ||ads.test^$removeparam=utm
            ||ads.test^$~important
            ||ads.test^$script,~script
            *$image
            /(unclosed/
            ||kept.test^$script
            ##+js(set-constant, x, 1)
            site.test##+js(nowebrtc)
            site.test##div:has-text(Anzeige)
            site.test#?#div:-abp-has(.ad)
            site.test#$#body { color: red }
            site.test#%#//scriptlet('x')
            ##^script:has-text(ads)
            site.test##div:has(> .ad)
            """);

        Assert.Equal(["||kept.test^$script"], parsed.Network.Select(r => r.Text));
        Assert.Equal(["div:has(> .ad)"], parsed.Cosmetic.Select(c => c.Selector));
    }

    [Fact]
    public void Cosmetic_domains_exclusions_and_exceptions()
    {
        // A leading ~ excludes a domain and its subdomains. A #@# exception can be limited to some
        // domains and carry exclusions of its own. ###ad is ## followed by the selector #ad.
        var engine = FilterEngine.FromText("""
            site.test,~shop.site.test##.banner
            ~site.test##.generic
            ##.everywhere
            site.test,~blog.site.test#@#.everywhere
            ###ad
            """);

        // shop.site.test is excluded from .banner, and blog.site.test is excluded from the
        // exception, so .everywhere is hidden there.
        Assert.Equal([".banner", "#ad"], Hidden(engine, "https://news.site.test/"));
        Assert.Equal(["#ad"], Hidden(engine, "https://shop.site.test/"));
        Assert.Equal([".banner", ".everywhere", "#ad"], Hidden(engine, "https://blog.site.test/"));
        Assert.Equal([".generic", ".everywhere", "#ad"], Hidden(engine, "https://other.test/"));
    }

    [Fact]
    public void Hide_exceptions_switch_off_hiding_but_do_not_allow_the_page()
    {
        var engine = FilterEngine.FromText("""
            ##.generic
            a.test,b.test,c.test##.specific
            @@||a.test^$generichide
            @@||b.test^$specifichide
            @@||c.test^$elemhide
            @@||d.test^$document
            """);

        // $generichide drops generic selectors and reports GenericApplied as false; $specifichide
        // drops domain selectors, and $elemhide drops both.
        var a = engine.CosmeticFor("https://a.test/");
        Assert.Equal([".specific"], a.Selectors);
        Assert.False(a.GenericApplied);
        Assert.Equal([".generic"], Hidden(engine, "https://b.test/"));
        Assert.Empty(Hidden(engine, "https://c.test/"));
        // Hiding exceptions never allow the page itself; only the $document exception does, and it
        // also covers subdomains.
        Assert.All(["https://a.test/", "https://b.test/", "https://c.test/"], u => Assert.False(engine.IsPageAllowed(u)));
        Assert.True(engine.IsPageAllowed("https://www.d.test/x"));
    }
}
