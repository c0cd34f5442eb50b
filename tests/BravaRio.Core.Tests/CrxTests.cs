/*
 * Builds CRX2, CRX3 and plain zip packages in memory, with the protobuf header fields encoded by
 * hand. Each test checks what Crx.Parse reads from them and what Crx.ExtractTo writes into a
 * temporary folder that Dispose deletes. The cases cover key and id checks, the key added to the
 * manifest, a stripped top folder, entries that leave the target, store links and malformed input.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using BravaRio.Core.Extensions;

namespace BravaRio.Core.Tests;

public sealed class CrxTests : IDisposable
{
    private const string Manifest = """{"name":"Test","manifest_version":3}""";
    private const string StoreId = "aaaabbbbccccddddeeeeffffgggghhhh";
    private readonly string _dir = Directory.CreateTempSubdirectory("brava-crx").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        // The archive is disposed before ToArray because disposing writes the zip's central
        // directory; leaveOpen keeps the stream open past that point.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
            {
                using var w = new StreamWriter(zip.CreateEntry(name).Open());
                w.Write(text);
            }
        return ms.ToArray();
    }

    private static IEnumerable<byte> Varint(ulong v)
    {
        // Base-128 varint as protobuf writes it, low seven bits first with the high bit set on all
        // but the last byte: 300 gives 0xAC then 0x02.
        for (; v >= 0x80; v >>= 7) yield return (byte)(v | 0x80);
        yield return (byte)v;
    }

    /// <summary>A length-delimited protobuf field.</summary>
    private static byte[] Field(int number, byte[] value) =>
        [.. Varint((ulong)number << 3 | 2), .. Varint((ulong)value.Length), .. value];

    /// <summary>CRX3: field 2 AsymmetricKeyProof { 1: key }, field 10000 SignedData { 1: crx id }.</summary>
    private static byte[] Crx3(byte[] key, byte[] crxId, byte[] zip)
    {
        // Field 10000 has tag 10000 << 3 | 2 = 80002, which the varint spells as the three bytes
        // 0x82 0xF1 0x04.
        byte[] header = [.. Field(2, Field(1, key)), .. Field(10000, Field(1, crxId))];
        return [.. "Cr24"u8, .. BitConverter.GetBytes(3u), .. BitConverter.GetBytes((uint)header.Length), .. header, .. zip];
    }

    private static string IdOf(byte[] key) =>
        string.Concat(SHA256.HashData(key)[..16].Select(b => $"{(char)('a' + (b >> 4))}{(char)('a' + (b & 15))}"));

    private static byte[] NewKey()
    {
        using var rsa = RSA.Create(2048);
        return rsa.ExportSubjectPublicKeyInfo();
    }

    [Fact]
    public void Crx3_gives_its_id_and_its_key_goes_into_the_manifest()
    {
        var key = NewKey();
        var package = Crx.Parse(Crx3(key, SHA256.HashData(key)[..16], Zip(("manifest.json", Manifest), ("js/bg.js", "1"))));

        Assert.Equal(IdOf(key), package.Id);
        Crx.ExtractTo(package, _dir);
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "manifest.json")))!;
        // The manifest has no key of its own, so extraction adds the package's key in base64.
        Assert.Equal(Convert.ToBase64String(key), (string?)manifest["key"]);
        Assert.Equal("Test", (string?)manifest["name"]);
        Assert.Equal("1", File.ReadAllText(Path.Combine(_dir, "js", "bg.js")));
    }

    [Fact]
    public void Bare_zip_with_one_top_folder_is_unpacked_without_key_or_id()
    {
        var package = Crx.Parse(Zip(("ext/manifest.json", Manifest), ("ext/a.js", "x")));

        Assert.Equal((null, null), (package.Id, package.PublicKey));
        Crx.ExtractTo(package, _dir);
        // Without a key nothing is added, and the manifest comes out unchanged from under the one
        // top folder.
        Assert.Equal(Manifest, File.ReadAllText(Path.Combine(_dir, "manifest.json")));
        Assert.True(File.Exists(Path.Combine(_dir, "a.js")));
    }

    [Theory]
    [InlineData("../evil.js")]
    [InlineData("../ext2/evil.js")]
    public void Entry_outside_the_folder_is_refused(string entry)
    {
        var package = Crx.Parse(Zip(("manifest.json", Manifest), (entry, "x")));
        // The second entry lands in the sibling folder ext2, whose path begins with the target
        // path ext as a string; it must still count as outside.
        Assert.Throws<CrxFormatException>(() => Crx.ExtractTo(package, Path.Combine(_dir, "ext")));
        Assert.Empty(Directory.GetFiles(_dir, "evil.js", SearchOption.AllDirectories));
    }

    [Theory]
    [InlineData("https://chromewebstore.google.com/detail/name/" + StoreId, true)]
    [InlineData("  " + StoreId + " ", true)]
    [InlineData("https://evil.test/detail/name/" + StoreId, false)]
    [InlineData("https://chromewebstore.google.com/detail/name", false)]
    public void Store_link_gives_the_id(string input, bool found) =>
        Assert.Equal(found ? StoreId : null, Crx.IdFromStoreInput(input));

    [Fact]
    public void Crx2_takes_its_id_from_the_key_and_a_key_in_the_manifest_stays()
    {
        var key = NewKey();
        const string own = "{ // eigener Schlüssel\n \"key\": \"eigen\", }";
        // CRX2 layout: magic, version 2, key length, signature length 3, the key, three signature
        // bytes, then the zip.
        byte[] data = [.. "Cr24"u8, .. BitConverter.GetBytes(2u), .. BitConverter.GetBytes((uint)key.Length),
            .. BitConverter.GetBytes(3u), .. key, 1, 2, 3, .. Zip(("manifest.json", own))];

        var package = Crx.Parse(data);
        Assert.Equal(IdOf(key), package.Id);
        Crx.ExtractTo(package, _dir);
        // The manifest is not strict JSON, with a comment and a trailing comma, and already has a
        // key; it is written back byte for byte.
        Assert.Equal(own, File.ReadAllText(Path.Combine(_dir, "manifest.json")));
    }

    [Fact]
    public void Crx3_whose_id_is_not_its_keys_hash_keeps_the_id_but_no_key()
    {
        // Sixteen zero bytes map to 32 letters a; since that is not the key's hash, the id stays
        // and the key is dropped.
        var package = Crx.Parse(Crx3(NewKey(), new byte[16], Zip(("manifest.json", Manifest))));
        Assert.Null(package.PublicKey);
        Assert.Equal(new string('a', 32), package.Id);
    }

    [Fact]
    public void Broken_or_foreign_files_are_refused()
    {
        byte[] Head(uint version, uint length, params byte[] rest) =>
            [.. "Cr24"u8, .. BitConverter.GetBytes(version), .. BitConverter.GetBytes(length), .. rest];

        Assert.Throws<CrxFormatException>(() => Crx.Parse("GIF89a-kein-Paket"u8.ToArray()));
        Assert.Throws<CrxFormatException>(() => Crx.Parse(Head(3, 0)));
        Assert.Throws<CrxFormatException>(() => Crx.Parse(Head(4, 0, 0, 0, 0, 0)));
        Assert.Throws<CrxFormatException>(() => Crx.Parse(Head(3, 100, 0, 0, 0, 0)));
        // A key proof that claims five bytes where only one follows.
        Assert.Throws<CrxFormatException>(() => Crx.Parse(Head(3, 3, 0x12, 0x05, 0x0A, 0, 0, 0, 0)));
        // A zip without manifest.json still parses; only extraction refuses it.
        var noManifest = Crx.Parse(Zip(("liesmich.txt", "x")));
        Assert.Throws<CrxFormatException>(() => Crx.ExtractTo(noManifest, _dir));
    }
}
