using System.Net;
using BravaRio.Core.Filters;

namespace BravaRio.Core.Shields;

/// <summary>
/// Cookie handling applied by the shields.
/// </summary>
public enum CookieMode
{
    /// <summary>
    /// Zero, so an unset CookieMode blocks third-party cookies.
    /// </summary>
    BlockThirdParty = 0,
    BlockAll        = 1,
    AllowAll        = 2,
}

/// <summary>
/// Tracker blocking level applied by the shields.
/// </summary>
public enum TrackerMode
{
    /// <summary>
    /// Unset TrackerMode means Off.
    /// </summary>
    Off        = 0,
    Standard   = 1,
    Aggressive = 2,
}

/// <summary>
/// Outcome of evaluating a request.
/// </summary>
public enum VerdictKind
{
    /// <summary>
    /// Default verdict is Allow.
    /// </summary>
    Allow    = 0,
    Block    = 1,
    Redirect = 2,
}
