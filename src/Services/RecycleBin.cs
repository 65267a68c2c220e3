using System.Globalization;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>Outcome of moving one path to the recycle bin.</summary>
public sealed record RecycleOutcome(
    string Path, bool Moved, string? TrashPath, string? Error = null,
    bool Retryable = false, bool Cancelled = false);

/// <summary>Recycle operation error.</summary>
public sealed class RecycleException : IOException
{
    public RecycleException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Trash cleanup outcome.</summary>
public sealed class TrashCleanResult
{
    public int StampsRemoved;
    public int Files;
    public int Skipped;
    public int Failed;
    public string? Note;
}

/// <summary>Trash restore outcome.</summary>
public sealed class TrashRestoreResult
{
    public List<string> Errors { get; } = new();
    public int Restored;
    public int Skipped;
    public int Renamed;
    public int Replaced;
    public int Failed;
}

/// <summary>Recycle-bin path and batch-stamp logic.</summary>
public static class RecycleBin
{
    /// <summary>
    /// NewStamp only produces the base form; an optional 1–3 digit suffix is also accepted, so
    /// batch names sharing a millisecond still validate.
    /// </summary>
    private static readonly Regex StampRx = new(@"^\d{8}-\d{6}-\d{3}(-\d{1,3})?$", RegexOptions.CultureInvariant);

    /// <summary>A valid batch stamp.</summary>
    public static bool ValidStamp(string? name) => StampRx.IsMatch(name ?? "");

    /// <summary>Site's recycle trash root per its recycle settings.</summary>
    public static string? TrashRootFor(Site site) => RecycleConfig.For(site).TrashRoot;

    /// <summary>Path is the trash root or lies inside it.</summary>
    public static bool IsInTrash(string trashRoot, string path) =>
        RemoteDirCache.IsSelfOrUnder(RemotePath.Normalize(path), trashRoot);

    /// <summary>Subtree contains the trash root (move-chain / ancestor protection).</summary>
    public static bool ContainsTrash(string trashRoot, string path) =>
        RemoteDirCache.IsSelfOrUnder(trashRoot, RemotePath.Normalize(path));

    /// <summary>Batch stamp: invariant <c>yyyyMMdd-HHmmss-fff</c>.</summary>
    public static string NewStamp(DateTime utc) => utc.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);

    public const string OutsideRoot = "~kok-disi";

    /// <summary>Original path → trash-relative path (site root first; else ~kok-disi).</summary>
    public static string RelFor(string siteRoot, string path)
    {
        var p = RemotePath.Normalize(path);
        // With root "/" every path lies under the site root, so only the leading slash is dropped:
        // "/a/b" → "a/b".
        if (siteRoot == "/") return p.TrimStart('/');
        // Appending "/" keeps a sibling such as "/www2" from matching root "/www"; "/www/a/b" →
        // "a/b".
        if (p.StartsWith(siteRoot + "/", StringComparison.Ordinal)) return p[(siteRoot.Length + 1)..];
        // The leading slash is kept, so "/etc/x" → "~kok-disi/etc/x", which OriginalFor reverses.
        return OutsideRoot + p;
    }

    /// <summary>Trash-relative path → absolute original path.</summary>
    public static string OriginalFor(string siteRoot, string rel)
    {
        // Requiring the slash means an entry merely named "~kok-disi2" maps back under the site
        // root; slicing keeps the leading "/".
        if (rel.StartsWith(OutsideRoot + "/", StringComparison.Ordinal))
            return RemotePath.Normalize(rel[OutsideRoot.Length..]);
        return RemotePath.Normalize(RemotePath.Combine(siteRoot, rel));
    }

    /// <summary>Reject empty/absolute/backslash/control/traversal relative paths
    /// before any FTP/local path use.</summary>
    internal static bool SafeRel(string rel)
    {
        if (string.IsNullOrEmpty(rel) || rel.StartsWith('/') || rel.Contains('\\') || rel.Contains('\0'))
            return false;
        foreach (var c in rel.Split('/'))
            if (c.Length == 0 || RemotePath.IsTraversalName(c)) return false;
        return true;
    }
}
