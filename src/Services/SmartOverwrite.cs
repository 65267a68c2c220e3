/*
 * Picks the overwrite rule for a file that exists at both the source and the target, using the
 * sizes and timestamps in Facts and the Smart* settings; Reason builds the matching short text for
 * the UI. Decide compares sizes within ResumeToleranceBytes, while Reason compares them exactly.
 */
namespace ObnoTra.Services;

/// <summary>
/// Akıllı çakışma çözümü: karar tablosu (uygulamak + test için saf mantık).
/// </summary>
public static class SmartOverwrite
{
    /// <summary>Uzak servisler tarihi 1-2 sn yuvarlar; aynı kabulü kopyalamaya da ver.</summary>
    public static bool SameTime(DateTime a, DateTime b) => Math.Abs((a - b).TotalSeconds) <= 2;

    /// <summary>
    /// The checks run in order and the first match wins: zero-byte target, unknown size, clearly
    /// smaller target, equal within tolerance, otherwise different size.
    /// </summary>
    public static OverwriteRule Decide(Settings s, Facts f)
    {
        if (s.OverwriteIgnoreZeroByte && f.DstSize == 0 && f.SrcSize > 0)
            return OverwriteRule.Overwrite;
        // A negative size means the size is unknown, so the user is asked.
        if (f.SrcSize < 0 || f.DstSize < 0)
            return OverwriteRule.Ask;

        // Tolerance is clamped to zero. With tol 1024 and source 10000, a 8000-byte target is
        // below 8976 and counts as smaller.
        int tol = Math.Max(0, s.ResumeToleranceBytes);
        if (f.DstSize < f.SrcSize - tol)
        {
            // A Resume choice turns into Overwrite when the smaller target is also more than 2
            // seconds older than the source.
            var r = Clean(s.SmartDestSmaller);
            // yarım-kopya değil: hedef daha KÜÇÜK ve tarihi kaynaktan eski (atlanmış kalıntı)
            if (r == OverwriteRule.Resume && f.SrcTime is { } ts && f.DstTime is { } tt
                && tt < ts && !SameTime(ts, tt))
                return OverwriteRule.Overwrite;
            return r;
        }
        // Targets larger by no more than tol also land here. For example, a 10500-byte target
        // counts as the same size as a 10000-byte source when tol is 1024.
        if (Math.Abs(f.DstSize - f.SrcSize) <= tol)
        {
            if (f.SrcTime is { } ss && f.DstTime is { } dd)
            {
                if (SameTime(ss, dd)) return Clean(s.SmartSameSizeSameTime);
                return Clean(dd > ss ? s.SmartSameSizeDestNewer : s.SmartSameSizeSourceNewer);
            }
            return Clean(s.SmartSameSizeUnknownTime);
        }
        return Clean(s.SmartDifferentSize);
    }

    /// <summary>Akıllı→Sor (döngü yok).</summary>
    private static OverwriteRule Clean(OverwriteRule r) => r == OverwriteRule.Smart ? OverwriteRule.Ask : r;

    /// <summary>UI için kısa insan-okur gerekçe (EN/TR'ye çevrilir).</summary>
    public static string Reason(Facts f)
    {
        if (f.DstSize == 0 && f.SrcSize > 0) return "hedef 0 bayt";
        if (f.SrcSize < 0 || f.DstSize < 0) return "boyut bilinmiyor";
        if (f.DstSize < f.SrcSize)
            return f.SrcTime is { } s && f.DstTime is { } d && d < s && !SameTime(s, d)
                ? L10n.T("hedef daha küçük ve kaynaktan eski (yarım kopya değil)")
                : L10n.T("hedef daha küçük");
        if (f.DstSize == f.SrcSize)
            return f.SrcTime is { } ss && f.DstTime is { } dd
                ? (!SameTime(ss, dd) ? L10n.T(dd > ss ? "aynı boyut, hedef daha yeni" : "aynı boyut, kaynak daha yeni")
                   : L10n.T("aynı boyut ve tarih"))
                : L10n.T("aynı boyut, tarih bilinmiyor");
        return L10n.T("boyut farklı");
    }

    /// <summary>
    /// A negative size stands for unknown, as does a null time.
    /// </summary>
    public sealed record Facts(long SrcSize, long DstSize, DateTime? SrcTime, DateTime? DstTime);
}
