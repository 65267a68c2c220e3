/*
 * Holds the counters from one backup or two-way sync run and builds a one-line status summary,
 * adding the uncertain, pruned and archive parts only when those values are set.
 */
using System.IO;

namespace ObnoTra.Services;

/// <summary>Yedek/çift-yönlü eşitlemenin sonucu: sayaçlar ve durum çubuğu
/// için özet metni.</summary>
public sealed class BackupResult
{
    public int Files, Skipped, Failed;
    public int Uncertain;
    public long Bytes;
    public string? ArchivePath;
    public int Pruned;
    /// <summary>Gizlilik biti alınamadığında true.</summary>
    public bool HiddenUnknown;
    /// <summary>
    /// A run that copied no files counts as not ok even with zero failures.
    /// </summary>
    public bool Ok => Failed == 0 && Uncertain == 0 && Files > 0;
    /// <summary>
    /// Example: three files, one skipped, nothing else set, gives only the first formatted part.
    /// </summary>
    public string Summary => string.Format(L10n.T("{0} dosya ({1}), {2} atlandı, {3} hata"),
                                  Files, Format.Size(Bytes), Skipped, Failed)
                              + (Uncertain > 0
                                  ? string.Format(L10n.T(", {0} belirsiz (süzgeç kararı verilemedi) — yedek EKSİK"), Uncertain)
                                  : "")
                              + (Pruned > 0 ? $", {Pruned} eski yedek silindi" : "")
                              + (ArchivePath != null ? " → " + Path.GetFileName(ArchivePath) : "");
}
