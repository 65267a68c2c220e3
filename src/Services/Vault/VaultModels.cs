using System.Text.Json.Serialization;

namespace ObnoTra.Services.Vault;

/// <summary>Kasa yapılandırması (config.json).</summary>
public sealed class VaultConfig
{
    /// <summary>
    /// Keys follow property names, so renaming a property changes the stored format. Values absent
    /// from the JSON keep these initial values, e.g. Format 1 and Chunker 1.
    /// </summary>
    public int Format { get; set; } = 1;
    public string App { get; set; } = "";
    public int Chunker { get; set; } = 1;   // parça kesici sürümü
    public string Id { get; set; } = "";    // kasa kimliği
    public KdfParams Kdf { get; set; } = new();
    public string Wrapped { get; set; } = "";          // sarılmış veri anahtarı
    public string? RecoveryWrapped { get; set; }       // kurtarma anahtarıyla sarılmış veri anahtarı
    public DateTime CreatedUtc { get; set; }
}

/// <summary>Bir dosyanın parçası bir pakette.</summary>
public sealed class BlobEntry
{
    /// <summary>
    /// These one-letter JSON names are the stored format. Properties may be renamed, but changing
    /// these strings breaks reading existing indexes.
    /// </summary>
    [JsonPropertyName("i")] public string Id { get; set; } = "";
    /// <summary>
    /// Offset is a long, so positions beyond 2 GiB in a pack still fit.
    /// </summary>
    [JsonPropertyName("o")] public long Offset { get; set; }
    [JsonPropertyName("l")] public int Length { get; set; }
    [JsonPropertyName("r")] public int Raw { get; set; }
}

/// <summary>İndeksteki bir pakedin haritası.</summary>
public sealed class PackEntry
{
    /// <summary>
    /// The short JSON names are part of the stored format, as in BlobEntry.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("b")] public List<BlobEntry> Blobs { get; set; } = new();
}
public sealed class IndexDoc
{
    [JsonPropertyName("packs")] public List<PackEntry> Packs { get; set; } = new();
}

/// <summary>Ağaçtaki bir dosya: yol, boyut, tarih, özet ve parça kimlikleri.</summary>
public sealed class TreeFile
{
    /// <summary>
    /// The JSON names "p", "s", "m", "h" and "c" are the stored format; changing them breaks
    /// reading existing trees.
    /// </summary>
    [JsonPropertyName("p")] public string Path { get; set; } = "";
    [JsonPropertyName("s")] public long Size { get; set; }
    [JsonPropertyName("m")] public long MtimeTicks { get; set; }
    [JsonPropertyName("h")] public string Sha256 { get; set; } = ""; // dosyanın açık halinin SHA-256'sı
    /// <summary>
    /// A List keeps order and allows the same id more than once, so the order here must be
    /// preserved.
    /// </summary>
    [JsonPropertyName("c")] public List<string> Chunks { get; set; } = new(); // parça kimlikleri sırayla
}
public sealed class TreeDoc
{
    /// <summary>
    /// The "dirs" and "files" keys are the stored format.
    /// </summary>
    [JsonPropertyName("dirs")] public List<string> Dirs { get; set; } = new();  // tam dizin yolları
    [JsonPropertyName("files")] public List<TreeFile> Files { get; set; } = new();
}

/// <summary>Bir kayıttaki özet sayılar.</summary>
public sealed class SnapshotStats
{
    public int Files { get; set; }         // toplam dosya (ağaçtaki)
    public int Dirs { get; set; }          // toplam dizin
    public int NewFiles { get; set; }      // önceki kayıtta yoktu
    public int ChangedFiles { get; set; }  // değişmiş
    public int UnchangedFiles { get; set; }// aynı
    public int Failed { get; set; }
    public long Bytes { get; set; }        // taranan açık boy
    public long AddedBytes { get; set; }   // yeni parçaların açık boyu
    public long UploadedBytes { get; set; }// yüklenen bayt
    public List<string> FailedPaths { get; set; } = new();
}
public sealed class SnapshotDoc
{
    public string Id { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    public string Host { get; set; } = "";
    public string Source { get; set; } = "";       // yerel kök yolu
    public string App { get; set; } = "";
    public string? Parent { get; set; }
    public List<string> Tree { get; set; } = new(); // ağaç dosyaları
    public SnapshotStats Stats { get; set; } = new();
}
public sealed class LockDoc
{
    public string Host { get; set; } = "";
    public int Pid { get; set; }
    public string Op { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    public string Nonce { get; set; } = "";
}
/// <summary>Kasa biçimi okunamadı.</summary>
public sealed class VaultFormatException : Exception { public VaultFormatException(string message) : base(message) { } }
/// <summary>Kasa kilidi başka bir işlemde.</summary>
public sealed class VaultBusyException : Exception { public VaultBusyException(string message) : base(message) { } }
/// <summary>Bu bilgisayarın daha önce gördüğü yedekler kasada yok (silinmiş ya da eski bir kopyaya dönülmüş).</summary>
public sealed class VaultMissingSnapshotsException(IReadOnlyList<string> ids) : Exception(
    string.Format(L10n.T("Bu bilgisayarın daha önce gördüğü {0} yedek kasada yok."), ids.Count))
{
    public IReadOnlyList<string> Ids { get; } = ids;
}
