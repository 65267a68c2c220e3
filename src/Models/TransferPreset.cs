using System.Text.Json.Serialization;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Models;

/// <summary>Paneldeki ön ayarın dosyaya kaydedilen biçimi. Siteye ya da seçilen
/// dosyaya göre seçilir; dolu alanlar sitenin kendi seçeneklerine basılır.</summary>
[JsonConverter(typeof(TolerantObjectConverter<TransferPreset>))]
public sealed class TransferPreset
{
    public string? Name { get; set; }
    /// <summary>
    /// Only presets with this set are picked automatically; an explicit per-site choice in Select
    /// ignores it.
    /// </summary>
    public bool AutoSelect { get; set; }
    /// <summary>Hangi sitede kullanılacağı: site adı ya da host ile eşleşen maske.
    /// Boş ise her siteye uyar.</summary>
    public string? SiteMask { get; set; }
    /// <summary>Dosya seçiliyken: bu isme uyanlara başlar. İlk uyan ön ayar kazanır.</summary>
    public string? FileMask { get; set; }
    /// <summary>
    /// Null in the nullable fields below means "not given"; Summary and Validate skip them.
    /// </summary>
    public string? TransferType { get; set; }
    public int? MaxConnections { get; set; }
    public bool? SafeUploadFtp { get; set; }
    /// <summary>Normal/Küçük/Büyük.</summary>
    public string? NameCase { get; set; }
    public bool? ApplyRenameRules { get; set; }
    public bool? PreserveUploadTimestamp { get; set; }
    public string? DefaultFilePerm { get; set; }
    public string? DefaultDirPerm { get; set; }
    public bool? IgnorePermErrors { get; set; }

    /// <summary>
    /// A shallow copy is enough: every field is a string or a nullable value, so nothing mutable is
    /// shared.
    /// </summary>
    public TransferPreset Clone() => (TransferPreset)MemberwiseClone();
}

internal sealed record PresetPin(TransferPreset Preset);
