/*
 * Extracts a gzip-compressed tar archive into a destination folder, under limits on entry count,
 * total bytes, free disk space and compression ratio. Run reads entries in order, passes each name
 * through SafeTarget and ThroughLink, and writes only directories and regular files. Every file
 * written is recorded together with a backup of any file it replaced. A limit, a cancellation or
 * an error then calls Undo, which deletes the new files and moves the backups back. After a full
 * run the backups are deleted. The returned Result carries the counts, the skipped names and a
 * localized summary.
 */
using System.Formats.Tar;
using System.IO.Compression;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Extracts gzip tar archives; compression bombs and path traversal are rejected with hard limits.
/// </summary>
public static class ArchiveExtract
{
    /// <summary>
    /// Run fills this in while it reads entries. Failures are returned as new instances with only
    /// Ok and Error set.
    /// </summary>
    public sealed class Result
    {
        public bool Ok { get; init; }
        public string Error { get; init; } = "";
        public int Files, Directories, Skipped;
        public long Bytes;
        public List<string> SkippedNames { get; } = new();
        /// <summary>
        /// The skipped count is added to the summary only when at least one entry was skipped.
        /// </summary>
        public string Summary => Ok
            ? string.Format(L10n.T("{0} dosya, {1} klasör çıkarıldı"), Files, Directories) +
              (Skipped > 0 ? string.Format(L10n.T(", {0} girdi GÜVENLİK gereği atlandı"), Skipped) : "")
            : L10n.T("Çıkarılamadı: ") + Error;
    }

    /// <summary>
    /// 20 GiB and 200,000 entries are the defaults. Run can lower the byte cap to the free space on
    /// the disk.
    /// </summary>
    public const long DefaultMaxBytes = 20L * 1024 * 1024 * 1024;
    public const int DefaultMaxEntries = 200_000;
    /// <summary>The free disk capacity of the extraction target must not be fully consumed; 512 MB free is retained.</summary>
    public const long FreeSpaceReserve = 512L * 1024 * 1024;
    /// <summary>Output-to-input ratio above which extraction is stopped once more than 100 MB has been written.</summary>
    public const long SuspiciousRatio = 1000;

    /// <summary>
    /// Formats a byte count in binary units with at most one decimal. For example, 1536 gives "1.5
    /// KB" and 21474836480 gives "20 GB", because the "0.#" format drops a trailing zero.
    /// </summary>
    private static string Olcek(long b) => b switch
    {
        >= 1L << 30 => $"{b / (double)(1L << 30):0.#} GB",
        >= 1L << 20 => $"{b / (double)(1L << 20):0.#} MB",
        >= 1L << 10 => $"{b / (double)(1L << 10):0.#} KB",
        _ => $"{b} bayt"
    };

