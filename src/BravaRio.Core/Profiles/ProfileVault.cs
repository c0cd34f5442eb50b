using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace BravaRio.Core.Profiles;

/// <summary>
/// Encrypted vault container:
/// [VaultHeader 41 bytes] then a stream of chunks: [plainLen int32 LE][ciphertext][tag 16].
/// The entire header (41 bytes) is Additional Authenticated Data. Each chunk has its own
/// nonce (base nonce XOR the chunk number in the last 8 bytes). Chunks are <=1 MiB, so
/// arbitrarily large profiles are processed streaming in 1 MiB increments.
/// </summary>
public static class ProfileVault
{
    /// <summary>
    /// Must stay within the 10,000..50,000,000 range that VaultHeader.Read accepts, or saved files
    /// can no longer be opened.
    /// </summary>
    public const int DefaultIterations = 600_000;
    private const int ChunkSize = 1 << 20;
    private const int TagSize = 16;

    public static byte[] DeriveKey(string password, VaultHeader header)
    {
        var pwb = Encoding.UTF8.GetBytes(password);
        try
        {
            // 32 bytes gives an AES-256 key for AesGcm.
            return Rfc2898DeriveBytes.Pbkdf2(pwb, header.Salt, header.Iterations, HashAlgorithmName.SHA256, 32);
        }
        catch (CryptographicException)
        {
            // FIPS policy on Windows rejects PBKDF2 — manually implement RFC 2898, the result is identical
            return Pbkdf2Sha256(pwb, header.Salt, header.Iterations, 32);
        }
    }

    /// <summary>PBKDF2-HMAC-SHA256 (RFC 2898 / PKCS#5), for systems where the platform KDF is restricted.</summary>
    internal static byte[] Pbkdf2Sha256(byte[] password, byte[] salt, int iterations, int length)
    {
        // HMAC keyed with the password. Each 32-byte output block i is T = U1 ^ U2 ^ ... ^ Un,
        // with U1 = HMAC(salt || i as big-endian int32) and Uk = HMAC(U(k-1)).
        using var hmac = new HMACSHA256(password);
        var output = new byte[length];
        var block = new byte[salt.Length + 4];
        salt.CopyTo(block, 0);
        Span<byte> u = stackalloc byte[32], t = stackalloc byte[32];
        int blockNo = 1;
        // A length of 32 needs one block. A length of 40 needs two blocks, taking 8 bytes from the
        // second.
        for (int off = 0; off < length; off += 32, blockNo++)
        {
            BinaryPrimitives.WriteInt32BigEndian(block.AsSpan(salt.Length), blockNo);
            hmac.TryComputeHash(block, u, out _);
            u.CopyTo(t);
            for (int i = 1; i < iterations; i++)
            {
                hmac.TryComputeHash(u, u, out _);
                for (int j = 0; j < 32; j++)
                    t[j] ^= u[j];
            }
            // Only the last block can be cut short.
            t[..Math.Min(32, length - off)].CopyTo(output.AsSpan(off));
        }
        return output;
    }

    /// <summary>New header with random salt and base nonce (no key derivation yet).</summary>
    public static VaultHeader NewHeader(int iterations = DefaultIterations)
        => new(iterations, RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(12));

    public static VaultHeader ReadHeader(string vaultFile)
    {
        using var fs = File.OpenRead(vaultFile);
        return VaultHeader.Read(fs);
    }

