/*
 * Decides whether a file or folder takes part in a transfer, using exclude and include mask tokens
 * parsed by FileMask plus optional size and modification-time bounds. The constructor parses both
 * mask lists once, collects parse errors and folds NewerThanDays into the lower time bound.
 * Enabled is false when no criterion would ever apply. DecideFile and DecideFolder return a
 * three-way FilterDecision, and each Unknown outcome increments a shared counter that UnknownNote
 * reports. The Skip methods wrap those decisions, treat Unknown as skip, and add remote trash
 * handling and local metadata reading.
 */
using System.IO;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Site başına aktarma süzgeci: hariç/dahil desenleri, boyut ve tarih ölçütleri (bkz. <see cref="FileMask"/>).</summary>
public sealed class TransferFilter
{
    /// <summary>Süzme yapmayan örnek.</summary>
    public static TransferFilter None { get; } = new(new SiteFilter { Enabled = false });

    /// <summary>
    /// True when the include list has tokens or produced parse errors; an include list that failed
    /// to parse leaves _include empty, so DecideFile excludes every file at the include step.
    /// </summary>
    private readonly bool _includeDeclared;
    private readonly bool _applyToFolders;
    private readonly long? _minSize, _maxSize;
    private readonly DateTime? _after, _before;
    /// <summary>
    /// Fixed at construction, so time conditions use the same reference instant for every decision.
    /// </summary>
    private readonly DateTime _now;
    private readonly List<FileMask.Token> _include = [];
    private readonly List<FileMask.Token> _exclude = [];

    public bool Enabled { get; }
    public IReadOnlyList<string> Errors { get; }
    public bool HasInvalidPatterns => Errors.Count > 0;

    /// <summary>Boyut/tarih bilinmediği ya da desen zaman aştığı için karar verilemeyen öğe sayısı.</summary>
    private int _unknown;
    /// <summary>
    /// The volatile read pairs with Interlocked.Increment in Unknown, so counts from concurrent
    /// decisions are visible.
    /// </summary>
    public int UnknownCount => Volatile.Read(ref _unknown);

    public TransferFilter(SiteFilter spec, DateTime? now = null)
    {
        _now = now ?? DateTime.Now;
        var errors = new List<string>();
        var appliesToFiles = spec.Enabled && spec.ApplyToFiles;
        if (appliesToFiles)
        {
            _exclude = FileMask.Parse(spec.Exclude, FileMask.TransferSeparators, spec.CaseSensitive, MatchTimeout, errors);
            // Error count before include parsing; the later difference shows whether include
            // patterns produced errors.
            var count = errors.Count;
            _include = FileMask.Parse(spec.Include, FileMask.TransferSeparators, spec.CaseSensitive, MatchTimeout, errors);
            _includeDeclared = _include.Count > 0 || errors.Count > count;
            _applyToFolders = spec.ApplyToFolders;
            // Null or negative sizes leave the bound unset.
            if (spec.MinSize is >= 0) _minSize = spec.MinSize;
            if (spec.MaxSize is >= 0) _maxSize = spec.MaxSize;
            _after = spec.ModifiedAfter;
            _before = spec.ModifiedBefore;
            // Only 1 to 100000 days are used, and the cutoff replaces ModifiedAfter only when
            // later: with ModifiedAfter ten days ago and NewerThanDays 7, the seven-day cutoff
            // wins; with ModifiedAfter three days ago it stays.
            if (spec.NewerThanDays is > 0 and <= 100000)
            {
                var cutoff = _now.AddDays(-spec.NewerThanDays.Value);
                if (_after is null || cutoff > _after.Value) _after = cutoff;
            }
        }
        // When filtering is off or no criterion remains, DecideFile returns Include right after
        // the temp-name check.
        Enabled = appliesToFiles && (_exclude.Count > 0 || _includeDeclared || _minSize is not null || _maxSize is not null
                             || _after is not null || _before is not null);
        Errors = errors;
    }

