/*
 * Name equivalence and delete planning for mirror syncs. Two names are the same file when they
 * match after Unicode NFC and case folding, because one side may be case-insensitive (Windows,
 * many servers) or store decomposed names (macOS). A target entry is a delete candidate only when
 * no source entry is equivalent to it, and a sync whose source is empty reports that, so callers
 * can refuse to wipe the target after a failed or wrong-path scan.
 */
using System.Text;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

public static class MirrorPlan
{
    /// <summary>Equality by EquivalentKey: NFC and case folding (İ/ı count as I).</summary>
    public static readonly IEqualityComparer<string> Equivalent = new EquivalentComparer();

    /// <summary>The fold RemoteExistence already uses to find a name in a listing, so both agree.</summary>
    public static string EquivalentKey(string name) => RemoteExistence.FoldName(name);

    /// <summary>NFC form; ill-formed text (a lone surrogate) comes back unchanged.</summary>
    public static string Nfc(string s)
    {
        try { return s.Normalize(NormalizationForm.FormC); }
        catch (ArgumentException) { return s; }
    }

    /// <summary>True when the text holds a lone (unpaired) surrogate.</summary>
    public static bool HasInvalidUtf16(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) { i++; continue; }
            if (char.IsSurrogate(s[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Target keys with no equivalent source key, in target order. SourceEmpty is true when the
    /// source has no entries while there is something to delete: then every target file would go,
    /// which more likely means a failed listing or a wrong path, and callers refuse the deletes.
    /// </summary>
    public static (List<string> Paths, bool SourceEmpty) Deletes(IEnumerable<string> source, IEnumerable<string> target)
    {
        var have = new HashSet<string>(source, Equivalent);
        var dels = target.Where(t => !have.Contains(t)).ToList();
        return (dels, have.Count == 0 && dels.Count > 0);
    }

    private sealed class EquivalentComparer : IEqualityComparer<string>
    {
        public bool Equals(string? x, string? y) =>
            ReferenceEquals(x, y) || (x is not null && y is not null && string.Equals(EquivalentKey(x), EquivalentKey(y), StringComparison.Ordinal));

        public int GetHashCode(string obj) => StringComparer.Ordinal.GetHashCode(EquivalentKey(obj));
    }

    /// <summary>
    /// Relative paths a scan skipped (unsafe name, link, filter, depth, failed listing). A skipped
    /// path covers itself and everything below it after "/", so "a" covers "a/b" but not "ab";
    /// "" covers everything. Paths compare by EquivalentKey.
    /// </summary>
    public sealed class SkippedPaths
    {
        private readonly HashSet<string> _keys = new(StringComparer.Ordinal);

        public int Count => _keys.Count;

        public void Add(string rel) => _keys.Add(EquivalentKey(rel));

        public void Clear() => _keys.Clear();

        public bool Covers(string rel)
        {
            if (_keys.Count == 0) return false;
            if (_keys.Contains("")) return true;
            var k = EquivalentKey(rel);
            // Each ancestor ("a", "a/b", ...) is looked up, then the path itself.
            for (int i = k.IndexOf('/'); i >= 0; i = k.IndexOf('/', i + 1))
                if (_keys.Contains(k[..i])) return true;
            return _keys.Contains(k);
        }
    }
}
