namespace BravaRio.Core.Filters;

/// <summary>
/// Ergebnis einer Cosmetic-Abfrage: anzuwendende Selektoren und ob generische Regeln angewandt wurden.
/// </summary>
public sealed record CosmeticResult(IReadOnlyList<string> Selectors, bool GenericApplied)
{
    /// <summary>
    /// Shared instance with no selectors and GenericApplied false.
    /// </summary>
    public static readonly CosmeticResult Empty = new(Array.Empty<string>(), false);
}
