/*
 * Reads a packed Chrome extension and unpacks it into a folder. Parse accepts a bare zip or a
 * CRX2/CRX3 file, cuts off the header and returns the zip bytes together with the public key and
 * the 32-letter ID where the header yields them. For CRX3 a small protobuf reader (ReadVarint,
 * SkipField, ReadBytesField) walks the header. ExtractTo then writes the entries below the target
 * folder, dropping a single wrapping folder found by CommonPrefix, and stores the key in
 * manifest.json so the unpacked extension keeps the package's ID.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BravaRio.Core.Extensions;

/// <summary>Die Datei ist keine gültige Chrome-Erweiterung.</summary>
public sealed class CrxFormatException : Exception
{
    public CrxFormatException(string message) : base(message) { }
}

/// <summary>Eine eingepackte Chrome-Erweiterung lesen und in einen Ordner auspacken.</summary>
/// <remarks>
/// Ein CRX ist ein Kopf mit dem Schlüssel, dahinter das Zip der Erweiterung. Eine
/// Zip-Datei ohne Kopf wird ebenfalls angenommen.
/// </remarks>
public static class Crx
{
    /// <summary>
    /// Matches the four magic bytes "Cr24" that start every CRX file.
    /// </summary>
    public static bool IsCrx(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[0] == (byte)'C' && data[1] == (byte)'r'
        && data[2] == (byte)'2' && data[3] == (byte)'4';

    /// <summary>
    /// Only the first two bytes "PK" are compared, but at least four bytes are required.
    /// </summary>
    public static bool IsZip(ReadOnlySpan<byte> data) =>
        data.Length >= 4 && data[0] == (byte)'P' && data[1] == (byte)'K';

    /// <summary>
    /// Zip is the bare archive; PublicKey and Id stay null for a plain zip, and PublicKey is also
    /// null when no CRX3 key matches the ID.
    /// </summary>
    public sealed record Package(byte[] Zip, byte[]? PublicKey, string? Id);

    /// <summary>Zerlegt eine CRX- oder Zip-Datei.</summary>
    public static Package Parse(byte[] data)
    {
        // The zip test runs first, so a file starting with "PK" is never read as CRX.
        if (IsZip(data))
            return new Package(data, null, null);
        if (!IsCrx(data))
            throw new CrxFormatException("Keine Chrome-Erweiterung (.crx/.zip)");
        // Sixteen bytes cover magic, version and the two CRX2 length fields; CRX3 reads only
        // twelve of them.
        if (data.Length < 16)
            throw new CrxFormatException("CRX-Datei ist zu kurz");

        // The format version is the 32-bit value right after the magic.
        uint version = BitConverter.ToUInt32(data, 4);
        switch (version)
        {
            case 2:
            {
                // CRX2 layout is magic, version, key length, signature length, then key, signature
                // and zip. A length of 2^31 or more turns negative in the cast and is rejected
                // below.
                int keyLen = (int)BitConverter.ToUInt32(data, 8);
                int sigLen = (int)BitConverter.ToUInt32(data, 12);
                // Summed as long so huge lengths cannot wrap around; e.g. keyLen 294 and sigLen
                // 256 put the zip at offset 566.
                long zipStart = 16L + keyLen + sigLen;
                if (keyLen < 0 || sigLen < 0 || zipStart > data.Length)
                    throw new CrxFormatException("CRX2-Kopf ist beschädigt");
                byte[] key = data.AsSpan(16, keyLen).ToArray();
                return new Package(data[(int)zipStart..], key, IdFromKey(key));
            }
            case 3:
            {
                // CRX3 has one length for a protobuf header, and the zip follows at 12 +
                // headerLen.
                int headerLen = (int)BitConverter.ToUInt32(data, 8);
                long zipStart = 12L + headerLen;
                if (headerLen < 0 || zipStart > data.Length)
                    throw new CrxFormatException("CRX3-Kopf ist beschädigt");
                var (key, id) = ParseCrx3Header(data.AsSpan(12, headerLen));
                // Ohne ID im Kopf folgt sie aus dem Schlüssel.
                return new Package(data[(int)zipStart..], key, id ?? (key is null ? null : IdFromKey(key)));
            }
            default:
                throw new CrxFormatException($"CRX-Version {version} wird nicht unterstützt");
        }
    }

    /// <summary>
    /// Chrome-ID eines öffentlichen Schlüssels: die ersten 16 Bytes seines SHA-256,
    /// je Halbbyte ein Buchstabe a–p.
    /// </summary>
    public static string IdFromKey(byte[] publicKey) => IdFromHash(SHA256.HashData(publicKey));

    private static string IdFromHash(ReadOnlySpan<byte> hash)
    {
        var sb = new StringBuilder(32);
        // Only the first 16 of the 32 hash bytes are used, two letters per byte.
        for (int i = 0; i < 16; i++)
        {
            // The high nibble then the low nibble map 0–15 onto 'a'–'p'; byte 0x3A gives "dk".
            sb.Append((char)('a' + (hash[i] >> 4)));
            sb.Append((char)('a' + (hash[i] & 0xF)));
        }
        return sb.ToString();
    }

    /// <summary>Chrome-ID (32 Buchstaben a–p).</summary>
    public static bool IsValidId(string? id) =>
        id is { Length: 32 } && id.All(c => c is >= 'a' and <= 'p');

    /// <summary>Chrome-ID aus einem Link des Chrome Web Store oder des Edge-Add-on-Shops oder der ID selbst.</summary>
    public static string? IdFromStoreInput(string input)
    {
        // A bare ID is accepted as well as a link, after trimming whitespace.
        string text = input.Trim();
        if (IsValidId(text))
            return text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri))
            return null;
        string host = uri.Host.ToLowerInvariant();
        // Links from any other host return null even if they contain a valid ID.
        if (host != "chromewebstore.google.com"
            && host != "chrome.google.com"
            && host != "microsoftedge.microsoft.com")
            return null;
        // "/detail/<name>/<id>" ist die Regel — die ID ist das letzte Stück des Pfads.
        foreach (string seg in uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Reverse())
            if (IsValidId(seg))
                return seg;
        return null;
    }

    /// <summary>
    /// Download-Link des Stores für die Erweiterung.
    /// </summary>
    public static string StoreDownloadUrl(string id, int chromiumMajor) =>
        $"https://clients2.google.com/service/update2/crx?response=redirect&prodversion={chromiumMajor}.0.0.0"
        + $"&acceptformat=crx2,crx3&x=id%3D{id}%26uc";

    /// <summary>
    /// In einen Ordner entpacken. Ein gemeinsamer übergeordneter Ordner im Zip
    /// wird per manifest.json ermittelt und weggelassen.
    /// </summary>
    public static void ExtractTo(Package package, string folder)
    {
        // The folder is created before GetFullPath so root is the absolute path every entry is
        // checked against.
        Directory.CreateDirectory(folder);
        string root = Path.GetFullPath(folder);
        using (var zip = new ZipArchive(new MemoryStream(package.Zip), ZipArchiveMode.Read))
        {
            // CommonPrefix is computed once over all entries and stripped from each name.
            string prefix = CommonPrefix(zip);
            foreach (ZipArchiveEntry entry in zip.Entries)
            {
                // Backslashes are turned into slashes so prefix removal and directory detection
                // work for archives written with either separator.
                string relative = entry.FullName.Replace('\\', '/');
                if (prefix.Length > 0)
                    relative = relative[prefix.Length..];
                // The wrapping folder's own entry becomes empty after stripping and is skipped.
                if (relative.Length == 0)
                    continue;
                string target = Path.GetFullPath(Path.Combine(root, relative));
                // A target must lie strictly inside root; a name such as "../x" that resolves
                // outside, or to root itself, aborts extraction with an exception.
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new CrxFormatException("Ungültiger Pfad im Paket: " + entry.FullName);
                // Names ending in '/' are directory entries and only create the folder.
                if (relative.EndsWith('/'))
                    Directory.CreateDirectory(target);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target, overwrite: true);
                }
            }
        }
        // Ohne "key" in der manifest.json legt der Browser eine andere ID als die der CRX.
        string manifestPath = Path.Combine(root, "manifest.json");
        // The check runs after extraction, so a package without a manifest leaves its files in the
        // folder before the exception.
        if (!File.Exists(manifestPath))
            throw new CrxFormatException("Das Paket enthält kein manifest.json");
        // Only packages that carried a key get it written; a plain zip leaves the manifest
        // untouched.
        if (package.PublicKey is { } key)
            WriteKey(manifestPath, key);
    }

    /// <summary>Präfix eines Pakets, dessen Einträge alle in einem Ordner mit manifest.json liegen; sonst leer.</summary>
    private static string CommonPrefix(ZipArchive zip)
    {
        // A top-level manifest.json means no folder is stripped.
        if (zip.Entries.Any(e => e.FullName.Equals("manifest.json", StringComparison.Ordinal)))
            return "";
        // Looks for a manifest exactly one folder deep, e.g. "ext/manifest.json" with one slash.
        ZipArchiveEntry? root = zip.Entries.FirstOrDefault(
            e => e.FullName.Replace('\\', '/').EndsWith("/manifest.json", StringComparison.Ordinal)
                 && e.FullName.Replace('\\', '/').Count(c => c == '/') == 1);
        if (root is null)
            return "";
        string normalized = root.FullName.Replace('\\', '/');
        string prefix = normalized[..^"manifest.json".Length];
        // The prefix ("ext/") is used only if every entry starts with it, so "ext/js/a.js"
        // extracts as "js/a.js"; any stray entry outside cancels stripping.
        return zip.Entries.All(e => e.FullName.Replace('\\', '/').StartsWith(prefix, StringComparison.Ordinal))
            ? prefix : "";
    }

    // Schreibt den Schlüssel in die manifest.json, sofern dort noch keiner steht.
    private static void WriteKey(string manifestPath, byte[] key)
    {
        try
        {
            // A leading byte-order mark is removed so the parser starts at the JSON text.
            string text = StripBom(File.ReadAllText(manifestPath));
            // Comments and trailing commas, which manifests may contain, are tolerated when
            // reading.
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            // A manifest whose root is not an object is left as it is.
            if (JsonNode.Parse(text, documentOptions: options) is not JsonObject manifest)
                return;
            // An existing key wins and the file is not rewritten.
            if (manifest.ContainsKey("key"))
                return;
            manifest["key"] = Convert.ToBase64String(key);
            // The rewrite is indented JSON, so any comments from the original file are lost.
            File.WriteAllText(manifestPath, manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (JsonException)
        {
        }
    }

    internal static string StripBom(string text) => text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;

    /// <summary>
    /// Liest aus einem CRX3-Kopf die Schlüssel (Felder 2 und 3) und die ID aus den
    /// signierten Kopfdaten (Feld 10000).
    /// </summary>
    private static (byte[]? Key, string? Id) ParseCrx3Header(ReadOnlySpan<byte> header)
    {
        List<byte[]> keys = [];
        byte[]? id = null;
        int pos = 0;
        while (pos < header.Length)
        {
            // A protobuf tag packs field number << 3 with the wire type in the low three bits;
            // field 10000 with type 2 arrives as varint 80002.
            ulong tag = ReadVarint(header, ref pos);
            int field = (int)(tag >> 3);
            int wire = (int)(tag & 7);
            // Only length-delimited fields (wire type 2) can hold keys or the ID; everything else
            // is skipped.
            if (wire != 2)
            {
                SkipField(header, ref pos, wire);
                continue;
            }
            // A length of 2^31 or more turns negative in the cast and is rejected by the next
            // check.
            int len = (int)ReadVarint(header, ref pos);
            if (len < 0 || len > header.Length - pos)
                throw new CrxFormatException("CRX3-Kopf ist beschädigt");
            ReadOnlySpan<byte> inner = header.Slice(pos, len);
            pos += len;
            // Fields 2 and 3 are nested messages whose field 1 holds a public key; several keys
            // may be collected.
            if (field is 2 or 3)
            {
                if (ReadBytesField(inner, 1) is { } key)
                    keys.Add(key);
            }
            else if (field == 10000)
                id = ReadBytesField(inner, 1);
        }
        // Without any key the header can still supply the ID if it is exactly 16 bytes.
        if (keys.Count == 0)
            return (null, id is { Length: 16 } ? IdFromHash(id) : null);
        // Die ID ist der Hash des passenden Schlüssels.
        if (id is { Length: 16 })
        {
            // The key whose SHA-256 starts with the 16 ID bytes is chosen; if none matches, the
            // key is dropped but the ID is kept.
            foreach (byte[] key in keys)
                if (SHA256.HashData(key)[..16].AsSpan().SequenceEqual(id))
                    return (key, IdFromHash(id));
            return (null, IdFromHash(id));
        }
        // Without a usable ID the first key decides both key and ID.
        return (keys[0], IdFromKey(keys[0]));
    }

    /// <summary>Bytes-Feld mit der gegebenen Feldnummer aus einer verschachtelten Nachricht.</summary>
    private static byte[]? ReadBytesField(ReadOnlySpan<byte> message, int wanted)
    {
        // Scans only the top level of the nested message and returns the first matching field,
        // copied out.
        int pos = 0;
        while (pos < message.Length)
        {
            ulong tag = ReadVarint(message, ref pos);
            int field = (int)(tag >> 3);
            int wire = (int)(tag & 7);
            if (wire != 2)
            {
                SkipField(message, ref pos, wire);
                continue;
            }
            int len = (int)ReadVarint(message, ref pos);
            if (len < 0 || len > message.Length - pos)
                throw new CrxFormatException("CRX3-Kopf ist beschädigt");
            if (field == wanted)
                return message.Slice(pos, len).ToArray();
            pos += len;
        }
        return null;
    }

    /// <summary>
    /// Reads a base-128 varint, low group first; bytes 0xAC 0x02 give 44 + 2·128 = 300.
    /// </summary>
    private static ulong ReadVarint(ReadOnlySpan<byte> data, ref int pos)
    {
        ulong value = 0;
        // Ten bytes cover 64 bits; an eleventh continuation byte, or running out of data, throws.
        for (int shift = 0; shift < 64; shift += 7)
        {
            if (pos >= data.Length)
                throw new CrxFormatException("CRX3-Kopf ist beschädigt");
            byte b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                return value;
        }
        throw new CrxFormatException("CRX3-Kopf ist beschädigt");
    }

    /// <summary>Ein unbekanntes Feld überspringen.</summary>
    private static void SkipField(ReadOnlySpan<byte> data, ref int pos, int wire)
    {
        // Wire type 0 is a varint, 1 a fixed 8-byte value and 5 a fixed 4-byte value; group types
        // 3 and 4 and unknown types throw.
        switch (wire)
        {
            case 0: ReadVarint(data, ref pos); break;
            case 1: pos += 8; break;
            case 5: pos += 4; break;
            default: throw new CrxFormatException("CRX3-Kopf ist beschädigt");
        }
        // Fixed-width skips move pos first, so overrunning the data is caught here.
        if (pos > data.Length)
            throw new CrxFormatException("CRX3-Kopf ist beschädigt");
    }
}