    /// <summary>Compresses the user directory as ZIP, encrypts it into the vault container. Write is atomic via a temp file → rename.</summary>
    public static void Save(string sourceDir, string vaultFile, byte[] key, VaultHeader header,
        Func<string, bool>? exclude = null)
    {
        exclude ??= IsExcluded;
        // The same key is reused across saves, so every file gets a fresh base nonce. Reusing a
        // key and nonce pair in GCM breaks confidentiality. The new nonce is part of the header
        // written below, so Open picks it up.
        header = header with { BaseNonce = RandomNumberGenerator.GetBytes(12) }; // new nonce for every save
        // Everything is written beside the target first. The existing vault is replaced only once
        // the new file is complete.
        string tmp = vaultFile + ".neu";
        using (var raw = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            // The header is stored in cleartext. The same 41 bytes also go into every chunk's AAD.
            byte[] head = header.ToBytes();
            raw.Write(head);
            using (var enc = new EncryptingStream(raw, key, header, head))
            using (var zip = new ZipArchive(enc, ZipArchiveMode.Create, leaveOpen: true))
            {
                if (Directory.Exists(sourceDir))
                    foreach (string file in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
                    {
                        // Entry names always use '/'. IsExcluded matches against this form.
                        string rel = Path.GetRelativePath(sourceDir, file).Replace('\\', '/');
                        if (exclude(rel)) continue;
                        try
                        {
                            // Sharing ReadWrite and Delete lets files still held open by a running
                            // browser be read.
                            using var src = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                            // Read whole before the entry is made: a read that fails midway skips the
                            // file instead of storing it cut short.
                            var data = new MemoryStream();
                            src.CopyTo(data);
                            data.Position = 0;
                            var entry = zip.CreateEntry(rel, CompressionLevel.Fastest);
                            entry.LastWriteTime = File.GetLastWriteTime(file);
                            using var dst = entry.Open();
                            data.CopyTo(dst);
                        }
                        catch (IOException) { } // file in use (lock/socket) — skip
                        catch (UnauthorizedAccessException) { }
                    }
            } // zip + stream must be closed/flushed before the final tag chunk is written
            // Forced to disk before the rename, so the file being replaced is never swapped for a
            // partially written one.
            raw.Flush(flushToDisk: true);
        }
        File.Move(tmp, vaultFile, overwrite: true);
    }

    /// <summary>Decrypts the container and unpacks it into the targetDir directory. Existing files are overwritten.</summary>
    public static void Open(string vaultFile, byte[] key, string targetDir)
    {
        using var raw = File.OpenRead(vaultFile);
        var header = VaultHeader.Read(raw);
        // Read accepts only version 1, and all fields round-trip, so this is byte-identical to the
        // file prefix and yields the same AAD.
        byte[] head = header.ToBytes();       // identical prefix in the file (read back successfully = correct)
        Directory.CreateDirectory(targetDir);
        // The trailing separator stops a sibling such as "<target>2/..." from passing the prefix
        // check.
        string basePath = Path.GetFullPath(targetDir) + Path.DirectorySeparatorChar;
        // The decrypted ZIP goes to a fixed-name temp file in the target directory (DeleteOnClose),
        // so every chunk tag is verified before anything is unpacked into the profile directory.
        using var plain = new FileStream(Path.Combine(targetDir, ".profil.zip.tmp"),
            FileMode.Create, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.DeleteOnClose);
        using (var dec = new DecryptingStream(raw, key, header, head))
            dec.CopyTo(plain);
        plain.Position = 0;
        // Wrong key/manipulation has already thrown VaultAuthenticationException in CopyTo — before the first write
        using var zip = new ZipArchive(plain, ZipArchiveMode.Read, leaveOpen: true);
        foreach (var entry in zip.Entries)
        {
            // Directory entries carry no data. Folders are created from the file paths instead.
            if (entry.FullName.EndsWith('/')) continue;
            string dest = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
            // Entries that resolve outside the target are skipped silently rather than failing the
            // whole open.
            if (!dest.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip protection
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using (var src = entry.Open())
            using (var dst = File.Create(dest))
                src.CopyTo(dst);
            // Restores the timestamp recorded in Save, once the file is closed so that no later
            // flush overwrites it.
            File.SetLastWriteTime(dest, entry.LastWriteTime.LocalDateTime);
        }
    }

    /// <summary>Tests whether the file can be decrypted with this key (reads the first chunk)</summary>
    public static bool CheckKey(string vaultFile, byte[] key)
    {
        using var raw = File.OpenRead(vaultFile);
        var header = VaultHeader.Read(raw);
        using var dec = new DecryptingStream(raw, key, header, header.ToBytes());
        try
        {
            // Reading one byte forces chunk 0 to be decrypted. A truncated file also throws
            // VaultAuthenticationException and so returns false.
            dec.ReadByte();
            return true;
        }
        catch (VaultAuthenticationException)
        {
            return false;
        }
    }

    /// <summary>Cache/temp exclusion (Chromium profile — conservative; bookmarks, settings, cookies and everything else are kept)</summary>
    public static readonly string[] DefaultExcludes =
    [
        "Cache/", "Code Cache/", "GPUCache/", "DawnCache/", "DawnGraphiteCache/", "DawnWebGPUCache/",
        "GrShaderCache/", "ShaderCache/", "GraphiteDawnCache/", "Crashpad/", "Service Worker/CacheStorage/",
        "Service Worker/ScriptCache/", "component_crx_cache/", "extensions_crx_cache/", "Safe Browsing/",
        "BrowserMetrics/", "blob_storage/", "LOCK", "lockfile", "SingletonLock", "debug.log", "chrome_debug.log", "cef.log",
    ];

    /// <summary>
    /// A pattern ending in '/' matches that folder at the root or at any depth. Other patterns
    /// match a whole file name. For example, "Default/Cache/data_0" and "Default/LOCK" are
    /// excluded, but "Default/Cookies" is kept.
    /// </summary>
    public static bool IsExcluded(string relativePath)
    {
        foreach (string ex in DefaultExcludes)
        {
            if (ex.EndsWith('/'))
            {
                if (relativePath.StartsWith(ex, StringComparison.OrdinalIgnoreCase)
                    || relativePath.Contains("/" + ex, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            else if (relativePath.Equals(ex, StringComparison.OrdinalIgnoreCase)
                     || relativePath.EndsWith("/" + ex, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// XORs the chunk index into the last 8 bytes, big endian. The first 4 bytes stay as they are.
    /// Index 0 gives the base nonce itself, and index 1 flips the lowest bit of the last byte.
    /// Distinct indexes therefore give distinct nonces within one file.
    /// </summary>
    private static byte[] Nonce(byte[] baseNonce, long index)
    {
        var n = (byte[])baseNonce.Clone();
        long tail = BinaryPrimitives.ReadInt64BigEndian(n.AsSpan(4));
        BinaryPrimitives.WriteInt64BigEndian(n.AsSpan(4), tail ^ index);
        return n;
    }

    /// <summary>
    /// 41 header bytes + 8-byte big-endian index + 1 final flag = 50 bytes. This binds each chunk
    /// to its file header and its position, so reordered, swapped or dropped chunks fail the tag
    /// check.
    /// </summary>
    private static byte[] Aad(byte[] head, long index, bool final)
    {
        var aad = new byte[head.Length + 9];
        head.CopyTo(aad, 0);
        BinaryPrimitives.WriteInt64BigEndian(aad.AsSpan(head.Length), index);
        aad[^1] = (byte)(final ? 1 : 0);
        return aad;
    }

    /// <summary>
    /// Write-only stream: buffers plaintext up to 1 MiB → one chunk per emission.
    /// Final chunk (shorter than 1 MiB, possibly empty) gets a distinct AAD flag → truncation is detected.
    /// </summary>
    private sealed class EncryptingStream : Stream
    {
        private readonly Stream _inner;
        private readonly VaultHeader _header;
        private readonly byte[] _head;
        private readonly AesGcm _gcm;
        private readonly byte[] _buf = new byte[ChunkSize];
        private int _fill;
        private long _index;
        private bool _closed;

        public EncryptingStream(Stream inner, byte[] key, VaultHeader header, byte[] head)
        {
            _inner = inner;
            _header = header;
            _head = head;
            _gcm = new AesGcm(key, TagSize);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> data)
        {
            while (data.Length > 0)
            {
                int take = Math.Min(data.Length, ChunkSize - _fill);
                data[..take].CopyTo(_buf.AsSpan(_fill));
                _fill += take;
                data = data[take..];
                // Chunks are emitted only when exactly full. Every non-final chunk therefore holds
                // exactly ChunkSize bytes, and the final chunk always holds fewer.
                if (_fill == ChunkSize)
                    EmitChunk(final: false);
            }
        }

        private void EmitChunk(bool final)
        {
            var ct = new byte[_fill];
            var tag = new byte[TagSize];
            _gcm.Encrypt(Nonce(_header.BaseNonce, _index), _buf.AsSpan(0, _fill), ct, tag, Aad(_head, _index, final));
            Span<byte> len = stackalloc byte[4];
            // The length prefix is not part of the AAD. A changed value misframes the ciphertext
            // and the tag check fails.
            BinaryPrimitives.WriteInt32LittleEndian(len, _fill);
            _inner.Write(len);
            _inner.Write(ct);
            _inner.Write(tag);
            _index++;
            _fill = 0;
        }

        public override void Flush() { }

        /// <summary>
        /// The final chunk is written here exactly once. This is why the ZipArchive must be
        /// disposed first: its central directory has to be inside the plaintext before the final
        /// flag. The inner stream is not disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                // Always written, even with 0 bytes. A file that ends after a non-final chunk is
                // therefore reported as incomplete.
                EmitChunk(final: true);
                _gcm.Dispose();
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>Read-only stream: reads and verifies chunks on demand (up to 1 MiB of plaintext in memory at a time).</summary>
    private sealed class DecryptingStream : Stream
    {
        private readonly Stream _inner;
        private readonly VaultHeader _header;
        private readonly byte[] _head;
        private readonly AesGcm _gcm;
        private byte[] _plain = [];
        private int _pos;
        private long _index;
        private bool _final;

        public DecryptingStream(Stream inner, byte[] key, VaultHeader header, byte[] head)
        {
            _inner = inner;
            _header = header;
            _head = head;
            _gcm = new AesGcm(key, TagSize);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> dest)
        {
            // An empty final chunk also ends the stream with 0.
            if (_pos == _plain.Length)
            {
                if (_final)
                    return 0;
                NextChunk();
                if (_plain.Length == 0)
                    return 0;
            }
            // Returns at most what is left of the current chunk, so callers may get short reads.
            int n = Math.Min(dest.Length, _plain.Length - _pos);
            _plain.AsSpan(_pos, n).CopyTo(dest);
            _pos += n;
            return n;
        }

        private void NextChunk()
        {
            Span<byte> len = stackalloc byte[4];
            try
            {
                _inner.ReadExactly(len);
            }
            catch (EndOfStreamException)
            {
                throw new VaultAuthenticationException("Profildatei ist unvollständig");
            }
            int plainLen = BinaryPrimitives.ReadInt32LittleEndian(len);
            // Bounds the length before allocating, so a corrupt prefix cannot force a huge buffer.
            // A length of 0 is valid: it is the empty final chunk.
            if (plainLen is < 0 or > ChunkSize)
                throw new VaultAuthenticationException("Profildatei ist beschädigt");

            var ct = new byte[plainLen];
            var tag = new byte[TagSize];
            try
            {
                _inner.ReadExactly(ct);
                _inner.ReadExactly(tag);
            }
            catch (EndOfStreamException)
            {
                throw new VaultAuthenticationException("Profildatei ist unvollständig");
            }

            var plain = new byte[plainLen];
            var nonce = Nonce(_header.BaseNonce, _index);
            // Can only tell afterwards whether the chunk was the last one — try both flag values
            var ok = TryDecrypt(nonce, ct, tag, plain, Aad(_head, _index, false))
                 || (TryDecrypt(nonce, ct, tag, plain, Aad(_head, _index, true)) && (_final = true));
            if (!ok)
                throw new VaultAuthenticationException(
                    _index == 0 ? "Passwort falsch" : "Profildatei ist beschädigt oder manipuliert");
            _index++;
            _plain = plain;
            _pos = 0;
        }

        private bool TryDecrypt(byte[] nonce, byte[] cipher, byte[] tag, byte[] plain, byte[] aad)
        {
            try
            {
                _gcm.Decrypt(nonce, cipher, tag, plain, aad);
                return true;
            }
            catch (AuthenticationTagMismatchException)
            {
                return false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _gcm.Dispose();
            base.Dispose(disposing);
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
