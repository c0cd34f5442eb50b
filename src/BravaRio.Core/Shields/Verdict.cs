/*
 * Immutable result of a shield check: its kind plus an optional redirect, reason,
 * removed-parameter count and upgrade flag.
 */
namespace BravaRio.Core.Shields;

public readonly record struct Verdict(
    VerdictKind Kind,
    string RedirectUrl = null,
    string Reason = null,
    int ParamsRemoved = 0,
    bool Upgraded = false)
{
    public static readonly Verdict Allow = new Verdict(VerdictKind.Allow, null, null, 0, false);
}
