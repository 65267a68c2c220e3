using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Seçili öğeler için izin (chmod) isteği. Dosyalar ve klasörler ayrı izin alabilir;
/// Recursive alt öğelere de uygulanır.</summary>
public sealed record ChmodRequest(int? FileMode, int? DirMode, bool Recursive)
{
    /// <summary>Tek izin — dosya ve klasöre aynı mod, özyinelemesiz.</summary>
    public static ChmodRequest Single(int mode) => new(mode, mode, false);
}

/// <summary>
/// This is a snapshot of the running counters plus the item being processed.
/// </summary>
public readonly record struct ChmodProgress(int Changed, int Failed, int Skipped, string Current);

/// <summary>İzin değiştirme sonucu: sayaçlar, hatalar, atlanan notları ve özet metni.</summary>
public sealed class ChmodResult
{
    /// <summary>
    /// Summary reads these counters directly. After a cancel they still show the work done so far.
    /// </summary>
    public int Changed;
    public int Failed;
    public int Skipped;
    public bool Cancelled;
    public List<string> Errors { get; } = new();
    public List<string> SkippedNotes { get; } = new();
    /// <summary>
    /// The cancel prefix is added only when Cancelled is set, and the counts follow either way.
    /// </summary>
    public string Summary() => (Cancelled ? L10n.T("İPTAL EDİLDİ — ") : "") +
        string.Format(L10n.T("{0} öğenin izni değişti, {1} hata, {2} atlandı."), Changed, Failed, Skipped);
}
