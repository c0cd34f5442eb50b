namespace BravaRio.Core.Filters;

/// <summary>Result of a network check: block or allow + matching rule (for logging)</summary>
public readonly record struct FilterDecision(bool Block, NetworkRule? Rule)
{
    /// <summary>
    /// default means Block is false and Rule is null: allowed, with no matching rule to log.
    /// </summary>
    public static readonly FilterDecision Allow = default;
}
