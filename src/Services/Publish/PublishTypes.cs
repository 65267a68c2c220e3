namespace ObnoTra.Services.Publish;

/// <summary>
/// Listed in plans as "+", "~" and "-" respectively.
/// </summary>
public enum PublishAction : byte { Add, Change, Delete }

/// <summary>Plandaki tek öğe: göreli yol, yapılacak işlem ve boyut.</summary>
public sealed record PublishItem(string Rel, PublishAction Action, long Size);

/// <summary>Yayın seçenekleri. A record, because callers derive variants with <c>with</c>.</summary>
public sealed record PublishOptions
{
    /// <summary>Projede olmayan dosyaları sitede kaldır (never when the project folder is empty).</summary>
    public bool DeleteExtraneous { get; init; }
    /// <summary>Saklanacak yayın yedeği sayısı (1–50).</summary>
    public int Keep { get; init; } = 5;
    public CompareMode Compare { get; init; } = CompareMode.SizeAndTime;
    /// <summary>Remote folders the publish never walks, writes or deletes (the recycle bin);
    /// null entries (no bin configured) are ignored.</summary>
    public IReadOnlyList<string?> ExcludedRemotePaths { get; init; } = [];
    /// <summary>
    /// The local scan lists dotfiles (.htaccess belongs to a site; only .ciciignore leaves files
    /// out), so hidden remote entries may be deleted where the remote listing shows them too
    /// (UploadDeletePolicy). False leaves local dotfiles out and keeps hidden remote ones.
    /// </summary>
    public bool LocalIncludesHidden { get; init; } = true;
}

/// <summary>Karşılaştırmanın sonucu: ne yüklenecek, ne kaldırılacak, ne engellendi.</summary>
public sealed class PublishPlan
{
    public required string LocalRoot { get; init; }
    /// <summary>LocalRootPin.Capture of LocalRoot when the plan was made; the publish refuses a
    /// folder whose real location changed since.</summary>
    public string? LocalRootPin { get; init; }
    public required string RemoteRoot { get; init; }
    public List<PublishItem> Items { get; } = [];
    /// <summary>The target itself is unsafe: nothing may be published (RootNote says why).</summary>
    public bool RootBlocked { get; set; }
    public string? RootNote { get; set; }
    public int Unchanged { get; set; }
    /// <summary>Local entries left out by .ciciignore (or hidden ones when not included).</summary>
    public int Ignored { get; set; }
    /// <summary>Files that cannot be published or removed safely; each has a note.</summary>
    public int Blocked { get; set; }
    /// <summary>The project folder holds no file to publish, so nothing is removed.</summary>
    public bool SourceEmpty { get; set; }
    /// <summary>The target folder does not exist yet; the first publish creates it.</summary>
    public bool RemoteMissing { get; set; }
    internal List<string> Notes { get; } = [];

    public bool IsEmpty => Items.Count == 0;
    public int Adds => Items.Count(i => i.Action == PublishAction.Add);
    public int Changes => Items.Count(i => i.Action == PublishAction.Change);
    public int Deletes => Items.Count(i => i.Action == PublishAction.Delete);
    public long UploadBytes => Items.Where(i => i.Action != PublishAction.Delete).Sum(i => Math.Max(0, i.Size));

    /// <summary>Why items were blocked; long lists are cut after 20 lines.</summary>
    public IEnumerable<string> BlockNotes()
    {
        foreach (var n in Notes.Take(20)) yield return n;
        if (Notes.Count > 20) yield return string.Format(L10n.T("… ve {0} uyarı daha."), Notes.Count - 20);
    }
}

/// <summary>Bir yayının kaydı (yedek klasöründeki manifest.json).</summary>
public sealed class PublishManifest
{
    public string Id { get; set; } = "";
    public DateTime TimeUtc { get; set; }
    /// <summary>Program version that wrote the record.</summary>
    public string App { get; set; } = "";
    /// <summary>Name of the project folder.</summary>
    public string Source { get; set; } = "";
    public string? GitCommit { get; set; }
    public bool GitDirty { get; set; }
    /// <summary>Set on a rollback record: the id of the publish it undid.</summary>
    public string? RollbackOf { get; set; }
    public List<ManifestItem> Items { get; set; } = [];
}

public sealed class ManifestItem
{
    public string Path { get; set; } = "";
    public PublishAction Action { get; set; }
}

/// <summary>
/// A failed publish or rollback. SiteUnchanged tells a clean failure (nothing live changed, or
/// every change was undone) from one that left the site partly changed.
/// </summary>
public sealed class PublishException(string message, bool siteUnchanged, Exception? inner = null) : Exception(message, inner)
{
    public bool SiteUnchanged { get; } = siteUnchanged;
}
