/*
 * Decides whether a local path built from a server-supplied name may be written. Validate resolves
 * the candidate and requires it to sit below the chosen root. It then rejects NTFS stream syntax,
 * 8.3 short-name aliases and links on the target, on each folder up to the root and on the root.
 * Aliases are caught both by comparing the raw text with the resolved path and by asking the
 * filesystem for long names. ValidateDownload adds a per-component name check, ValidateRootChain
 * checks the root and its ancestors before a copy starts, and every check returns null with a
 * localized reason, treating any exception as a rejection.
 */
using System.IO;

using System.Runtime.InteropServices;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Defence against accessing paths outside the working directory: via `..`,
/// absolute paths and reparse points (junction/symlink).
/// Prevents a malicious server from making the client write or delete files
/// in unintended places.
/// </summary>
public static class LocalPathSafety
{
    /// <summary>
    /// Win32 last-error code for a missing file; DiskAlias reads it, and the one below, as "no
    /// answer" and returns false rather than reporting an alias.
    /// </summary>
    private const int ErrorFileNotFound = 2;

    private const int ErrorPathNotFound = 3;

    /// <summary>
    /// Returns the characters written without the terminator on success, the required buffer size
    /// when the buffer is too small, and 0 on failure; LongPath relies on exactly these three
    /// cases.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetLongPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string shortPath, [Out] char[] longPath, uint length);

    /// <summary>
    /// Used only to read the reparse tag of one entry, which the find data carries in dwReserved0
    /// for reparse points; every valid handle must be released with FindClose.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint FindFirstFileW(string lpFileName, out Win32FindData lpFindFileData);

