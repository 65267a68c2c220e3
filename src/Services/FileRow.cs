using System.IO;

using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Liste satırı (yerel / uzak). IsParent = "..", Remote yerel satırlarda null.</summary>
public sealed class FileRow
{
    public CompareState Compare { get; set; }
    public string Name { get; init; } = "";
    public string DisplayName => Display.MarkBidi(Name);
    public string FullPath { get; init; } = "";
    public bool IsDirectory { get; init; }
    public bool IsLink { get; init; }
    public bool IsParent { get; init; }
    /// <summary>
    /// -1 means the size is unknown, and SizeLabel shows blank for it.
    /// </summary>
    public long Size { get; init; } = -1;
    public DateTime? Modified { get; init; }

    /// <summary>"rwxr-xr-x" gibi; yerelde boş.</summary>
    public string Permissions { get; init; } = "";
    public string Owner { get; init; } = "";
    public string Group { get; init; } = "";
    /// <summary>
    /// -1 means no mode is available.
    /// </summary>
    public int Mode { get; init; } = -1;
    public RemoteEntry? Remote { get; init; }

    /// <summary>
    /// Owner and group come from the server, so control characters are marked before display.
    /// </summary>
    public string OwnerLabel => Display.MarkControls(Owner);
    public string GroupLabel => Display.MarkControls(Group);

    public string Glyph => IsParent
        ? Icons.G("\uE72B")
        : (IsDirectory ? Icons.G("\uE8B7") : (IsLink ? Icons.G("\uE71B") : Icons.G("\uE8A5")));

    /// <summary>Tip kolonu: klasör, uzantı (büyük harf) ya da uzantısızsa "Dosya".</summary>
    public string TypeLabel =>
        IsParent ? "" : (IsDirectory ? L10n.T("Klasör") : (Path.GetExtension(Name).TrimStart('.').ToUpperInvariant() is { Length: > 0 } ext ? ext : L10n.T("Dosya")));
    public string SizeLabel => !IsDirectory && Size >= 0 ? Format.Size(Size) : "";
    public string ModifiedLabel => Modified is { } m ? DateFmt.DateTime(m) : "";

    /// <summary>Liste sıralama anahtarı: üst satır en üstte; sonra klasörler, sonra dosyalar; ada göre.</summary>
    public string SortKey => (IsParent ? "0" : IsDirectory ? "1" : "2") + Name.ToLowerInvariant();

    public override string ToString() => Name;
}
