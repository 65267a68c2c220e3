using System.Text.Json.Serialization;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Canlı yükleme (klasör izleme) seçenekleri: alt klasörler, silmelerin yansıtılması,
/// başlangıç eşitlemesi ve toplu değişiklik eşiği.
/// </summary>
public sealed record WatchOptions(bool Subdirs, bool MirrorDeletes, string InitialSync, int FloodThreshold)
{
    /// <summary>
    /// These are the only accepted initial sync values. The flood threshold is clamped, e.g. 0
    /// becomes 1 and 5000000 becomes 1000000.
    /// </summary>
    public static readonly string[] InitialSyncValues = ["None", "Upload", "Mirror"];

    /// <summary>Ayarlardan seçenekleri okur; geçersiz başlangıç eşitlemesi "None", eşik 1..1000000 aralığına çekilir.</summary>
    public static WatchOptions From(Settings s) =>
        new(s.WatchSubdirs,
            s.WatchMirrorDeletes,
            Models.OptionValues.Normalize(s.WatchInitialSync, InitialSyncValues) ?? "None",
            Math.Clamp(s.WatchFloodThreshold, 1, 1000000));
}

/// <summary>İzleme planı: yüklenecek dosyalar, oluşturulacak klasörler ve silinecek uzak yollar.</summary>
public sealed class WatchPlan
{
    /// <summary>Atlanan girdi sayısı.</summary>
    public int Skipped { get; set; }
    /// <summary>Tarama sırasında okunamayan girdi sayısı.</summary>
    public int ScanErrors { get; set; }
    /// <summary>Engellenen işlem sayısı.</summary>
    public int Blocked { get; set; }
    /// <summary>Silmeden etkilenen girdi sayısı; null ise silme listesinin uzunluğu kullanılır.</summary>
    public int? DeleteAffected { get; set; }
    /// <summary>Silme sayısı.</summary>
    public int DeleteCount => DeleteAffected ?? Deletes.Count;
    /// <summary>Toplam işlem sayısı.</summary>
    public int Total => UploadFiles.Count + MakeDirs.Count + DeleteCount;
    /// <summary>Yapılacak işlem yoksa true.</summary>
    public bool IsEmpty => Total == 0;

    /// <summary>
    /// Uploads are shown by file name only, while deletes are shown as full remote paths.
    /// </summary>
    public List<string> UploadFiles { get; } = [];
    public List<string> MakeDirs { get; } = [];
    public List<string> Deletes { get; } = [];

    /// <summary>Planın kısa özeti: sayılar, ardından silmeler ve yüklemeler (en çok <paramref name="max"/> satır).</summary>
    public string Summary(int max = 12)
    {
        var lines = new List<string>();
        // The delete figure uses DeleteCount, which can exceed the listed deletes when
        // DeleteAffected is set.
        lines.Add(string.Format(L10n.T("{0} yükleme, {1} klasör, {2} silme"), UploadFiles.Count, MakeDirs.Count, DeleteCount));
        // Deletes come first, so they take priority over uploads within the max line budget.
        foreach (var d in Deletes.Take(max))
            lines.Add("  − " + d);
        // Uploads fill only the lines left after deletes. With max 12 and 5 deletes, 7 uploads are
        // shown. With 15 deletes, none are shown.
        foreach (var f in UploadFiles.Take(Math.Max(0, max - Deletes.Count)))
            lines.Add("  ↑ " + Path.GetFileName(f));
        // The header line is not counted in max, so the summary can run to max + 2 lines.
        if (Total > max)
            lines.Add("  …");
        return string.Join("\n", lines);
    }
}