    [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
    private static extern bool FindClose(nint hFindFile);

    // A name is unsafe if the remote rules reject it, or if its stem (the part
    // before any `:`) looks like an 8.3 short name.
    public static bool IsUnsafeName(string name) => RemotePath.IsUnsafeName(name) || ShortName.IsMatch(Stem(name));

    /// <summary>
    /// Cuts at the first colon, so "AB~1.TXT:s" gives "AB~1.TXT"; a name starting with a colon
    /// gives an empty stem, which ShortName never matches because it needs at least one character
    /// before the tilde.
    /// </summary>
    private static string Stem(string name) { int sat = name.IndexOf(':'); return sat >= 0 ? name[..sat] : name; }

    // `:` is NTFS stream notation only on Windows.
    private static bool HasStreamSyntax(IEnumerable<string> parts) => OperatingSystem.IsWindows() && parts.Any(p => p.Contains(':'));

    /// <summary>
    /// For download targets: on top of <see cref="Validate"/>, every component
    /// of the resolved relative path and of the folded candidate must pass
    /// <see cref="IsUnsafeName"/>.
    /// </summary>
    public static string? ValidateDownload(string root, string candidate, out string reason)
    {
        // If Validate rejects, its reason is passed on unchanged.
        string? full = Validate(root, candidate, out reason);
        if (full is null) return null;
        string[] rel = RelParts(root, full);
        // Both the resolved components and the same number of folded raw components are checked,
        // so a name is refused whether it is unsafe before or after the OS normalizes it.
        foreach (string part in rel.Concat(RawTail(candidate, rel.Length)))
            if (IsUnsafeName(part)) { reason = L10n.T("güvenli olmayan ad"); return null; }
        return full;
    }

    private static string[] RelParts(string root, string full)
    {
        string rel = Path.GetRelativePath(Path.GetFullPath(root), full);
        // A path equal to the root gives ".", which yields no components rather than a single "."
        // component.
        return rel == "." ? [] : rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    }

    // Folds the candidate the way the OS does: `.` components drop out, `..`
    // removes the previous component, and on Windows trailing dots and spaces
    // are trimmed. Returns the last `count` components.
    private static string[] RawTail(string candidate, int count)
    {
        // Example on Windows: "a/./b/../c." adds a, skips ".", adds b, removes b at "..", then
        // adds "c." trimmed to c, giving [a, c]; with count 1 the result is [c].
        List<string> walked = [];
        foreach (string p in candidate.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            if (p is ".") continue;
            // A ".." with nothing before it is dropped, so the list never climbs above its start;
            // drive or server segments such as "C:" stay as ordinary components, which is why only
            // the tail is returned.
            if (p is "..") { if (walked.Count > 0) walked.RemoveAt(walked.Count - 1); continue; }
            walked.Add(OperatingSystem.IsWindows() ? p.TrimEnd('.', ' ') : p);
        }
        // Taking the last count components lines the raw list up with the components below the
        // root; if fewer exist, all of them are returned.
        return walked.Skip(Math.Max(0, walked.Count - count)).ToArray();
    }

    // A raw component that looks like an 8.3 short name but differs from the
    // resolved component at the same position is an alias. The comparison
    // runs on the stems.
    private static bool HasAlias(string[] rel, string candidate)
    {
        if (!OperatingSystem.IsWindows()) return false;
        string[] raw = RawTail(candidate, rel.Length);
        // raw is never longer than rel, so offset is zero or more and pairs the last raw component
        // with the last resolved one. Example: rel [Program Files, x] and raw [PROGRA~1, x] pair
        // PROGRA~1 with Program Files; the stems differ, so the path is an alias. A file really
        // named AB~1.TXT matches its own resolved name and passes.
        int offset = rel.Length - raw.Length;
        for (int i = 0; i < raw.Length; i++)
        {
            if (ShortName.IsMatch(Stem(raw[i])) &&
                !string.Equals(Stem(raw[i]), Stem(rel[offset + i]).TrimEnd('.', ' '), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    // Asks the filesystem, component by component below the root, for the long
    // name of every component that looks like a short name: a different long
    // name means the component is an alias.
    private static bool DiskAlias(string fullRoot, string full)
    {
        // Nothing below the root to check when full is the root or only one character longer.
        if (!OperatingSystem.IsWindows() || full.Length <= fullRoot.Length + 1) return false;
        // prefix grows one component at a time, so each query names a real ancestor chain;
        // Validate refuses stream syntax before calling this, so the parts carry no colon.
        string prefix = fullRoot; foreach (string part in full[(fullRoot.Length + 1)..].Split(Path.DirectorySeparatorChar))
        {
            prefix = prefix + Path.DirectorySeparatorChar + part;
            if (!ShortName.IsMatch(Stem(part))) continue;
            // Only short-looking components are queried, but the query covers the whole prefix so
            // the components above are resolved as well.
            string? long_ = LongPath(QueryForm(prefix), out int err);
            // A path that does not exist gives no answer; any other failure
            // is treated as an alias.
            if (long_ is null) return err is not (ErrorFileNotFound or ErrorPathNotFound);
            // A missing component has already ended the walk with false, since nothing below it
            // can exist. Example: PROGRA~1 resolving to a long path ending in Program Files
            // differs from the part and returns true.
            if (!string.Equals(long_[(long_.LastIndexOf(Path.DirectorySeparatorChar) + 1)..], part, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    // Brings the path into the `\\?\` form for the native query: `\??\` and
    // `\\.\` prefixes are rewritten, UNC paths become `\\?\UNC\`.
    private static string QueryForm(string p) => p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p :
        p.StartsWith(@"\??\", StringComparison.Ordinal) || p.StartsWith(@"\\.\", StringComparison.Ordinal) ? @"\\?\" + p[4..] :
        p.StartsWith(@"\\", StringComparison.Ordinal) ? @"\\?\UNC\" + p[2..] : @"\\?\" + p;

    // Resolves a path to its long form; the buffer grows once if needed.
    private static string? LongPath(string path, out int error)
    {
        error = 0;
        // 512 characters is the first try; a longer result is retried once with the exact size the
        // first call reported.
        char[] buffer = new char[512];
        for (int i = 0; i < 2; i++)
        {
            uint n = GetLongPathNameW(path, buffer, (uint)buffer.Length);
            if (n == 0) { error = Marshal.GetLastPInvokeError(); return null; }
            // n below the buffer length means success with n characters; otherwise n is the size
            // needed, terminator included.
            if (n < buffer.Length) return new string(buffer, 0, (int)n);
            buffer = new char[n];
        }
        // Still too small on the second call gives -1, which DiskAlias treats as an alias because
        // it is not one of the not-found codes.
        error = -1; return null;
    }

    // WIN32_FIND_DATAW.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Win32FindData
    {
        /// <summary>
        /// The fields must keep this order and these sizes, because the marshaller maps them
        /// sequentially onto the native structure; dwReserved0 holds the reparse tag that
        /// IsCloudReparseTag reads.
        /// </summary>
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
        public uint nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)] public string cAlternateFileName;
    }

    /// <summary>
    /// Whether names are compared case-sensitively: everywhere except on
    /// Windows. An ordinal-ignorecase startswith on a case-sensitive
    /// filesystem would take a foreign spelling for ours.
    /// </summary>
    public static bool CaseSensitiveFs => !OperatingSystem.IsWindows();
    /// <summary>
    /// Validate and IsUnder route every root comparison through this, so case handling is decided
    /// in one place.
    /// </summary>
    private static StringComparison Cmp(bool caseSensitive) => caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    /// <summary>
    /// The containment question, case handling explicit: the path must start
    /// with the root plus a separator, compared case-insensitively unless
    /// <paramref name="caseSensitive"/> is set.
    /// </summary>
    public static bool IsUnder(string fullRoot, string full, bool caseSensitive) => IsUnder(fullRoot, full, caseSensitive, Path.DirectorySeparatorChar);
    /// <summary>
    /// The root is trimmed of trailing separators and one is appended, so C:\d and C:\d\ both test
    /// against C:\d\: C:\d\f is under, while C:\dx\f and C:\d itself are not. A root of C:\ trims
    /// to C: and becomes C:\ again.
    /// </summary>
    public static bool IsUnder(string fullRoot, string full, bool caseSensitive, char sep) => full.StartsWith(fullRoot.TrimEnd(sep) + sep, Cmp(caseSensitive));

    /// <summary>
    /// Resolves the configured root and checks that neither it nor any of its
    /// ancestors is a link; returns null plus the reason if one is, and then
    /// the copy does not start.
    /// </summary>
    public static string? ValidateRootChain(string root, out string reason)
    {
        reason = "";
        try
        {
            // GetFullPath resolves relative roots and dot segments; trimming keeps a volume root
            // such as C:\ whole.
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            // The walk starts at the root itself and climbs through every ancestor, ending after
            // the volume root, whose parent is null.
            for (string? cur = full; !string.IsNullOrEmpty(cur); cur = Path.GetDirectoryName(cur))
                if (IsLinkPath(cur))
                { reason = L10n.T("yerel kök yolunda bağlantı (symlink/junction) var: ") + cur; return null; }
            return full;
        }
        catch (Exception ex) { reason = ex.Message; return null; }
    }

    /// <summary>
    /// Computes the absolute path of the file to be downloaded from the remote
    /// (relative) path; null means "this path cannot be safely downloaded —
    /// skip it".
    ///
    /// The checks, in order:
    /// <list type="number">
    /// <item><see cref="NetworkShortNameRisk"/> for UNC candidates.</item>
    /// <item>The resolved candidate must lie under the resolved root.</item>
    /// <item>Stream syntax (`:`) in any component is refused.</item>
    /// <item><see cref="HasAlias"/>: a short-name component that resolves to a
    /// different name is refused.</item>
    /// <item><see cref="DiskAlias"/>: the filesystem is asked for the long
    /// name of every short-name component.</item>
    /// <item>Links: the target, every folder up to the root, and the root
    /// itself.</item>
    /// </list>
    /// </summary>
    public static string? Validate(string root, string candidate, out string reason)
    {
        reason = "";
        try
        {
            // A true result already carries its reason in the out parameter; false lets the checks
            // continue.
            if (NetworkShortNameRisk(root, candidate, out reason)) return null;
            // With the separator trimmed, a candidate equal to the root never matches the prefix
            // below, so writing onto the root itself is refused. For a root of C:\ the trimmed C:
            // plus the separator gives back C:\.
            string full = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar);
            string fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string prefix = fullRoot + Path.DirectorySeparatorChar;
            // The alias checks read the candidate as given, before GetFullPath
            // has resolved anything.
            string raw = OperatingSystem.IsWindows() ? candidate.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar) : candidate;
            if (!full.StartsWith(prefix, Cmp(CaseSensitiveFs))) { reason = L10n.T("hedef seçilen klasörün dışında"); return null; }
            // full is longer than prefix here, so there is at least one non-empty component below
            // the root.
            string[] pieces = full[prefix.Length..].Split(Path.DirectorySeparatorChar);
            // Stream syntax is looked for both in the resolved pieces and in the same number of
            // folded raw components.
            if (HasStreamSyntax(pieces) || HasStreamSyntax(RawTail(raw, pieces.Length)))
            { reason = L10n.T("güvenli olmayan ad"); return null; }
            if (HasAlias(pieces, raw)) { reason = L10n.T("güvenli olmayan ad"); return null; }
            // The filesystem is asked only after the textual checks have passed.
            if (DiskAlias(fullRoot, full)) { reason = L10n.T("güvenli olmayan ad"); return null; }
            // A target that does not exist yet is not a link, so new files pass this step.
            if (IsLinkPath(full)) { reason = L10n.T("hedef bir bağlantı (symlink/junction)"); return null; }
            string? dir = Path.GetDirectoryName(full)?.TrimEnd(Path.DirectorySeparatorChar);
            // Climbs from the target's folder; the loop ends on reaching the root, or once the
            // path is shorter than the root.
            while (dir is not null && dir.Length >= fullRoot.Length)
            {
                // FsForm restores the separator on a bare drive such as C:, which would otherwise
                // name that drive's current directory rather than its root.
                if (IsLinkPath(FsForm(dir))) { reason = L10n.T("hedef yolunda bağlantı (junction) var: ") + dir; return null; }
                if (string.Equals(dir, fullRoot, Cmp(CaseSensitiveFs))) break;
                dir = Path.GetDirectoryName(dir)?.TrimEnd(Path.DirectorySeparatorChar);
            }
            // The root is checked once more in its filesystem form after the walk.
            if (IsLinkPath(FsForm(fullRoot))) { reason = L10n.T("indirme kökü bir bağlantı (junction): ") + fullRoot; return null; }
            return full;
        }
        catch (Exception ex) { reason = ex.Message; return null; }
    }

    /// <summary>
    /// The reason is discarded; callers that need it call Validate.
    /// </summary>
    public static bool IsSafe(string root, string candidate) => Validate(root, candidate, out _) != null;

    internal static string FsForm(string trimmed)
    {
        // The separator is added back only for a volume root: C: becomes C:\ because GetPathRoot
        // of C:\ is C:\ itself, while C:\dir stays as is because its root is only C:\.
        string p = trimmed + Path.DirectorySeparatorChar;
        return (trimmed.Length == 0 || trimmed[^1] != Path.DirectorySeparatorChar) && Path.GetPathRoot(p) == p ? p : trimmed;
    }

    /// <summary>
    /// For a UNC candidate that contains a `~`: any segment with a `~` followed
    /// by a digit is refused as an alias, and the candidate must be on the
    /// same share as the root. Other candidates are left to the remaining
    /// checks.
    /// </summary>
    internal static bool NetworkShortNameRisk(string root, string candidate, out string reason)
    {
        reason = "";
        if (!OperatingSystem.IsWindows()) return false;
        string cand = candidate.Replace('/', '\\');
        string? candShare;
        // A candidate without a tilde cannot carry a short name and is left to Validate.
        if (!cand.Contains('~')) return false;
        candShare = NetworkShare(cand);
        // A candidate that is not UNC is left to the later checks.
        if (candShare == null) return false;
        // This is broader than ShortName: any tilde followed by a digit refuses the path, so
        // \\srv\s\report~2.txt is refused even when that is its real long name.
        if (cand.Split('\\', StringSplitOptions.RemoveEmptyEntries).Any(p => ShortNameMark.IsMatch(p)))
        { reason = L10n.T("güvenli olmayan ad"); return true; }
        string candRoot = root.Replace('/', '\\');
        // A root on a local drive has no share, so a UNC candidate with a tilde is then always
        // refused. Shares compare case-insensitively, so SRV\s and srv\S match.
        string? rootShare = NetworkShare(candRoot);
        if (rootShare is null || !string.Equals(candShare, rootShare, System.StringComparison.OrdinalIgnoreCase))
        { reason = L10n.T("hedef seçilen klasörün dışında"); return true; }
        return false;
    }

    private static string? NetworkShare(string p)
    {
        if (!p.StartsWith(@"\\", StringComparison.Ordinal)) return null;
        string[] seg = p.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        int at = 0;
        // After a \\?\ or \\.\ prefix, a drive letter means a local path and gives null; after UNC
        // the server and share start at segment 2; any other device prefix leaves at at 0, so the
        // prefix segment counts as the server.
        if (seg.Length > 0 && seg[0] is "?" or ".") { if (seg.Length > 1 && seg[1].Length == 2 && seg[1][1] == ':' && char.IsAsciiLetter(seg[1][0])) return null; at = seg.Length > 1 && seg[1].Equals("UNC", StringComparison.OrdinalIgnoreCase) ? 2 : 0; }
        // Example: \\?\UNC\srv\sh\a gives srv\sh, as does \\srv\sh\a; with fewer than two segments
        // left the rest is joined, so \\srv gives srv.
        return seg.Length < at + 2 ? string.Join('\\', seg.Skip(at)) : seg[at] + '\\' + seg[at + 1];
    }

    // OFFLINE | RECALL_ON_OPEN | PINNED | UNPINNED | RECALL_ON_DATA_ACCESS
    private const FileAttributes PlaceholderAttributes = FileAttributes.Offline
        | (FileAttributes)0x00040000
        | (FileAttributes)0x00080000
        | (FileAttributes)0x00100000
        | (FileAttributes)0x00400000;

    /// <summary>
    /// Is the given path a reparse point that counts as a link? A path that is
    /// gone is not; any other failure to ask counts as a link. A reparse point
    /// with a link target is a link; a cloud placeholder (by its attributes or
    /// its reparse tag) is not.
    /// </summary>
    public static bool IsLinkPath(string path)
    {
        FileAttributes at;
        // A missing file or folder is not a link, so targets that do not exist yet pass; any other
        // error, such as denied access, makes the path count as a link.
        try { at = File.GetAttributes(path); }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch { return true; }
        if (!at.HasFlag(FileAttributes.ReparsePoint)) return false;
        try
        {
            // LinkTarget is set for symbolic links and junctions, so either kind returns true
            // before the placeholder test.
            FileSystemInfo info = !at.HasFlag(FileAttributes.Directory) ? new FileInfo(path) : new DirectoryInfo(path);
            if (info.LinkTarget is not null) return true;
            // An entry carrying any placeholder attribute is a cloud file or folder and is treated
            // as a normal entry.
            if ((at & PlaceholderAttributes) != 0) return false;
            // A cloud reparse tag that is not a link and sets no placeholder
            // attribute: such a folder is not foreign.
            return !IsCloudReparseTag(path);
        }
        catch { return true; }
    }

    // IO_REPARSE_TAG_CLOUD and its variants (bits 12-15), as used by OneDrive
    // Files On-Demand and other Cloud Files placeholders.
    private const uint CloudTagMask = 0xFFFF0FFF, CloudTag = 0x9000001A;
    private static bool IsCloudReparseTag(string path)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // The path is passed as the search pattern, and the entry's tag is read from the
            // returned find data.
            nint h = FindFirstFileW(path, out Win32FindData d);
            // An invalid handle gives false, and IsLinkPath then counts the reparse point as a
            // link.
            if (h == new IntPtr(-1)) return false;
            // The find data was already copied out by the call, so the handle can be closed before
            // the tag is read.
            FindClose(h);
            // Example: a variant tag 0x9000101A has bit 12 cleared by the mask, becomes 0x9000001A
            // and matches.
            return (d.dwReserved0 & CloudTagMask) == CloudTag;
        }
        catch { return false; }
    }

    /// <summary>
    /// Whether the given entry is a link; asks by its full path.
    /// </summary>
    public static bool IsLink(FileSystemInfo info) => IsLinkPath(info.FullName);

    /// <summary>
    /// Returns the first component of the path, from the deepest up to (not
    /// including) the volume root, that is a link; null if there is none. A
    /// path that cannot be resolved is returned as is.
    /// </summary>
    public static string? LinkInPath(string path)
    {
        string full;
        // A path that cannot be resolved is returned itself, so the caller sees a link and refuses
        // it.
        try { full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        catch { return path; }
        // The volume root is trimmed the same way, so C:\ becomes C: and the loop stops before it.
        string root = Path.GetPathRoot(full)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "";
        // Example: C:\a\b checks C:\a\b, then C:\a; the next parent trims to C:, which is not
        // longer than the root, so the loop ends.
        for (string? cur = full; !string.IsNullOrEmpty(cur) && cur.Length > root.Length; cur = Path.GetDirectoryName(cur)?.TrimEnd(Path.DirectorySeparatorChar))
            if (IsLinkPath(cur))
                return cur;
        return null;
    }

    /// <summary>Link target text for the log; "?" if unknown.</summary>
    public static string LinkTargetOf(string path)
    {
        // Anything that is not an existing directory is read as a file; a missing entry has no
        // target and gives "?".
        try { return (!Directory.Exists(path) ? (FileSystemInfo)new FileInfo(path) : new DirectoryInfo(path)).LinkTarget ?? "?"; }
        catch { return "?"; }
    }

    // 1-6 characters without `~`, then `~` and digits, then an optional
    // extension of at most 3 characters — and nothing after it.
    private static readonly System.Text.RegularExpressions.Regex ShortName = new(@"\A[^~]{1,6}~\d+(\.[^.]{0,3})?\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    // A `~` followed by a digit anywhere in a segment.
    private static readonly System.Text.RegularExpressions.Regex ShortNameMark = new(@"~\d", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