    /// <summary>Sitenin süzgeç ayarından örnek (genel + site üzerine yazma birleşik).</summary>
    public static TransferFilter For(Site? site) => new TransferFilter(
        SiteOptions.Effective(site, App.Settings).Filter) { RemoteTrashRoot = site is null ? null : RecycleBin.TrashRootFor(site) };

    /// <summary>Çöp kutusu klasörünün sunucu yolu; altındaki öğeler aktarma dışıdır. Site yoksa boş.</summary>
    public string? RemoteTrashRoot { get; init; }
    /// <summary>
    /// With no trash root nothing counts as trash.
    /// </summary>
    public bool IsRemoteTrash(string remotePath) => RemoteTrashRoot != null && RecycleBin.IsInTrash(RemoteTrashRoot, remotePath);

    /// <summary>Desenin hatalarını süzgeç değerlendirmeden denetler (ör. ayarlar penceresi doğrulaması).</summary>
    public static IReadOnlyList<string> Validate(string? masks, bool caseSensitive = false)
    {
        var errors = new List<string>();
        // Same separators and timeout as the constructor, so the errors match those a real filter
        // would collect.
        FileMask.Parse(masks, FileMask.TransferSeparators, caseSensitive, MatchTimeout, errors);
        return errors;
    }

    /// <summary>Karar verilemeyen öğe varsa kullanıcıya gösterilecek not; yoksa null.</summary>
    public string? UnknownNote() => UnknownCount == 0 ? null : string.Format(
        L10n.T("{0} öğe için süzgeç kararı verilemedi (boyut/tarih bilinmiyor ya da desen zaman aştı); şüphede aktarmama kuralıyla ATLANDI."),
        UnknownCount);

    /// <summary>Klasörler yalnız koşulsuz hariç desenlerine göre süzülür.</summary>
    public FilterDecision DecideFolder(string name)
    {
        // Temp staging names are excluded even when filtering is disabled.
        if (LocalStaging.IsTempName(name)) return FilterDecision.Excluded;
        if (!Enabled || !_applyToFolders) return FilterDecision.Include;
        var unknown = false;
        foreach (var t in _exclude)
        {
            // Tokens with conditions are skipped because folders are judged by name alone; include
            // patterns never apply to folders.
            if (t.Conditions.Count > 0) continue;
            var m = FileMask.NameMatches(t, name);
            if (m == true) return FilterDecision.Excluded;
            // An undecided match does not stop the scan; a later definite match still excludes.
            if (m is null) unknown = true;
        }
        return unknown ? Unknown() : FilterDecision.Include;
    }

    public FilterDecision DecideFile(string name, long size = -1, DateTime? modified = null)
    {
        if (LocalStaging.IsTempName(name)) return FilterDecision.Excluded;
        if (!Enabled) return FilterDecision.Include;
        var unknown = false;
        // An exclude token excludes only when its name matches and all its conditions hold; any
        // undecided part marks the file unknown but the scan goes on.
        foreach (var t in _exclude)
        {
            var m = FileMask.NameMatches(t, name);
            if (m == false) continue;
            if (m is null) { unknown = true; continue; }
            var c = Conditions(t, size, modified);
            if (c == true) return FilterDecision.Excluded;
            if (c is null) unknown = true;
        }
        // One fully matching include token is enough; if none matches, any uncertainty gives
        // Unknown and otherwise the file is excluded.
        if (_includeDeclared)
        {
            bool matched = false, undecided = false;
            foreach (var t in _include)
            {
                var m = FileMask.NameMatches(t, name);
                if (m == false) continue;
                if (m is null) { undecided = true; continue; }
                var c = Conditions(t, size, modified);
                if (c == true) { matched = true; break; }
                if (c is null) undecided = true;
            }
            if (!matched) return undecided ? Unknown() : FilterDecision.Excluded;
        }
        // Size -1 means unknown: with _minSize 100, size 50 is Excluded, while size -1 marks
        // unknown and the other bounds are still checked.
        if (_minSize is not null)
        {
            if (size < 0) unknown = true;
            else if (size < _minSize.Value) return FilterDecision.Excluded;
        }
        if (_maxSize is not null)
        {
            if (size < 0) unknown = true;
            else if (size > _maxSize.Value) return FilterDecision.Excluded;
        }
        // A modification time equal to either bound passes, since both comparisons are strict.
        if (_after is not null)
        {
            if (modified is null) unknown = true;
            else if (modified.Value < _after.Value) return FilterDecision.Excluded;
        }
        if (_before is not null)
        {
            if (modified is null) unknown = true;
            else if (modified.Value > _before.Value) return FilterDecision.Excluded;
        }
        // Unknown is returned only once no definite exclusion applied.
        return unknown ? Unknown() : FilterDecision.Include;
    }

