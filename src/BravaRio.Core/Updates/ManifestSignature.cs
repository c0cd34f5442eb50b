/*
 * Downloads an update manifest and its detached ".sig" file, checks the signature against an
 * embedded P-256 ECDSA public key, and returns the manifest text only when the check passes.
 * Verify reports empty, non-base64, out-of-range, wrongly keyed or cryptographically invalid input
 * as false instead of throwing. FetchVerifiedAsync turns a missing signature or a failed check
 * into InvalidDataException.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BravaRio.Core.Updates;

public static class ManifestSignature
{
    public const string PublicKeyPem = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPJYvDVCkzCIrQR1gN7REYnqaNv8k\nRwmFj/dQOAxkL28J4bBgIUfW/ArIh96Tz6eI7PdjQnpWec8yz4Vi6XSopw==\n-----END PUBLIC KEY-----";

    /// <summary>
    /// 8 MiB, or 8388608 bytes.
    /// </summary>
    private const long MaxManifestBytes = 8L * 1024 * 1024;

    public static bool Verify(ReadOnlySpan<byte> manifest, string signatureBase64, string publicKeyPem = PublicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(signatureBase64))
        {
            return false;
        }

        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(signatureBase64.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // A DER-encoded P-256 signature is at most 72 bytes, so these bounds reject clearly
        // malformed input before the key is imported.
        if (signature.Length < 8 || signature.Length > 80)
        {
            return false;
        }

        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // A PEM passed in for any key size other than 256 bits yields false and not a
            // verification attempt.
            if (ecdsa.KeySize != 256)
            {
                return false;
            }
            // Expects the DER sequence of (r, s), not the 64-byte raw concatenation, and hashes
            // the exact manifest bytes with SHA-256.
            return ecdsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public static async Task<string> FetchVerifiedAsync(HttpClient http, string url, CancellationToken ct = default)
    {
        byte[] manifest = await GetBytesAsync(http, url, ct).ConfigureAwait(false);

        string signature;
        try
        {
            // A non-success status on the ".sig" URL surfaces here through EnsureSuccessStatusCode
            // and is rethrown as an unsigned-manifest error. Failures while fetching the manifest
            // itself propagate unchanged.
            byte[] signatureBytes = await GetBytesAsync(http, url + ".sig", ct).ConfigureAwait(false);
            signature = Encoding.ASCII.GetString(signatureBytes);
        }
        catch (HttpRequestException ex)
        {
            throw new InvalidDataException("Die Update-Liste ist nicht signiert – Update abgelehnt.", ex);
        }

        // Checks the raw downloaded bytes before any text decoding, so exactly the bytes that were
        // signed are tested.
        if (!Verify(manifest, signature, PublicKeyPem))
        {
            throw new InvalidDataException("Die Signatur der Update-Liste ist ungültig – Update abgelehnt.");
        }

        return Encoding.UTF8.GetString(manifest);
    }

    private static async Task<byte[]> GetBytesAsync(HttpClient http, string url, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // Asks caches along the way to revalidate, so a stale manifest or signature is not served.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        using HttpResponseMessage response = await http.SendAsync(request, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        // Compares the declared Content-Length with the cap before the body is read.
        if (response.Content.Headers.ContentLength > MaxManifestBytes)
        {
            throw new InvalidDataException("Update-Liste zu groß.");
        }

        return await response.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
    }
}