    /// <summary>True if the file starts with the gzip magic bytes.</summary>
    public static bool LooksGzip(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            // 0x1f 0x8b is the gzip magic number. A file shorter than two bytes yields -1 and
            // returns false, as do open errors.
            return fs.ReadByte() == 0x1f && fs.ReadByte() == 0x8b;
        }
        catch { return false; }
    }

    /// <summary>
    /// Walks from target up through its parent folders while they are still inside the root, and
    /// returns the first link it finds, the root included. For root /d and target /d/a/b, it checks
    /// /d/a/b, then /d/a, then /d.
    /// </summary>
    internal static string? ThroughLink(string destRoot, string target)
    {
        var root = Path.GetFullPath(destRoot).TrimEnd(Path.DirectorySeparatorChar);
        var t = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        while (t.Length >= root.Length &&
               (t.Length == root.Length
                   ? string.Equals(t, root, StringComparison.OrdinalIgnoreCase)
                   : t.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
        {
            if (LocalPathSafety.IsLinkPath(LocalPathSafety.FsForm(t))) return t;
            // GetDirectoryName returns null at a filesystem root; the empty string then ends the
            // loop.
            t = Path.GetDirectoryName(t)?.TrimEnd(Path.DirectorySeparatorChar) ?? "";
        }
        return null;
    }

    /// <summary>Returns the absolute target path for the archive entry, or null with a reason for empty, root, absolute, drive-letter, dot-dot, unsafe or root-escaping names.</summary>
    public static string? SafeTarget(string destRoot, string entryName, out string why)
    {
        why = "";
        // Backslashes are turned into slashes first, so Windows-style names go through the same
        // checks.
        var n = (entryName ?? "").Replace('\\', '/').Trim();
        if (n.Length == 0) { why = L10n.T("boş ad"); return null; }
        while (n.StartsWith("./", StringComparison.Ordinal)) n = n[2..];
        n = n.TrimStart('/');
        if (n.Length == 0) { why = L10n.T("kök girdisi"); return null; }
        // This tests the raw name, so "/etc/x" is rejected even though trimming has already made n
        // relative.
        if (entryName.StartsWith('/') || entryName.StartsWith('\\')) { why = L10n.T("mutlak yol"); return null; }
        // A second character of ':' marks a drive prefix, as in "C:foo".
        if (n.Length > 1 && n[1] == ':') { why = L10n.T("sürücü harfi"); return null; }
        foreach (var seg in n.Split('/'))
        {
            // `..` segments and names unsafe on Windows are rejected.
            if (seg == "..") { why = L10n.T("üst klasöre çıkış (..)"); return null; }
            // A "." segment and the empty segments from "a//b" pass this check. Path.GetFullPath
            // removes them below.
            if (seg.Length > 0 && LocalPathSafety.IsUnsafeName(seg) && seg != ".") { why = L10n.T("güvensiz ad parçası: ") + seg; return null; }
        }
        var root = Path.GetFullPath(destRoot).TrimEnd(Path.DirectorySeparatorChar);
        string full;
        // GetFullPath collapses the "." segments. Any exception it throws becomes the rejection
        // reason instead of reaching the caller.
        try { full = Path.GetFullPath(Path.Combine(root, n.Replace('/', Path.DirectorySeparatorChar))); }
        catch (Exception ex) { why = ex.Message; return null; }
        // Final containment test, compared case-insensitively. The root itself is allowed, so an
        // entry named "." maps to destRoot.
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
        { why = L10n.T("hedef kök dışına çıkıyor"); return null; }
        return full;
    }

    /// <param name="ct">On cancellation the files written so far are rolled back.</param>
    public static Result Run(string archivePath, string destDir, Action<LogLevel, string>? log = null,
        CancellationToken ct = default, long maxBytes = DefaultMaxBytes, int maxEntries = DefaultMaxEntries)
    {
        var result = new Result { Ok = true };
        // Both checks return before the destination folder is created.
        if (!File.Exists(archivePath)) return new Result { Ok = false, Error = L10n.T("arşiv bulunamadı") };
        if (!LooksGzip(archivePath)) return new Result { Ok = false, Error = L10n.T("dosya gzip arşivi değil") };
        var inSize = new FileInfo(archivePath).Length;

        // The smaller of an absolute byte cap and actual free local space with reserve is enforced.
        try
        {
            // The byte cap becomes the free space minus the 512 MB reserve when that is smaller.
            // For example, 10 GB free gives a cap of 9.5 GB, and less than 512 MB free gives 0, so
            // any non-empty file fails.
            var root = Path.GetPathRoot(Path.GetFullPath(destDir));
            if (!string.IsNullOrEmpty(root))
            {
                var free = new DriveInfo(root).AvailableFreeSpace - FreeSpaceReserve;
                if (free < maxBytes) maxBytes = Math.Max(0, free);
            }
        }
        catch { /* disk information unavailable → absolute cap */ }

        // Maps each written path to the backup of the file it replaced, or to null for a new file.
        // The case-insensitive key gives names that differ only in case a single record.
        var written = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        var rollbackFailures = new List<string>();
        // Fail adds the backup paths Undo could not restore, so the user can recover them by hand.
        Result Fail(string why) => new()
        {
            Ok = false,
            Error = rollbackFailures.Count == 0 ? why :
                why + L10n.T("; geri alma başarısız, yedek konumu: ") + string.Join(", ", rollbackFailures)
        };
        // Rolls back this extraction: new files are deleted, overwritten ones are restored from their backups.
        void Undo()
        {
            // A new file is deleted; a replaced file is restored by moving its backup back over
            // it.
            foreach (var (path, backup) in written.Reverse())
            {
                try
                {
                    if (backup is null) File.Delete(path);
                    else File.Move(backup, path, overwrite: true);
                }
                catch (Exception ex)
                {
                    // The backup path is listed when there is one, otherwise the path of the new
                    // file.
                    rollbackFailures.Add(backup ?? path);
                    try { log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Geri alma başarısız: {0}; yedek: {1}; {2}"), path, backup, ex.Message)); }
                    catch { }
                }
            }
        }
        try
        {
            Directory.CreateDirectory(destDir);
            using var fs = File.OpenRead(archivePath);
            using var gz = new GZipStream(fs, CompressionMode.Decompress);
            // TarReader owns the gzip stream, which wraps fs. The using declarations dispose all
            // three when the try block ends.
            using var tar = new TarReader(gz, leaveOpen: false);
            var count = 0;
            while (tar.GetNextEntry() is { } e)
            {
                ct.ThrowIfCancellationRequested();
                // The count includes skipped entries, so a flood of unsafe names also reaches the
                // limit.
                if (++count > maxEntries)
                {
                    Undo();
                    log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Arşiv {0} girdiyi aştı — çıkarma durduruldu ve yazılanlar geri alındı."), maxEntries));
                    return Fail(string.Format(L10n.T("arşiv çok fazla girdi içeriyor ({0}+); sıkıştırma bombası olabilir"), maxEntries));
                }
                // A null target means the entry is skipped and logged, and the first 20 are listed
                // in SkippedNames.
                var target = SafeTarget(destDir, e.Name, out var why);
                // Unsafe entries are skipped; only the first 20 are listed.
                if (target is null) { result.Skipped++; if (result.SkippedNames.Count < 20) result.SkippedNames.Add(e.Name + " (" + why + ")"); log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Arşiv girdisi atlandı: {0} — {1}"), e.Name, why)); continue; }

                // A symlink/junction on the target path could escape the destination, so such entries are skipped.
                if (ThroughLink(destDir, target) is { } viaLink)
                { result.Skipped++; if (result.SkippedNames.Count < 20) result.SkippedNames.Add(string.Format(L10n.T("{0} (bağlantı: {1})"), e.Name, viaLink)); log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Arşiv girdisi atlandı: {0} — {1}"), e.Name, L10n.T("hedef yolunda bağlantı (junction/symlink)"))); continue; }

                // Only directory entries and the three regular-file types are written. Links,
                // devices and other types go to the default branch and are skipped.
                switch (e.EntryType)
                {
                    case TarEntryType.Directory:
                        Directory.CreateDirectory(target);
                        result.Directories++;
                        break;
                    case TarEntryType.RegularFile:
                    case TarEntryType.V7RegularFile:
                    case TarEntryType.ContiguousFile:
                    {
                        // Size comes from the tar header. Zero or negative sizes skip the byte and
                        // ratio checks.
                        var size = e.Length;
                        // Exceeding the byte limit rolls back everything written so far.
                        if (size > 0 && result.Bytes + size > maxBytes)
                        {
                            Undo();
                            var limit = Olcek(maxBytes);
                            log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Arşiv {0} sınırını aşıyor — çıkarma durduruldu ve yazılanlar geri alındı."), limit));
                            return Fail(string.Format(L10n.T("arşiv açıldığında sınırı ({0}) aşıyor; sıkıştırma bombası ya da yetersiz disk"), limit));
                        }
                        // Parent folders are created, because a file entry may come before its
                        // directory entry or have none.
                        var dir = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        // Stop before writing when this entry would already push the ratio over the limit.
                        if (inSize > 0 && size > 0 && result.Bytes + size > 100L << 20 && (result.Bytes + size) / inSize > SuspiciousRatio)
                        {
                            // Checked before writing, with integer division. With a 100 KB archive
                            // (102400 bytes) and a first entry of 150 MB (157286400 bytes),
                            // 157286400 / 102400 is 1536, which is over 1000, so nothing is
                            // written.
                            Undo();
                            return Fail(string.Format(L10n.T("şüpheli sıkıştırma oranı ({0}:1); sıkıştırma bombası olabilir"), (result.Bytes + size) / inSize));
                        }
                        // An existing file is moved to a backup before it is overwritten.
                        if (!written.ContainsKey(target))
                        {
                            // The backup gets a random name in the target's own folder, and the
                            // loop retries until that name is unused by any file or folder.
                            string? backup = null;
                            if (File.Exists(target))
                            {
                                do { backup = Path.Combine(dir!, ".obnotra-rollback-" + Guid.NewGuid().ToString("N")); }
                                while (File.Exists(backup) || Directory.Exists(backup));
                                // The existing file is renamed rather than copied, so the target
                                // path is free for the new file.
                                File.Move(target, backup);
                            }
                            // Only the first write to a path is recorded, so a repeated entry name
                            // cannot replace the original backup with its own output.
                            written.Add(target, backup);
                        }
                        // If extraction throws, Motw.MarkIfSafe runs and the exception goes on to
                        // the outer catch, which calls Undo.
                        try { e.ExtractToFile(target, overwrite: true); }
                        catch { Motw.MarkIfSafe(destDir, target); throw; }
                        Motw.Mark(target);
                        result.Files++;
                        // Only positive header sizes are added to the running total.
                        result.Bytes += size > 0 ? size : 0;
                        // Ratio anomaly: stop once the output exceeds the input by more than the suspicious ratio.
                        if (inSize > 0 && result.Bytes > 100L << 20 && result.Bytes / inSize > SuspiciousRatio)
                        {
                            Undo();
                            log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Arşiv {0}:1 oranında açılıyor — çıkarma durduruldu ve yazılanlar geri alındı."), (result.Bytes / inSize)));
                            return Fail(string.Format(L10n.T("şüpheli sıkıştırma oranı ({0}:1); sıkıştırma bombası olabilir"), result.Bytes / inSize));
                        }
                        break;
                    }
                    default:
                        result.Skipped++;
                        if (result.SkippedNames.Count < 20) result.SkippedNames.Add($"{e.Name} ({e.EntryType})");
                        break;
                }
            }
        }
        catch (OperationCanceledException) { Undo(); return Fail(L10n.T("çıkarma iptal edildi")); }
        catch (Exception ex) { Undo(); return Fail(ex.Message); }
        // All entries were extracted: the backups of overwritten files are no longer needed.
        foreach (var b in written.Values)
            if (b is not null)
            {
                try { File.Delete(b); } 
                catch (Exception ex) { log?.Invoke(LogLevel.Warn, string.Format(L10n.T("Eski dosya yedeği silinemedi: {0}; {1}"), b, ex.Message)); }
            }
        // Skipped entries do not make the result fail. Ok stays true and the skip count appears in
        // Summary.
        return result;
    }
}