    public FilterDecision Decide(RemoteEntry e)
    {
        // The trash root and this named folder are excluded before the regular rules, whatever
        // Enabled is.
        if (!string.IsNullOrEmpty(e.FullPath) && IsRemoteTrash(e.FullPath)) return FilterDecision.Excluded;
        if (e.IsDirectory && string.Equals(e.Name, ".obnotra-cop", StringComparison.OrdinalIgnoreCase)) return FilterDecision.Excluded;
        return e.IsDirectory ? DecideFolder(e.Name) : DecideFile(e.Name, e.Size, e.Modified);
    }

    private FilterDecision Unknown()
    {
        // Interlocked keeps counts right across threads; deciding the same item twice counts it
        // twice.
        Interlocked.Increment(ref _unknown);
        return FilterDecision.Unknown;
    }

    /// <summary>
    /// Unknown and Excluded both count as skip.
    /// </summary>
    public bool SkipFolder(string name) => DecideFolder(name) != FilterDecision.Include;

    /// <summary>Include dışındaki her karar (Unknown dahil) atlama sayılır.</summary>
    public bool SkipFile(string name, long size = -1, DateTime? modified = null) => DecideFile(name, size, modified) != FilterDecision.Include;

    public bool Skip(string name, bool isDirectory, long size = -1, DateTime? modified = null)
        => isDirectory ? SkipFolder(name) : SkipFile(name, size, modified);

    /// <summary>Uzak taramada: çöp kutusu ve ".obnotra-cop" klasörü her zaman aktarma dışıdır.</summary>
    public bool Skip(RemoteEntry e)
    {
        if (!string.IsNullOrEmpty(e.FullPath) && IsRemoteTrash(e.FullPath)) return true;
        if (e.IsDirectory && string.Equals(e.Name, ".obnotra-cop", StringComparison.OrdinalIgnoreCase)) return true;
        return e.IsDirectory ? SkipFolder(e.Name) : SkipFile(e.Name, e.Size, e.Modified);
    }

    /// <summary>Yerel taramada ad+boyut+tarih metadata'sı tek kez okunur (FileInfo/DirectoryInfo).</summary>
    public bool Skip(FileSystemInfo fi)
    {
        // Folders are judged only by name.
        if (fi is DirectoryInfo) return SkipFolder(fi.Name);
        long size = -1;
        DateTime? modified = null;
        try
        {
            // A missing file or a read error leaves size -1 and time null, so size or time
            // criteria give Unknown and therefore a skip instead of an exception.
            if (fi is FileInfo f && f.Exists) { size = f.Length; modified = f.LastWriteTime; }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return SkipFile(fi.Name, size, modified);
    }

    /// <summary>Bir yerel yol için klasör/dosya ayrımıyla süzme denetimi.</summary>
    public bool SkipLocalPath(string path)
        => Directory.Exists(path) ? SkipFolder(Path.GetFileName(path)) : Skip(new FileInfo(path));

    /// <summary>
    /// Returns false at the first failing condition, null if any was undecided, otherwise true;
    /// conditions undecided then false give false.
    /// </summary>
    private bool? Conditions(FileMask.Token t, long size, DateTime? modified)
    {
        var unknown = false;
        foreach (var c in t.Conditions)
        {
            var r = c.Test(size, modified, _now);
            if (r == false) return false;
            if (r is null) unknown = true;
        }
        return unknown ? null : true;
    }

    /// <summary>
    /// Time limit handed to FileMask.Parse for each filter's mask tokens.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);
}
