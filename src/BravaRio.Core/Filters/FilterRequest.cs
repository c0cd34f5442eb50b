namespace BravaRio.Core.Filters;

/// <summary>Eine zu prüfende Anfrage: Adresse, Seite, Art und die daraus abgeleiteten Teile.</summary>
public sealed class FilterRequest
{
    public FilterRequest(string url, string pageUrl, ResourceType type)
    {
        Url = url;
        UrlLower = url.ToLowerInvariant();
        Type = type;
        (HostStart, HostEnd) = UrlParts.HostRange(UrlLower);
        Host = Domains.Normalize(UrlLower[HostStart..HostEnd]);
        var (ps, pe) = UrlParts.HostRange(pageUrl);
        PageHost = Domains.Normalize(pageUrl[ps..pe]);
        ThirdParty = Domains.IsThirdParty(Host, PageHost);
    }

    public string Url { get; }
    public string UrlLower { get; }
    public ResourceType Type { get; }
    public string Host { get; }
    /// <summary>Range of the host in <see cref="UrlLower"/>, as NetworkRule's domain anchor walks it.</summary>
    public int HostStart { get; }
    public int HostEnd { get; }
    public string PageHost { get; }
    public bool ThirdParty { get; }
}
