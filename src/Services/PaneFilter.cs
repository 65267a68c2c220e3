using System.Collections.Generic;
using System.Linq;
using ObnoTra.Models;

namespace ObnoTra.Services;

// Panelde bir girdinin gizlenip gizlenmeyeceği kararı — dosya taşımadaki filtreyle AYNI mantık
// (FileMask) kullanılır. Durum bir kez derlenir (maske + boyut/tarih sınırları).
// Üst klasöre çıkma satırı daima görünür.
public sealed class PaneFilter
{
    private readonly List<FileMask.Token> _exclude;
    private readonly List<FileMask.Token> _include;
    private readonly bool _includeDeclared, _applyToFolders;
    private readonly long? _minSize, _maxSize;
    private readonly DateTime? _after, _before;
    private readonly DateTime _now;

    /// <summary>Derleme sırasında toplanan hatalar (geçersiz kalıplar).</summary>
    public IReadOnlyList<string> Errors { get; }

    /// <summary>En az bir etkin koşul var.</summary>
    public bool IsActive { get; }

    /// <summary>Dahil/hariç kalıplarını ve isteğe bağlı boyut/tarih sınırlarını derler.</summary>
    public PaneFilter(string? include, string? exclude, bool caseSensitive, bool applyToFolders,
        char[] separators, SiteFilter? sizeDate = null, DateTime? now = null)
    {
        // The reference time is fixed once, so NewerThanDays and every condition test use the same
        // "now".
        _now = now ?? DateTime.Now;
        var errs = new List<string>();
        _exclude = FileMask.Parse(exclude, separators, caseSensitive, MatchTimeout, errs);
        _include = FileMask.Parse(include, separators, caseSensitive, MatchTimeout, errs);
        // An include text that yields no tokens imposes no include rule at all.
        _includeDeclared = _include.Count > 0;
        _applyToFolders = applyToFolders;
        if (sizeDate != null)
        {
            // A negative size limit is treated as no limit.
            if (sizeDate.MinSize is >= 0) _minSize = sizeDate.MinSize;
            if (sizeDate.MaxSize is >= 0) _maxSize = sizeDate.MaxSize;
            _after = sizeDate.ModifiedAfter;
            _before = sizeDate.ModifiedBefore;
            // The 1..100000 range keeps AddDays within DateTime bounds. The later of ModifiedAfter
            // and the computed date wins. Example: ModifiedAfter 30 days ago with NewerThanDays 7
            // gives now minus 7 days.
            if (sizeDate.NewerThanDays is >= 1 and <= 100000)
            {
                var since = _now.AddDays(-sizeDate.NewerThanDays.Value);
                if (_after == null || since > _after) _after = since;
            }
        }
        Errors = errs;
        IsActive = _exclude.Count > 0 || _includeDeclared || _minSize != null || _maxSize != null ||
                   _after != null || _before != null;
    }

    /// <summary>Kayıtlı filtre tanımından, taşıma ayırıcılarıyla filtre kurar; tanım kapalıysa null.</summary>
    public static PaneFilter? FromSpec(SiteFilter spec, DateTime? now = null)
    {
        if (!spec.Enabled) return null;
        return new PaneFilter(spec.Include, spec.Exclude, spec.CaseSensitive, spec.ApplyToFolders,
            FileMask.TransferSeparators, spec, now);
    }

    // Sitenin kayıtlı filtre tanımı.
    public static SiteFilter? SavedSpecFor(Site? site) => site?.Options?.Filter;

    /// <summary>
    /// Hızlı filtre metninden filtre kurar: '!' ile başlayan terimler hariç, diğerleri dahil kalıplarıdır.
    /// </summary>
    public static PaneFilter? FromQuickText(string? text, bool caseSensitive, DateTime? now = null)
    {
        var inc = new List<string>();
        var exc = new List<string>();
        foreach (var raw in (text ?? "").Split(FileMask.PanelSeparators, StringSplitOptions.RemoveEmptyEntries))
        {
            var p = raw.Trim();
            if (p.Length == 0) continue;
            if (p[0] == '!')
            {
                // A lone "!" is ignored.
                if (p.Length > 1) exc.Add(p.Substring(1));
            }
            else inc.Add(p);
        }
        return new PaneFilter(string.Join(";", inc), string.Join(";", exc), caseSensitive, true, FileMask.PanelSeparators, null, now);
    }

    // Girdi panelde görünsün mü?
    public bool Visible(string name, bool isParent, bool isDirectory, long size, DateTime? modified)
    {
        if (isParent) return true;
        if (isDirectory)
        {
            // Only exclude tokens without conditions can hide a folder. Include patterns and
            // size/date limits never hide folders.
            if (!_applyToFolders) return true;
            foreach (var t in _exclude)
                if (t.Conditions.Count == 0 && FileMask.NameMatches(t, name) == true) return false;
            return true;
        }
        foreach (var t in _exclude)
            if (FileMask.NameMatches(t, name) == true && Conditions(t, size, modified, false)) return false;
        if (_includeDeclared)
        {
            var matched = false;
            foreach (var t in _include)
                if (FileMask.NameMatches(t, name) != false && Conditions(t, size, modified, true)) { matched = true; break; }
            if (!matched) return false;
        }
        // Boyutu bilinmeyen (size < 0) girdi boyut sınırlarını geçer.
        if (_minSize != null && size >= 0 && size < _minSize) return false;
        if (_maxSize != null && size >= 0 && size > _maxSize) return false;
        // An entry with an unknown modified time passes both date limits.
        if (_after != null && modified is { } m1 && m1 < _after) return false;
        if (_before != null && modified is { } m2 && m2 > _before) return false;
        return true;
    }

    // Kalıbın tüm koşulları sağlanıyor mu; bilinmeyen sonuç yalnız unknown true ise geçer.
    private bool Conditions(FileMask.Token t, long size, DateTime? modified, bool unknown)
    {
        foreach (var c in t.Conditions)
            switch (c.Test(size, modified, _now))
            {
                // This case must stay before the plain null case, or unknown results would always
                // fail.
                case null when unknown: continue;
                case null:
                case false: return false;
            }
        return true;
    }

    /// <summary>
    /// Passed to FileMask.Parse as the per-pattern match time limit.
    /// </summary>
    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);
}
