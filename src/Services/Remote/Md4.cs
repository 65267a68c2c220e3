/*
 * Computes an MD4 digest in one call. The input is copied into a zero-filled buffer padded per RFC
 * 1320, and each 64-byte block runs through three rounds of sixteen steps built from R1, R2 and
 * R3. The four state words are then written out little-endian. The padded copy and the message
 * words are wiped before returning.
 */
using System;
using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace ObnoTra.Services.Remote;

/// <summary>
/// MD4 (RFC 1320). .NET has no built-in MD4.
/// </summary>
internal static class Md4
{
    public static byte[] Hash(ReadOnlySpan<byte> data)
    {
        // The RFC 1320 initial register values, which also carry the running state from one block
        // to the next.
        uint a = 0x67452301, b = 0xEFCDAB89, c = 0x98BADCFE, d = 0x10325476;

        long bitLen = (long)data.Length * 8;
        // Pads so that the data, the 0x80 byte and the 8 length bytes fill a multiple of 64 bytes.
        // For example, 10 bytes gives padLen 46 and a 64-byte buffer, while 60 bytes gives padLen
        // 60 and a 128-byte buffer.
        int padLen = (data.Length % 64 < 56 ? 56 : 120) - (data.Length % 64);

        // The padded message may hold key material — zero it on exit,
        // and clear the message schedule as well.
        byte[] buf = new byte[data.Length + padLen + 8];
        try
        {
            data.CopyTo(buf);
            buf[data.Length] = 0x80;
            BinaryPrimitives.WriteInt64LittleEndian(buf.AsSpan(buf.Length - 8), bitLen);

            Span<uint> x = stackalloc uint[16];
            for (int off = 0; off < buf.Length; off += 64)
            {
                for (int i = 0; i < 16; i++)
                    x[i] = BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(off + i * 4, 4));

                // Saved for the feed-forward addition after the three rounds.
                uint aa = a, bb = b, cc = c, dd = d;

                foreach (int i in new[] { 0, 4, 8, 12 })
                {
                    a = R1(a, b, c, d, x[i + 0], 3); d = R1(d, a, b, c, x[i + 1], 7);
                    c = R1(c, d, a, b, x[i + 2], 11); b = R1(b, c, d, a, x[i + 3], 19);
                }
                foreach (int i in new[] { 0, 1, 2, 3 })
                {
                    a = R2(a, b, c, d, x[i + 0], 3); d = R2(d, a, b, c, x[i + 4], 5);
                    c = R2(c, d, a, b, x[i + 8], 9); b = R2(b, c, d, a, x[i + 12], 13);
                }
                foreach (int i in new[] { 0, 2, 1, 3 })
                {
                    a = R3(a, b, c, d, x[i + 0], 3); d = R3(d, a, b, c, x[i + 8], 9);
                    c = R3(c, d, a, b, x[i + 4], 11); b = R3(b, c, d, a, x[i + 12], 15);
                }

                a += aa; b += bb; c += cc; d += dd;
            }
            // Clears the stack copy of the last block's words; buf is wiped in finally even if an
            // exception escapes.
            x.Clear();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(buf);
        }

        var hash = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(0), a);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(4), b);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(8), c);
        BinaryPrimitives.WriteUInt32LittleEndian(hash.AsSpan(12), d);
        return hash;
    }

    private static uint R1(uint a, uint b, uint c, uint d, uint x, int s) => BitOperations.RotateLeft(a + ((b & c) | (~b & d)) + x, s);
    private static uint R2(uint a, uint b, uint c, uint d, uint x, int s) => BitOperations.RotateLeft(a + ((b & c) | (b & d) | (c & d)) + x + 0x5A827999, s);
    private static uint R3(uint a, uint b, uint c, uint d, uint x, int s) => BitOperations.RotateLeft(a + (b ^ c ^ d) + x + 0x6ED9EBA1, s);
}
