using System.Buffers;
using System.Security.Cryptography;

namespace ObnoTra.Services.Vault;

/// <summary>
/// FastCDC ilkesiyle içeriğe göre parça kesimi. Gizli gear tablosu HKDF-SHA256(anahtar)`den
/// türetilir.
/// Ortalama 1 MiB, 256 KiB asgari, 4 MiB azami.
/// </summary>
public static class Chunker
{
    public const int Min = 256 * 1024;
    public const int Avg = 1024 * 1024;
    public const int Max = 4 * 1024 * 1024;
    // Ortalama Avg için maske: k=log2(Avg) üst bit; normalleme için iki bit fazlası/eksiği.
    private const ulong MaskS = 0xFFFF_FC00_0000_0000UL; // boyut<Avg: daha zor
    private const ulong MaskL = 0xFFFF_C000_0000_0000UL; // boyut>=Avg: daha kolay

    /// <summary>Anahtardan (kasa veri anahtarından) türetilmiş gizli gear tablosu.</summary>
    public static ulong[] KeyedGear(byte[] key)
    {
        // The 2048 bytes fill 256 entries of 8 bytes each. Changing the key, the info string or
        // this layout moves every cut point, so existing chunks stop deduplicating.
        var seed = HKDF.Expand(HashAlgorithmName.SHA256, key, 2048,
            System.Text.Encoding.ASCII.GetBytes("obnotra-kasa-chunker-v1"));
        var t = new ulong[256];
        for (int i = 0; i < 256; i++) t[i] = BitConverter.ToUInt64(seed, i * 8);
        return t;
    }
    private static ulong[] MakeGear()
    {
        // xorshift64 ile sabit tablo — anahtarsız kullanım için öntanımlı.
        var t = new ulong[256]; ulong x = 0x9E3779B97F4A7C15UL;
        // Changing the seed or the shifts likewise moves all cut points for unkeyed use.
        for (int i = 0; i < 256; i++) { x ^= x << 13; x ^= x >> 7; x ^= x << 17; t[i] = x; }
        return t;
    }
    public static readonly ulong[] DefaultGear = MakeGear();

    /// <summary>Tek parça kes: buf içinde ilk sınır uzunluğu döner.</summary>
    public static int Cut(ReadOnlySpan<byte> buf, ulong[]? gear = null)
    {
        var gr = gear ?? DefaultGear;
        int n = buf.Length;
        // The search starts at Min, so a cut inside longer data is at least Min + 1 bytes and at
        // most Max.
        if (n <= Min) return n;
        if (n > Max) n = Max;
        int mid = Math.Min(Avg, n);
        ulong fp = 0;
        int i = Min;
        // The stricter 22-bit mask (about 1 in 4,194,304 per byte) applies before Avg, and the
        // looser 18-bit one (about 1 in 262,144) after it, pulling sizes toward Avg.
        for (; i < mid; i++) { fp = (fp << 1) + gr[buf[i]]; if ((fp & MaskS) == 0) return i + 1; }
        for (; i < n; i++) { fp = (fp << 1) + gr[buf[i]]; if ((fp & MaskL) == 0) return i + 1; }
        return n;
    }

    /// <summary>Akıştaki parçaları sırayla verir; her parça ayrı dizi (tembel).</summary>
    public static IEnumerable<byte[]> Split(Stream s, ulong[]? gear = null)
    {
        var buf = new byte[Max]; int len = 0; bool eof = false;
        while (true)
        {
            // The buffer is filled up to Max before each cut, so every cut is decided over the
            // full window unless the stream has ended.
            while (!eof && len < Max) { int r = s.Read(buf, len, Max - len); if (r == 0) eof = true; else len += r; }
            if (len == 0) yield break;
            int cut = eof && len <= Min ? len : Cut(buf.AsSpan(0, len), gear);
            // Each chunk is copied out because buf is reused; the remainder is shifted to the
            // front.
            yield return buf.AsSpan(0, cut).ToArray();
            Buffer.BlockCopy(buf, cut, buf, 0, len - cut);
            len -= cut;
        }
    }
}
