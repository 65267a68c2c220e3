using System.Collections.Concurrent;
using System.Globalization;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services.Integration;

/// <summary>
/// The tree half of protected drag-and-drop: expands the dragged remote
/// roots into one cached folder that Explorer can own and copy at its
/// own pace, preserving structure. Directories are created as they are
/// enumerated (empty folders survive); every remote name is validated
/// as a component before it becomes a local path, reserved Windows
/// names are refused, and hostile listings are caught by WalkGuard.
/// Partial trees are swept when materialization does not complete.
/// </summary>
public static class DragPlan
{
    /// <summary>Per-drag ceiling: a deliberately deep or wide tree
    /// must not become an unbounded local disk/handle sink.</summary>
    public const int MaxEntries = 20000;
    /// <summary>
    /// Relative paths longer than this are skipped and reported, never shortened.
    /// </summary>
    public const int MaxRelativePath = 259;
    private static readonly char[] WindowsForbidden =
        new[] { '<', '>', '"', '|', '?', '*' };

    /// <summary>A single name is cached-path safe: no separators,
    /// control characters, bidi/invisible Unicode, or reserved
    /// Windows characters, and not a device name (CON, NUL, COM1…,
    /// with or without an extension).</summary>
    public static bool IsSafeName(string? name)
    {
        // Null and empty names are refused.
        if (string.IsNullOrEmpty(name) || LocalPathSafety.IsUnsafeName(name))
            return false;
        if (name.IndexOfAny(WindowsForbidden) >= 0)
            return false;
        // Unicode category Cf (format) covers LRM/RLM/ALM, soft
        // hyphen, zero-width and word-joiner. Plus no-break space and
        // explicit line/paragraph separators.
        return !name.Any(c => c is '\u00A0' or '\u2028' or '\u2029' || char.GetUnicodeCategory(c) == UnicodeCategory.Format);
    }

    /// <summary>
    /// The gesture's filter is applied once here, at expansion, so
    /// the staged handoff and the in-process forwarder receive the
    /// same filtered set.
    /// </summary>
    public static async Task<Result> BuildFilteredAsync(
        IRemoteClient client, IEnumerable<RemoteEntry> roots,
        TransferFilter filter, IProgress<string>? progress,
        CancellationToken ct)
    {
        var r = await BuildAsync(client, roots, filter.Skip, progress, ct)
            .ConfigureAwait(false);
        // The filter's note is attached after the build and replaces any note on the result.
        return r with { UnknownNote = filter.UnknownNote() };
    }

