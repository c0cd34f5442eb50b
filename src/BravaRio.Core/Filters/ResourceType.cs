namespace BravaRio.Core.Filters;

/// <summary>
/// Art einer Anfrage. Each value is the bit position of its <see cref="TypeMask"/> flag, which
/// NetworkRule.Matches relies on.
/// </summary>
public enum ResourceType
{
    Document    = 0,
    Subdocument = 1,
    Stylesheet  = 2,
    Script      = 3,
    Image       = 4,
    Font        = 5,
    Media       = 6,
    Xhr         = 7,
    WebSocket   = 8,
    Ping        = 9,
    Object      = 10,
    Other       = 11,
}
