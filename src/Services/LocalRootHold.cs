/*
 * Pins every component from a validated root down to an existing target file by opening a handle
 * on each, without following reparse points, and keeps those handles until the hold is disposed.
 * Acquire splits the file path below the root and calls Open on the root, each folder and finally
 * the file. Open checks the kind, the link status through LocalPathSafety.IsLinkPath, and that the
 * handle's final path equals the path asked for. Any failure releases the handles taken so far and
 * returns null with a reason; on success the hold owns them.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace ObnoTra.Services;

/// <summary>
/// Download-time handles on the folder chain: every component from the root
/// to the target file is opened without following reparse points, refused if
/// it is a link or of the wrong kind, and its final path must be the expected
/// one. The handles stay open until the hold is disposed.
/// </summary>
internal sealed class LocalRootHold : IDisposable
{
    /// <summary>
    /// Only attributes are read. Sharing allows reads and writes but not deletion, so while a
    /// handle is open other opens asking for delete access fail, which keeps the component from
    /// being renamed or removed.
    /// </summary>
    private const uint FILE_READ_ATTRIBUTES = 0x80, FILE_SHARE_READ = 1, FILE_SHARE_WRITE = 2, OPEN_EXISTING = 3;
    /// <summary>
    /// OPEN_REPARSE_POINT opens a link itself rather than its target; BACKUP_SEMANTICS is needed to
    /// get a handle on a directory.
    /// </summary>
    private const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000, FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode,
        nint lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, nint hTemplateFile);

    [DllImport("kernel32.dll", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle hFile, [Out] char[] lpszFilePath, uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle h, out ByHandleFileInfo info);

    /// <summary>
    /// Root first, target file last; the hold owns every handle in the list.
    /// </summary>
    private readonly List<SafeFileHandle> _handles;
    private LocalRootHold(List<SafeFileHandle> handles) => _handles = handles;

    public void Dispose()
    {
        // Released deepest first, the reverse of acquisition; clearing makes a second Dispose a
        // no-op.
        for (int i = _handles.Count - 1; i >= 0; i--) _handles[i].Dispose();
        _handles.Clear();
    }

    public static LocalRootHold? Acquire(string realRoot, string file, out string reason)
    {
        reason = "";
        List<SafeFileHandle> held = [];
        try
        {
            string root = Path.TrimEndingDirectorySeparator(realRoot);
            // A volume root keeps its separator after trimming, so none is appended twice.
            string rootWithSep = root.EndsWith('\\') ? root : root + '\\';
            string full = Path.GetFullPath(file);
            // The file must lie strictly below the root; a path equal to the root plus separator
            // is refused.
            if (!full.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase) || full.Length == rootWithSep.Length) { reason = L10n.T("hedef seçilen klasörün dışında"); return null; }
            string[] parts = full[rootWithSep.Length..].Split('\\');
            string cur = root;
            if (!Open(cur, true, held, cur)) { reason = Fail(cur); Dispose(held); return null; }
            for (int i = 0; i < parts.Length; i++)
            {
                cur = cur.EndsWith('\\') ? cur + parts[i] : cur + "\\" + parts[i];
                // Every component but the last must be a directory, and the last must be a file;
                // with OPEN_EXISTING, the file must already exist when the hold is acquired.
                bool dir = i < parts.Length - 1;
                if (!Open(cur, dir, held, cur)) { reason = Fail(cur); Dispose(held); return null; }
            }
            return new LocalRootHold(held);
        }
        catch (Exception ex) { Dispose(held); reason = ex.Message; return null; }
    }

    private static string Fail(string path) => L10n.T("hedef yolunda bağlantı (junction) var: ") + path;

    private static void Dispose(List<SafeFileHandle> hs) { foreach (SafeFileHandle h in hs) h.Dispose(); hs.Clear(); }

    private static bool Open(string path, bool directory, List<SafeFileHandle> into, string expected)
    {
        SafeFileHandle h = CreateFileW(path, FILE_READ_ATTRIBUTES, FILE_SHARE_READ | FILE_SHARE_WRITE, nint.Zero, OPEN_EXISTING,
            FILE_FLAG_OPEN_REPARSE_POINT | (directory ? FILE_FLAG_BACKUP_SEMANTICS : 0), nint.Zero);
        if (h.IsInvalid) return false;
        // The handle joins the list before the checks, so a failing check still leaves it for the
        // caller to release.
        into.Add(h);
        if (!GetFileInformationByHandle(h, out ByHandleFileInfo inf)) return false;
        FileAttributes at = (FileAttributes)inf.Attributes;
        if (at.HasFlag(FileAttributes.Directory) != directory) return false;
        // A reparse point is refused only if it counts as a link.
        if (at.HasFlag(FileAttributes.ReparsePoint) && LocalPathSafety.IsLinkPath(path))
            return false;
        string? final = FinalPath(h);
        // Flag 0 asks for the normalized long name, so a component reached through a short name or
        // a redirection yields a different final path and is refused. Example: expected C:\dl\a
        // and final \\?\C:\dl\a both normalize to C:\dl\a and pass.
        return final is not null && string.Equals(Normalize(final), Normalize(expected), StringComparison.OrdinalIgnoreCase);
    }

    private static string Normalize(string p)
    {
        if (p.StartsWith(@"\\?\UNC\", StringComparison.Ordinal)) p = @"\\" + p[8..];
        else if (p.StartsWith(@"\\?\", StringComparison.Ordinal)) p = p[4..];
        // Paths of three characters or less, such as C:\, keep their separator, and longer ones
        // lose it; \\?\UNC\srv\s becomes \\srv\s.
        return p.Length <= 3 ? p : p.TrimEnd('\\');
    }

    private static string? FinalPath(SafeFileHandle h)
    {
        // Starts with 1024 characters and grows the buffer once if the final
        // path is longer.
        char[] buf = new char[1024];
        for (int i = 0; i < 2; i++)
        {
            uint n = GetFinalPathNameByHandleW(h, buf, (uint)buf.Length, 0);
            // A failed query throws, and Acquire's catch turns it into a reason and releases the
            // handles.
            if (n == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (n < buf.Length) return new string(buf, 0, (int)n);
            // When the buffer is too small, n is the size needed; a path still too long on the
            // second try gives null, and Open refuses it.
            buf = new char[n + 1];
        }
        return null;
    }

    /// <summary>
    /// Mirrors the native by-handle file information field for field, so the order must not change;
    /// only Attributes is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ByHandleFileInfo
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Created, Accessed, Written;
        public uint VolumeSerial, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
}
