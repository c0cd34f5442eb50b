/*
 * Checks Domains against public suffix list rules: registrable domains, third-party tests and host
 * extraction from URLs.
 */
using BravaRio.Core.Filters;

namespace BravaRio.Core.Tests;

public class DomainsTests
{
    [Fact]
    public void Registrable_domain_and_third_party_follow_the_suffix_list()
    {
        Assert.Equal("example.co.uk", Domains.RegistrableDomain("a.sub.example.co.uk"));
        Assert.False(Domains.IsThirdParty("cdn.example.co.uk", "www.example.co.uk"));
        Assert.True(Domains.IsThirdParty("shop.co.uk", "example.co.uk"));
        // An empty first party never counts as third party.
        Assert.False(Domains.IsThirdParty("cdn.example.co.uk", ""));
    }

    [Theory]
    [InlineData("co.uk", "co.uk")]
    [InlineData("WWW.Example.COM.", "example.com")]
    [InlineData("a.b.c.ck", "b.c.ck")]
    [InlineData("a.www.ck", "www.ck")]
    [InlineData("a.b.xn--55qx5d.cn", "b.xn--55qx5d.cn")]
    [InlineData("shop.unbekannt", "shop.unbekannt")]
    [InlineData("192.168.0.1", "192.168.0.1")]
    [InlineData("localhost", "localhost")]
    public void Suffix_list_rules(string host, string registrable) =>
        Assert.Equal(registrable, Domains.RegistrableDomain(host));

    [Fact]
    public void Unicode_host_is_compared_in_punycode()
    {
        // Hosts come back in punycode; text that is not a URL gives an empty string.
        Assert.Equal("a.b.xn--55qx5d.cn", Domains.HostOf("https://a.b.公司.cn/x"));
        Assert.Equal("", Domains.HostOf("kein link"));
    }
}
