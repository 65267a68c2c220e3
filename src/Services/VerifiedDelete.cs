/*
 * Deletes files and directories through handles opened on the items themselves, and refuses any
 * item whose handle resolves to a different final path than expected. VerifiedRoot resolves the
 * root and its final path. Tree and TopLevelFiles build each item's expected final path by
 * appending its relative part to the root's final path, then pass both paths to DeleteFile or
 * DeleteEmptyDir. The public operations report failure through their result rather than by
 * throwing.
 */
namespace ObnoTra.Services;

using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

public static class VerifiedDelete
{
    private const uint DELETE = 0x0001_0000;
    private const uint FILE_READ_ATTRIBUTES = 0x80;
    private const uint FILE_WRITE_ATTRIBUTES = 0x100;
    private const uint SHARE_ALL = 7;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x0020_0000;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x0200_0000;
    private const int FileBasicInfoClass = 0;
    private const int FileDispositionInfoClass = 4;

    public readonly record struct Info(FileAttributes Attributes, DateTime WrittenUtc);

    /// <summary>
    /// Returns true only when every file, every subdirectory and the root were removed. With
    /// requireAllReadOnly, one file lacking ReadOnly ends the walk before anything is deleted.
    /// </summary>
    public static bool Tree(string dir, bool requireAllReadOnly = false)
    {
        try
        {
            var root = VerifiedRoot(dir);
            if (root is not var (full, rootFinal)) return false;
            var files = new List<(string Path, string Final)>();
            var dirs = new List<(string Path, string Final)>();
            // Reparse points are skipped, so linked directories are neither entered nor listed.
            foreach (var e in new DirectoryInfo(full).EnumerateFileSystemInfos("*", Walk))
            {
                // The suffix after the root, such as \sub\a.txt, appended to the root's final path
                // gives the path the item's handle must resolve to.
                var p = e.FullName[full.Length..];
                if (p.Length < 2 || p[0] != '\\') return false;
                if (e is DirectoryInfo) dirs.Add((e.FullName, rootFinal + p));
                else
                {
                    if (requireAllReadOnly && !e.Attributes.HasFlag(FileAttributes.ReadOnly)) return false;
                    files.Add((e.FullName, rootFinal + p));
                }
            }
            // Results are combined with &= so one failure doesn't stop the remaining deletions.
            var ok = true;
            Func<Info, bool>? acc = requireAllReadOnly ? i => i.Attributes.HasFlag(FileAttributes.ReadOnly) : null;
            foreach (var f in files) ok &= DeleteFile(f.Path, f.Final, acc, clearReadOnly: true);
            // Deepest paths first, since a directory can only go once its children are gone, e.g.
            // \a\b before \a.
            foreach (var d in dirs.OrderByDescending(d => d.Path.Length)) ok &= DeleteEmptyDir(d.Path, d.Final);
            return DeleteEmptyDir(full, rootFinal) && ok;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns how many top-level files matching pattern, nameOk and accept were deleted; an error
    /// on one file skips only that file, and an unusable root yields 0.
    /// </summary>
    public static int TopLevelFiles(string dir, string pattern, Func<string, bool>? nameOk, Func<Info, bool>? accept)
    {
        int n = 0;
        try
        {
            var root = VerifiedRoot(dir);
            if (root is not var (full, rootFinal)) return 0;
            foreach (var path in Directory.EnumerateFiles(full, pattern, Top))
            {
                try
                {
                    var name = Path.GetFileName(path);
                    if (nameOk != null && !nameOk(name)) continue;
                    // The path is rebuilt from the verified root and the bare name rather than
                    // taken from the enumeration.
                    if (DeleteFile(Path.Combine(full, name), rootFinal + "\\" + name, accept))
                        n++;
                }
                catch { }
            }
        }
        catch { }
        return n;
    }

    private static readonly EnumerationOptions Walk = new()
    {
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
    private static readonly EnumerationOptions Top = new()
    {
        RecurseSubdirectories = false,
        AttributesToSkip = FileAttributes.ReparsePoint
    };

    /// <summary>
    /// Null if the directory is missing, its final path can't be read, ValidateRootChain returns
    /// null, or the final path differs between the readings before and after that check.
    /// </summary>
    private static (string Full, string Final)? VerifiedRoot(string dir)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
        if (!Directory.Exists(full)) return null;
        var first = FinalOfDirectory(full);
        if (first == null || LocalPathSafety.ValidateRootChain(full, out _) == null) return null;
        var final = FinalOfDirectory(full);
        return final == null || !string.Equals(first, final, StringComparison.OrdinalIgnoreCase)
            ? null
            : (full, final);
    }

    public static bool DeleteFile(string path, string expectedFinal, Func<Info, bool>? accept = null,
        bool clearReadOnly = false)
    {
        // OPEN_REPARSE_POINT opens a link itself, not its target; write-attributes access is
        // requested only when ReadOnly may need clearing.
        using var h = CreateFileW(path, DELETE | FILE_READ_ATTRIBUTES
            | (clearReadOnly ? FILE_WRITE_ATTRIBUTES : 0),
            SHARE_ALL, 0, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT, 0);
        if (h.IsInvalid) return false;
        if (!GetFileInformationByHandle(h, out var one)) return false;
        var attr = (FileAttributes)one.Attributes;
        if (attr.HasFlag(FileAttributes.ReparsePoint) || attr.HasFlag(FileAttributes.Directory)) return false;
        // Each FILETIME half is cast to uint first so a low half with its top bit set isn't
        // sign-extended: high 1 and low 0xFFFFFFFF give 0x1FFFFFFFF.
        var written = DateTime.FromFileTimeUtc(((long)(uint)one.Written.dwHighDateTime << 32) | (uint)one.Written.dwLowDateTime);
        if (accept != null && !accept(new Info(attr, written))) return false;
        // The path check runs on the same handle that is later marked for deletion, so the checked
        // item is the one deleted.
        if (!SameFinal(h, expectedFinal)) return false;
        // A read-only file can't be marked for deletion, so the flag is cleared first through the
        // handle.
        if (clearReadOnly && attr.HasFlag(FileAttributes.ReadOnly))
        {
            var readable = (uint)attr & ~(uint)FileAttributes.ReadOnly;
            // In FileBasicInfo zero times and a zero attribute value mean no change, so times stay
            // untouched and, when ReadOnly was the only attribute, a fixed nonzero value replaces
            // zero.
            var clearedBasic = new FileBasicInfo { FileAttributes = readable == 0 ? 0x80u : readable };
            if (!SetFileInformationByHandle(h, FileBasicInfoClass, ref clearedBasic,
                (uint)Marshal.SizeOf<FileBasicInfo>()))
                return false;
        }
        // Setting the disposition flag marks the item for deletion; it is removed once all handles
        // to it close, including this one closed by using.
        int disposition = 1;
        return SetFileInformationByHandle(h, FileDispositionInfoClass, ref disposition, sizeof(int));
    }

    /// <summary>
    /// Same checks as DeleteFile but requiring a directory; BACKUP_SEMANTICS is needed to open a
    /// directory, and marking one that still has entries fails.
    /// </summary>
    public static bool DeleteEmptyDir(string path, string expectedFinal)
    {
        using var h = CreateFileW(path, DELETE | FILE_READ_ATTRIBUTES,
            SHARE_ALL, 0, OPEN_EXISTING, FILE_FLAG_OPEN_REPARSE_POINT | FILE_FLAG_BACKUP_SEMANTICS, 0);
        if (h.IsInvalid) return false;
        if (!GetFileInformationByHandle(h, out var one)) return false;
        var attr = (FileAttributes)one.Attributes;
        if (attr.HasFlag(FileAttributes.ReparsePoint) || !attr.HasFlag(FileAttributes.Directory)) return false;
        if (!SameFinal(h, expectedFinal)) return false;
        int disposition = 1;
        return SetFileInformationByHandle(h, FileDispositionInfoClass, ref disposition, sizeof(int));
    }

    /// <summary>
    /// Returns the resolved path without the \\?\ prefix or a trailing backslash, so C:\ becomes
    /// C:; null on any failure.
    /// </summary>
    public static string? FinalOfDirectory(string dir)
    {
        using var h = CreateFileW(Path.GetFullPath(dir), FILE_READ_ATTRIBUTES, SHARE_ALL, 0,
            OPEN_EXISTING, FILE_FLAG_BACKUP_SEMANTICS, 0);
        if (h.IsInvalid) return null;
        try { return Strip(FinalPath(h)).TrimEnd('\\'); }
        catch { return null; }
    }

    private static bool SameFinal(Microsoft.Win32.SafeHandles.SafeFileHandle h, string expected)
    {
        try
        {
            return string.Equals(Strip(FinalPath(h)), expected, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// \\?\UNC\srv\share\x becomes \\srv\share\x and \\?\C:\x becomes C:\x; anything else is
    /// returned unchanged.
    /// </summary>
    private static string Strip(string p) => p.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)
        ? @"\\" + p[8..]
        : p.StartsWith(@"\\?\", StringComparison.Ordinal) ? p[4..] : p;

    /// <summary>
    /// A zero result is an error and a result below the buffer size is the path length; otherwise
    /// it is the size needed, so the buffer is enlarged once and the call retried.
    /// </summary>
    private static string FinalPath(Microsoft.Win32.SafeHandles.SafeFileHandle h)
    {
        var buf = new char[1024];
        for (int i = 0; i < 2; i++)
        {
            uint n = GetFinalPathNameByHandleW(h, buf, (uint)buf.Length, 0);
            if (n == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (n < buf.Length) return new string(buf, 0, (int)n);
            buf = new char[n + 1];
        }
        throw new IOException("GetFinalPathNameByHandle");
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string lpFileName,
        uint dwDesiredAccess, uint dwShareMode, nint lpSecurityAttributes, uint dwCreationDisposition,
        uint dwFlagsAndAttributes, nint hTemplateFile);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
        [Out] char[] lpszFilePath, uint cchFilePath, uint dwFlags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, out ByHandleFileInfo info);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, int infoClass,
        ref int info, uint size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle h, int infoClass,
        ref FileBasicInfo info, uint size);

    private struct ByHandleFileInfo
    {
        public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    private struct FileBasicInfo
    {
        public long CreationTime, LastAccessTime, LastWriteTime, ChangeTime;
        public uint FileAttributes;
    }
}
