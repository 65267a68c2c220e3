namespace ObnoTra.Services.Vault;

/// <summary>One file or folder a source offers; Rel uses '/' whatever the source.</summary>
public sealed class SourceItem
{
    public string Rel { get; init; } = "";
    public bool IsDir { get; init; }
    public long Size { get; init; }
    public DateTime MtimeUtc { get; init; }   // default = bilinmiyor
}

/// <summary>Saklama kuralı: her kural 0 ise kapalı. Seçimi Vault.SelectForget yapar.</summary>
public sealed class RetentionPolicy
{
    public int Last { get; init; }
    public int Daily { get; init; }
    public int Weekly { get; init; }
    public int Monthly { get; init; }
    public int WithinDays { get; init; }
    public bool IsEmpty => Last <= 0 && Daily <= 0 && Weekly <= 0 && Monthly <= 0 && WithinDays <= 0;
}

/// <summary>Yedek alma seçenekleri (şimdilik hepsi öntanımlı).</summary>
public sealed class BackupOptions
{
}

public sealed class RestoreOptions
{
    /// <summary>Yalnız bu yollar ve altları; null ya da boş = hepsi (Vault.Included).</summary>
    public IReadOnlyList<string>? Include { get; set; }
    public bool Overwrite { get; set; }
}

public sealed class RestoreResult
{
    public int Files { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public long Bytes { get; set; }
    public List<string> Errors { get; } = [];
}

public sealed class CheckOptions
{
    public int SampleFiles { get; set; }
    public bool ReadAllData { get; set; }
}

public sealed class CheckResult
{
    public List<string> Errors { get; } = [];
    public List<string> Warnings { get; } = [];
    public long RepoBytes { get; set; }
    public int Packs { get; set; }
    public int Snapshots { get; set; }
    public int FilesTested { get; set; }
    public int PacksRead { get; set; }
    public bool Ok => Errors.Count == 0;
}

public sealed class PruneResult
{
    public int PacksDeleted { get; set; }
    public int PacksRepacked { get; set; }
    public int BlobsRemoved { get; set; }
    public int OrphansKept { get; set; }
    public long BytesFreed { get; set; }
}
