namespace BravaRio.Core.Filters;

/// <summary>
/// Teile einer URL, ohne <see cref="System.Uri"/>.
/// </summary>
internal static class UrlParts
{
    /// <summary>
    /// Range des Hosts in der URL — ohne Scheme, Port und IPv6-Klammern. Mangels
    /// Scheme <c>(0, 0)</c>.
    /// </summary>
    public static (int Start, int End) HostRange(string url)
    {
        int schemeEnd = url.IndexOf("://", StringComparison.Ordinal);
        if (schemeEnd < 0)
            return (0, 0);
        int start = schemeEnd + 3;
        int end = start;
        while (end < url.Length && url[end] is not ('/' or '?' or '#'))
            end++;
        int at = url.LastIndexOf('@', end - 1, end - start);
        if (at >= 0)
            start = at + 1;
        int endsHost = end;
        // Colons inside the brackets belong to the address, not a port. Here the range runs up to
        // and including ']'.
        if (start < end && url[start] == '[')
        {
            int close = url.IndexOf(']', start, end - start);
            if (close > 0)
                endsHost = close + 1;
        }
        else
        {
            // For a plain host, the first colon starts the port and ends the host.
            int colon = url.IndexOf(':', start, end - start);
            if (colon >= 0)
                endsHost = colon;
        }
        return (start, endsHost);
    }

    /// <summary>
    /// Trennzeichen im Sinne von Adblock Plus: alles außer Buchstabe, Ziffer und
    /// <c>% - . _</c> — im .NET-String aber <i>nicht das Ende</i>.
    /// </summary>
    public static bool IsSeparator(char c) =>
        !(char.IsAsciiLetterOrDigit(c) || c is '%' or '-' or '.' or '_');

    /// <summary>Buchstabe, Ziffer oder <c>%</c>.</summary>
    public static bool IsTokenChar(char c) => char.IsAsciiLetterOrDigit(c) || c == '%';
}
