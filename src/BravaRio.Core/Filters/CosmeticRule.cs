namespace BravaRio.Core.Filters;

/// <summary>Eine Ausblenderegel (<c>##</c>) oder ihre Ausnahme (<c>#@#</c>).</summary>
public sealed class CosmeticRule
{
    public CosmeticRule(string selector, bool exception, string[]? includeDomains, string[]? excludeDomains)
    {
        Selector = selector;
        Exception = exception;
        IncludeDomains = includeDomains;
        ExcludeDomains = excludeDomains;
    }

    public string Selector { get; }
    public bool Exception { get; }
    /// <summary>Null means the rule is generic and applies on every page.</summary>
    public string[]? IncludeDomains { get; }
    public string[]? ExcludeDomains { get; }
}
