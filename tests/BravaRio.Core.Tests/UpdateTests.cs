/*
 * Tests the update check: parsing a JSON release list into an update offer, ordering versions, and
 * verifying the list's ECDSA signature. Latest builds a one-entry list in the shape Evaluate
 * reads, and each test changes one field to see whether an offer still comes back. The signature
 * tests sign bytes with a fresh P-256 key. The last test swaps in a fake HTTP handler, so
 * FetchVerifiedAsync can be run without a network.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using BravaRio.Core.Updates;

namespace BravaRio.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// 64 hex digits, the length of a SHA-256 digest; the test below expects a shorter value to be
    /// refused.
    /// </summary>
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string Exe = "https://dl.test/BravaRio.exe";

    /// <summary>
    /// Serializes a list with one program whose exe entry has url, sha256 and size 42, the size the
    /// expected offer carries.
    /// </summary>
    private static string Latest(string version, string commit = "abc1234def", string url = Exe,
        string sha = Sha, string name = UpdateCheck.ProgramName) =>
        JsonSerializer.Serialize(new { programs = new[] { new { name, version, commit, files = new { exe = new { url, sha256 = sha, size = 42 } } } } });

    [Fact]
    public void Only_a_newer_build_is_offered()
    {
        // 1.4.9 is older than 1.5.0, so an offer is made and its label is just the version.
        Assert.Equal(new UpdateOffer("1.5.0", "abc1234def", "1.5.0", Exe, Sha, 42, null),
            UpdateCheck.Evaluate(Latest("1.5.0"), "1.4.9+1111111"));
        Assert.Null(UpdateCheck.Evaluate(Latest("1.5.0"), "1.5.0+abc1234"));
        // 1.10.0 counts as newer than 1.5.0, because parts are compared as numbers and not as
        // text.
        Assert.Null(UpdateCheck.Evaluate(Latest("1.5.0"), "1.10.0+abc1234"));
    }

    /// <summary>
    /// With equal versions, the offer depends on the commit after "+": a different commit gives
    /// "version (commit)". A suffix differing only after the dot gives the longer label. A local
    /// build with no commit gets no offer.
    /// </summary>
    [Theory]
    [InlineData("def5678", "1.5.0+abc1234", "1.5.0 (def5678)")]
    [InlineData("abc1234.2", "1.5.0+abc1234.1", "1.5.0 (abc1234, neue Icons)")]
    [InlineData("def5678", "1.5.0", null)]
    public void Same_version_counts_as_newer_only_for_another_known_commit(string commit, string local, string? label) =>
        Assert.Equal(label, UpdateCheck.Evaluate(Latest("1.5.0", commit), local)?.Label);

    [Fact]
    public void Incomplete_or_unsafe_entries_are_ignored()
    {
        // Entries are dropped for a plain-http URL, a malformed hash, a foreign program name or a
        // missing files block; the legacy name is still accepted.
        Assert.Null(UpdateCheck.Evaluate(Latest("2.0", url: "http://dl.test/BravaRio.exe"), "1.0"));
        Assert.Null(UpdateCheck.Evaluate(Latest("2.0", sha: "abc"), "1.0"));
        Assert.Null(UpdateCheck.Evaluate(Latest("2.0", name: "Anderes"), "1.0"));
        Assert.Null(UpdateCheck.Evaluate("""{"programs":[{"name":"BravaRio","version":"2.0"}]}""", "1.0"));
        Assert.NotNull(UpdateCheck.Evaluate(Latest("2.0", name: UpdateCheck.LegacyProgramName), "1.0"));
        // Programs may also be keyed by name. archive_url then wins over url, and an upper-case
        // hash comes back lower-cased.
        var byName = JsonSerializer.Serialize(new { programs = new Dictionary<string, object> { ["BravaRio"] = new
        {
            version = "2.0",
            files = new { exe = new { url = Exe, archive_url = "https://dl.test/a.zip", sha256 = Sha.ToUpperInvariant() } },
        } } });
        var offer = UpdateCheck.Evaluate(byName, "1.0");
        Assert.Equal(("https://dl.test/a.zip", Sha), (offer?.DownloadUrl, offer?.Sha256));
    }

    /// <summary>
    /// Missing parts count as zero. A pre-release sorts before its release, and beta sorts before
    /// rc.
    /// </summary>
    [Theory]
    [InlineData("1.2", "1.2.0", 0)]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.0-rc1", "1.0", -1)]
    [InlineData("1.0-beta", "1.0-rc", -1)]
    public void Version_order(string a, string b, int sign) =>
        Assert.Equal(sign, Math.Sign(UpdateCheck.CompareVersions(a, b)));

    [Fact]
    public void Manifest_signature_holds_only_for_the_signed_bytes_and_key()
    {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var pem = ecdsa.ExportSubjectPublicKeyInfoPem();
        var data = """{"programs":[]}"""u8.ToArray();
        var signature = Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        Assert.True(ManifestSignature.Verify(data, signature, pem));
        var changed = (byte[])data.Clone();
        // Flipping one bit of the signed bytes must break the check.
        changed[^2] ^= 1;
        Assert.False(ManifestSignature.Verify(changed, signature, pem));
        // Without an explicit key, the test key's signature must not verify.
        Assert.False(ManifestSignature.Verify(data, signature));
        var raw = Convert.ToBase64String(ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        // Only DER-encoded signatures are accepted; the same signature in fixed-field format
        // fails.
        Assert.False(ManifestSignature.Verify(data, raw, pem));
        Assert.False(ManifestSignature.Verify(data, "kein base64!", pem));
        Assert.False(ManifestSignature.Verify(data, "", pem));
    }

    /// <summary>
    /// Serves bodies by absolute URI and answers 404 for anything else, so a missing ".sig" can be
    /// simulated.
    /// </summary>
    private sealed class Files(Dictionary<string, string> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsoluteUri, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task Update_list_without_a_valid_signature_is_rejected()
    {
        const string url = "https://updates.test/latest.json";
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var foreign = Convert.ToBase64String(ecdsa.SignData("{}"u8, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        // No ".sig" entry, so the fetch fails with an "unsigned" message.
        using var unsigned = new HttpClient(new Files(new() { [url] = "{}" }));
        var ex = await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(unsigned, url));
        Assert.Contains("nicht signiert", ex.Message);
        // A signature from an unrelated key must be reported as invalid.
        using var forged = new HttpClient(new Files(new() { [url] = "{}", [url + ".sig"] = foreign }));
        ex = await Assert.ThrowsAsync<InvalidDataException>(() => ManifestSignature.FetchVerifiedAsync(forged, url));
        Assert.Contains("ungültig", ex.Message);
    }
}
