using ObnoTra.Models;
using ObnoTra.Services.Publish;

namespace ObnoTra.Services.Migrate;

/// <summary>Sunucudan sunucuya göç seçenekleri.</summary>
public sealed class MigrateOptions
{
    /// <summary>Hedefte aynı boyutta dosya zaten varsa atla.</summary>
    public bool SkipSameSize { get; set; } = true;
    /// <summary>Dosya zamanlarını koru.</summary>
    public bool PreserveTimes { get; set; } = true;
    /// <summary>Taşındıktan sonra her dosyayı doğrula — "taşındı" değil, "doğrulandı"</summary>
    public bool FullVerify { get; set; }
    /// <summary>Hariç tutma kuralları (.ciciignore biçimi)</summary>
    public GalnozoIgnore? Exclude { get; set; }
    /// <summary>Hedef dosya sistemi büyük/küçük harf duyarsızsa, yalnız BÜYÜK/küçük
    /// harfte ayrışan yollar aynı dosyaya düşer. Çağıran belirler.</summary>
    public bool DestCaseInsensitive { get; set; }

    /// <summary>
    /// These are the protocols whose destinations are treated as case-insensitive.
    /// </summary>
    public static bool IsCaseInsensitive(Protocol p) => p is Protocol.Http or Protocol.WebDav or Protocol.OneDrive;
}

public sealed class MigrateItem
{
    public required string Rel { get; init; }      // kaynak köke göre (/ ayraçlı)
    public long Size { get; init; }
    public DateTime? Modified { get; init; }
}

public sealed class MigratePlan
{
    public List<MigrateItem> Copy { get; } = [];
    public List<MigrateItem> Skip { get; } = [];
    /// <summary>
    /// Parents come before children, so each directory can be created in list order.
    /// </summary>
    public List<string> Dirs { get; } = [];        // oluşturulacak dizinler (üstten alta)
    public List<string> Warnings { get; } = [];
    /// <summary>
    /// The sum is recomputed on every access rather than cached.
    /// </summary>
    public long CopyBytes => Copy.Sum(i => i.Size);
}

public sealed class MigrateResult
{
    public int Copied, Skipped, Failed, Verified;
    public long Bytes;
    public List<string> Errors { get; } = [];
    public List<string> Mismatches { get; } = [];  // doğrulamada çıkan farklar
    /// <summary>
    /// Skipped files do not affect the outcome; any failure or verification mismatch does.
    /// </summary>
    public bool Ok => Failed == 0 && Mismatches.Count == 0;
}
