using System.Collections.Concurrent;

namespace BravaRio.Core.Filters;

// --- TypeMask ---------------------------------------------------------------

/// <summary>
/// Bitmask of AdBlock-style request types (the `$xhr`, `$image`, `$script`, ...
/// qualifiers in filter rules).
/// </summary>
[Flags]
public enum TypeMask
{
    None           = 0,
    Document       = 1 << 0,
    Subdocument    = 1 << 1,
    Stylesheet     = 1 << 2,
    Script         = 1 << 3,
    Image          = 1 << 4,
    Font           = 1 << 5,
    Media          = 1 << 6,
    Xhr            = 1 << 7,
    WebSocket      = 1 << 8,
    Ping           = 1 << 9,
    Object         = 1 << 10,
    Other          = 1 << 11,
    /// <summary>
    /// Bits 0 through 11, value 4095; raise the shift when adding a type at bit 12.
    /// </summary>
    All            = (1 << 12) - 1,
    /// <summary>
    /// Value 4094: every type except bit 0.
    /// </summary>
    AllButDocument = All & ~Document,
}
