/*
 * Writes and reads the fixed 41-byte cleartext vault header. ToBytes places the magic, version
 * byte 1, the little-endian iteration count, the salt and the base nonce at fixed offsets, and
 * Read checks the magic, version and iteration range before slicing those fields back out.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BravaRio.Core.Profiles;

/// <summary>
/// Cleartext header of a vault file: Magic(8) + Version(1) + Iterations(4, little endian) + Salt(16) + Base nonce(12).
/// </summary>
public sealed record VaultHeader(int Iterations, byte[] Salt, byte[] BaseNonce)
{
    public static readonly byte[] Magic = "NEOWEBP1"u8.ToArray();
    public const int Size = 41;

    public byte[] ToBytes()
    {
        var b = new byte[Size];
        Magic.CopyTo(b, 0);
        b[8] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(9), Iterations);
        // Offsets: the salt fills bytes 13 to 28 and the nonce fills bytes 29 to 40, so the layout
        // expects a 16-byte Salt and a 12-byte BaseNonce.
        Salt.CopyTo(b, 13);
        BaseNonce.CopyTo(b, 29);
        return b;
    }

    public static VaultHeader Read(Stream s)
    {
        var b = new byte[Size];
        s.ReadExactly(b);
        if (!b.AsSpan(0, 8).SequenceEqual(Magic) || b[8] != 1)
            throw new InvalidDataException("Keine BravaRio-Profildatei");
        int iter = BinaryPrimitives.ReadInt32LittleEndian(b.AsSpan(9));
        // Iteration counts outside 10,000 to 50,000,000 are rejected here, before any key
        // derivation uses them.
        if (iter is < 10000 or > 50000000)
            throw new InvalidDataException("Ungültige Profildatei");
        return new VaultHeader(iter, b[13..29], b[29..]);
    }
}