    public static async Task<Result> BuildAsync(
        IRemoteClient client, IEnumerable<RemoteEntry> roots,
        Func<RemoteEntry, bool>? skip, IProgress<string>? progress,
        CancellationToken ct)
    {
        var entries = new List<DragEntry>();
        var truncated = false;
        var skipped = new List<string>();
        // Relative paths are unique CASE-INSENSITIVELY: two remote
        // siblings that differ only in case would alias one local
        // destination (a.txt and A.txt -> the same file), which on
        // delivery would let one file silently clobber the other.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var guard = new WalkGuard(client);
        bool Add(DragEntry e)
        {
            if (entries.Count >= MaxEntries)
            {
                truncated = true;
                return false;
            }
            if (e.RelativePath.Length > MaxRelativePath)
            {
                skipped.Add(e.RemotePath + " — " + L10n.T("yol çok uzun"));
                return false;
            }
            // This check runs after the length check, so an overlong path never reserves a name.
            // The first of any duplicate is kept.
            if (!seen.Add(e.RelativePath))
            {
                skipped.Add(e.RemotePath + " — " + L10n.T("Windows'ta ad çakışması"));
                return false;
            }
            entries.Add(e);
            return true;
        }
        async Task Enumerate(string remoteDir, string rel, int depth)
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(remoteDir);
            IReadOnlyList<RemoteEntry> listing;
            // A failed listing is only reported. The directory's own entry was already added, so
            // it still stages as an empty folder. Cancellation is rethrown so it aborts the build
            // instead of being logged.
            try { listing = await client.ListAsync(remoteDir, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { skipped.Add(remoteDir + " — " + ex.Message); return; }
            // Directories sort before files and names sort ordinally, so the plan order is stable.
            // Of two case-only siblings, the ordinal-first one always wins: A.txt is kept and
            // a.txt is reported as a clash.
            foreach (var e in listing
                .OrderBy(x => x.IsDirectory ? 0 : 1)
                .ThenBy(x => x.Name, StringComparer.Ordinal))
            {
                // Once the ceiling is hit, this sibling loop and every enclosing level stop.
                // Entries past the ceiling are dropped without a skipped note; only Truncated
                // records them.
                if (truncated) return;
                if (e.Name is "." or "..")
                    continue;
                // Name safety is checked before the filter, so an unsafe name is reported even
                // when the filter would have dropped it.
                if (!IsSafeName(e.Name))
                {
                    skipped.Add(e.FullPath + " — " + L10n.T("güvenli olmayan ad"));
                    continue;
                }
                if (skip is not null && skip(e)) continue;
                var childRel = rel + @"\" + e.Name;
                if (e.IsDirectory)
                {
                    var check = await guard.CheckAsync(remoteDir, e, ct).ConfigureAwait(false);
                    if (!check.Safe)
                    {
                        skipped.Add(check.Describe(e.FullPath));
                        continue;
                    }
                    // Roots enumerate at depth 1, so children start at 2. This check comes after
                    // the guard, so an unsafe directory is reported as unsafe rather than as too
                    // deep.
                    if (depth + 1 > 64 || RemotePath.TooDeep(e.FullPath))
                    {
                        skipped.Add(e.FullPath + " — " + L10n.T("çok derin"));
                        continue;
                    }
                    // Add FIRST: a directory that fills the ceiling
                    // must not still queue an unbounded enumeration.
                    if (Add(new DragEntry(childRel, e.FullPath, true, 0, e.Modified)))
                        await Enumerate(e.FullPath, childRel, depth + 1)
                            .ConfigureAwait(false);
                }
                else
                {
                    // A negative listed size is recorded as 0.
                    Add(new DragEntry(childRel, e.FullPath, false,
                        Math.Max(0, e.Size), e.Modified));
                }
            }
        }
        foreach (var r in roots)
        {
            if (truncated) break;
            if (!IsSafeName(r.Name))
            {
                skipped.Add(r.FullPath + " — " + L10n.T("güvenli olmayan ad"));
                continue;
            }
            if (skip is not null && skip(r)) continue;
            if (r.IsDirectory)
            {
                // A root that reports as a link is refused before any guard check or listing.
                if (r.IsLink)
                {
                    skipped.Add(r.FullPath + " — " + L10n.T("sunucu bağlantı bildiriyor"));
                    continue;
                }
                var check = await guard.CheckRootAsync(r.FullPath, ct).ConfigureAwait(false);
                if (!check.Safe)
                {
                    skipped.Add(check.Describe(r.FullPath));
                    continue;
                }
                if (Add(new DragEntry(r.Name, r.FullPath, true, 0, r.Modified)))
                    await Enumerate(r.FullPath, r.Name, 1).ConfigureAwait(false);
            }
            else
            {
                Add(new DragEntry(r.Name, r.FullPath, false,
                    Math.Max(0, r.Size), r.Modified));
            }
        }
        return new Result(entries, skipped, truncated);
    }

    public sealed record Result(List<DragEntry> Entries,
        List<string> Skipped, bool Truncated,
        string? UnknownNote = null);

    /// <summary>
    /// This field is assignable, so the marker can be replaced. Callers rely on its return value
    /// together with HasValidMark.
    /// </summary>
    internal static Func<string, Site?, bool> MarkFile = Motw.Mark;

    /// <summary>
    /// Downloads every planned file into the staging tree, creating
    /// directories as they are walked. Any failure or cancellation
    /// removes the partial tree — the caller never sees a half-done
    /// staging. Returns the top-level staged paths in plan order and
    /// the number of files.
    /// </summary>
    public static async Task<Materialized> MaterializeAllAsync(
        IRemoteClient client, IReadOnlyList<DragEntry> entries,
        string root, Site? site, Action<DragEntry, int, int>? onFile,
        IProgress<TransferProgress>? progress, CancellationToken ct)
    {
        var planned = new List<string>();
        var totalFiles = entries.Count(e => !e.IsDirectory);
        var done = 0;
        // A missing settings object counts as marking on. Only an explicit false opts out.
        var markEach = App.Settings is not { MarkDownloadsFromInternet: false }; try
        {
            foreach (var e in entries)
            {
                ct.ThrowIfCancellationRequested();
                // A name that fails here throws, and the catch below removes the whole staging
                // root.
                var target = LocalTarget(root, e)
                    ?? throw new IOException(L10n.T("Güvenli olmayan ad atlandı: ")
                        + e.RelativePath);
                if (e.IsDirectory)
                {
                    Directory.CreateDirectory(target);
                    // Only entries without a separator are top-level, so Roots lists each dragged
                    // root exactly once.
                    if (!e.RelativePath.Contains('\\'))
                        planned.Add(target);
                    continue;
                }
                // The counter rises before the download starts, so the callback sees the 1-based
                // index of the file about to start.
                onFile?.Invoke(e, ++done, totalFiles);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await LocalStaging.DownloadDirectAsync(
                    client, e.RemotePath, target, progress, ct, false,
                    root, site).ConfigureAwait(false);
                // Fail CLOSED on MOTW: a protected delivery path that
                // accepts an unmarked file under an error policy would
                // hand an internet-origin file to Explorer wearing a
                // trusted local-copy shape. The catch below sweeps
                // the partial tree. A skipped mark when the setting
                // opts out is deliberate, not a failure.
                var written = MarkFile(target, site);
                // The mark is still attempted when opted out, but a failure is then ignored.
                if (markEach && (!written || !Motw.HasValidMark(target)))
                    throw new IOException(string.Format(L10n.T(
                        "'internetten indirildi' işareti yazılamadı ({0}); korumalı sürükleme işaretsiz dosya vermez. Geçici klasörün birimi NTFS ek akışını desteklemiyor olabilir."),
                        e.RelativePath));
                if (!e.RelativePath.Contains('\\'))
                    planned.Add(target);
            }
        }
        catch
        {
            // Never leave a partially staged tree behind after a
            // failure or cancellation.
            try { if (Directory.Exists(root)) Directory.Delete(root, true); }
            catch { }
            // Mark any files the sweep may have left behind.
            foreach (var e in entries)
                if (!e.IsDirectory && LocalTarget(root, e) is { } writtenPath)
                    Motw.MarkIfSafe(root, writtenPath, site);
            // A bare throw rethrows the original exception with its stack.
            throw;
        }
        return new Materialized(planned, totalFiles);
    }

    /// <summary>
    /// Joins a planned local target under the cached root,
    /// re-validating every component (defense in depth).
    /// </summary>
    public static string? LocalTarget(string root, DragEntry e)
    {
        var parts = e.RelativePath.Split('\\');
        // An empty component fails IsSafeName. Leading, trailing or doubled backslashes are
        // therefore refused.
        if (parts.Length == 0 || parts.Any(p => !IsSafeName(p)))
            return null;
        // GetFullPath normalizes the joined path before the containment test.
        var combined = Path.GetFullPath(Path.Combine(root, e.RelativePath));
        // The trailing separator keeps a sibling from passing as inside: with root C:\stage, the
        // prefix is C:\stage\, so C:\stage2\x fails where a bare C:\stage prefix would match.
        var rootFull = Path.GetFullPath(root).TrimEnd('\\') + '\\';
        return combined.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)
            ? combined : null;
    }

    public sealed record Materialized(List<string> Roots, int Files);
}
