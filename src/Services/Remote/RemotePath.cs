/*
 * Remote path rules shared by every protocol: paths are '/'-separated and absolute, normalized
 * with "." and ".." resolved by text (".." never climbs above "/"). Names taken from a server
 * listing are checked before they become paths or local file names, deep trees and huge listings
 * are cut off, and Unix permission text is converted to and from mode bits.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;

namespace ObnoTra.Services.Remote;

public static class RemotePath
{
    /// <summary>Folders deeper than this many segments are not walked (RemoteChmod reports "64").</summary>
    public const int MaxDepth = 64;

    /// <summary>
    /// Upper bound for one listing. It matches the other entry caps of the program
    /// (QueueExchange.MaxJobs, ShellSend) and keeps a hostile server from growing memory forever.
    /// </summary>
    public const int MaxListEntries = 200_000;

    /// <summary>
    /// "/" for an empty path; otherwise "/a/b" with empty and "." segments dropped and ".."
    /// resolved, clamped at the root ("/.." is "/"). Backslashes stay ordinary characters,
    /// because a server may allow them inside a name.
    /// </summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrEmpty(path)) return "/";
        var parts = new List<string>();
        foreach (var seg in path.Split('/'))
        {
            if (seg.Length == 0 || seg == ".") continue;
            if (seg == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); continue; }
            parts.Add(seg);
        }
        return "/" + string.Join('/', parts);
    }

    /// <summary>Parent of the normalized path; the root is its own parent.</summary>
    public static string Parent(string path)
    {
        var n = Normalize(path);
        var i = n.LastIndexOf('/');
        return i <= 0 ? "/" : n[..i];
    }

    /// <summary>
    /// Last segment of the normalized path; "" for the root. Combine(Parent(p), Name(p)) gives
    /// Normalize(p) back.
    /// </summary>
    public static string Name(string path)
    {
        var n = Normalize(path);
        return n[(n.LastIndexOf('/') + 1)..];
    }

    /// <summary>
    /// Joins by text without resolving "." or ".." in name: callers reject such names with
    /// IsTraversalName first. A leading '/' in name does not make it absolute, so a listed name can
    /// never point outside dir. An empty name gives dir itself.
    /// </summary>
    public static string Combine(string dir, string name)
    {
        var head = (dir ?? "").TrimEnd('/');
        var tail = (name ?? "").TrimStart('/');
        if (tail.Length == 0) return head.Length == 0 ? "/" : head;
        return head + "/" + tail;
    }

    /// <summary>
    /// A name that cannot stand as one path segment: empty, "." or "..", or holding '/', '\' or
    /// NUL.
    /// </summary>
    public static bool IsTraversalName([NotNullWhen(false)] string? name) =>
        string.IsNullOrEmpty(name) || name is "." or ".." || name.IndexOfAny(['/', '\\', '\0']) >= 0;

    /// <summary>
    /// A name that is not safe to walk, delete or save under: traversal names, control
    /// characters, a trailing dot or space (Windows drops them, so the file would land under
    /// another name), and Windows device names such as CON, NUL, COM1 or LPT1 with or without an
    /// extension. Reserved punctuation, ':' and format characters are left to the local checks
    /// (LocalPathSafety, DragPlan).
    /// </summary>
    public static bool IsUnsafeName(string? name) =>
        IsTraversalName(name) || name.Any(char.IsControl) || name.EndsWith('.') || name.EndsWith(' ')
        || DeviceName.IsMatch(name);

    private static readonly Regex DeviceName = new(
        @"^(CON|PRN|AUX|NUL|CONIN\$|CONOUT\$|COM[0-9¹²³]|LPT[0-9¹²³]) *(\..*)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>True when any segment of the raw path is "." or "..".</summary>
    public static bool HasDotSegment(string path) => path.Split('/').Any(s => s is "." or "..");

    /// <summary>More than MaxDepth segments after normalizing.</summary>
    public static bool TooDeep(string path) => Normalize(path).Count(c => c == '/') > MaxDepth;

    /// <summary>
    /// Throws once a listing holds more than MaxListEntries entries. InvalidDataException is not
    /// an IOException, so RetryPolicy does not retry the same oversized listing.
    /// </summary>
    public static void CheckListSize(int count)
    {
        if (count > MaxListEntries)
            throw new InvalidDataException(string.Format(
                L10n.T("Klasör listesi çok büyük ({0} öğe; en çok {1}). Listeleme durduruldu."), count, MaxListEntries));
    }

    /// <summary>
    /// Reads "drwxr-xr-x" or "rwxr-xr-x" (an ACL mark '+', '@' or '.' may follow) into mode
    /// bits, including setuid/setgid/sticky from s/S/t/T. Anything else gives -1 (unknown).
    /// </summary>
    public static int StringToMode(string text)
    {
        var s = (text ?? "").Trim();
        if (s.Length > 9 && s[^1] is '+' or '@' or '.') s = s[..^1];
        if (s.Length == 10) s = s[1..];
        if (s.Length != 9) return -1;
        int mode = 0;
        for (int i = 0; i < 9; i++)
        {
            int bit = 1 << (8 - i);
            char c = s[i];
            if (c == "rwx"[i % 3]) mode |= bit;
            // s/S (owner, group) and t/T (others) stand in the execute column: lower case has
            // execute set as well.
            else if (i % 3 == 2 && char.ToLowerInvariant(c) == (i == 8 ? 't' : 's'))
            {
                if (char.IsLower(c)) mode |= bit;
                mode |= 0x800 >> (i / 3);
            }
            else if (c != '-') return -1;
        }
        return mode;
    }

    /// <summary>
    /// Nine characters like ls prints them ("rwxr-xr-x", setuid as s/S, sticky as t/T); "" for
    /// a negative (unknown) mode. File-type bits above 0xFFF are ignored.
    /// </summary>
    public static string ModeToString(int mode)
    {
        if (mode < 0) return "";
        var chars = new char[9];
        for (int i = 0; i < 9; i++)
            chars[i] = (mode & (1 << (8 - i))) != 0 ? "rwx"[i % 3] : '-';
        if ((mode & 0x800) != 0) chars[2] = chars[2] == 'x' ? 's' : 'S';
        if ((mode & 0x400) != 0) chars[5] = chars[5] == 'x' ? 's' : 'S';
        if ((mode & 0x200) != 0) chars[8] = chars[8] == 'x' ? 't' : 'T';
        return new string(chars);
    }
}
