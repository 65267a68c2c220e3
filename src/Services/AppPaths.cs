/*
 * Works out where the application keeps its data, settings, logs and temporary files. On Windows
 * these are fixed folders under the user's application data and temp paths. On Unix every
 * temporary subdirectory lives under a per-process root with a random name. That root is placed
 * under XDG_RUNTIME_DIR, a HOME cache folder or the system temp area, and must be a 0700 directory
 * this user can chmod. PrivateTempRoot caches the root, checks it again on each use and makes a
 * new one when a check fails. Process exit or SIGTERM deletes every root it tracked and stops
 * further use.
 */
using System.IO;
using System.Runtime.InteropServices;
using ObnoTra.Services.Remote;
namespace ObnoTra.Services;

public static class AppPaths
{
    /// <summary>
    /// The create, stat, ownership and delete steps are passed in as delegates. No directory exists
    /// until Value is first read.
    /// </summary>
    private static readonly PrivateTempRoot UnixTempRoot = new(CreateUnixRoot, UnixStatus.Read, UnixStatus.Owns, DeleteUnixRoot);

    static AppPaths()
    {
        // Normal exit and SIGTERM remove the scoped directory.
        AppDomain.CurrentDomain.ProcessExit += static (_, _) => { if (!OperatingSystem.IsWindows()) UnixTempRoot.Cleanup(close: true); };
        // The registration is kept in SigTerm so it stays referenced for the life of the process.
        if (!OperatingSystem.IsWindows()) SigTerm = PosixSignalRegistration.Create(
            PosixSignal.SIGTERM, static _ => UnixTempRoot.Cleanup(close: true));
    }

    /// <summary>
    /// XDG_RUNTIME_DIR is used only if it is absolute, is a directory with mode exactly 0700 and
    /// can be chmodded by this user. Otherwise $HOME/.cache/obnoTra/tmp is created and checked the
    /// same way. Returns null when neither qualifies.
    /// </summary>
    internal static string? UnixTempBase(
        Func<string, string?> env, Func<string, UnixStatus?> stat,
        Func<string, bool> owns, Func<string, bool> ensurePrivate)
    {
        // Environment lookups go through env, so UnixTempBase depends only on its four delegates.
        var xdg = env("XDG_RUNTIME_DIR");
        if (IsAbsoluteRoot(xdg))
        {
            // Trailing slashes are trimmed, so "/run/user/1000/" is checked as "/run/user/1000",
            // while a bare "/" is kept as it is.
            var xdgRoot = xdg!.Length > 1 ? xdg.TrimEnd('/') : xdg;
            var xdgStatus = stat(xdgRoot);
            // Private needs a directory whose permission, setuid, setgid and sticky bits are
            // exactly 0700. owns must then manage a chmod, which POSIX allows only to the owner or
            // a privileged user.
            if (xdgStatus is { Private: true } && owns(xdgRoot)) return xdgRoot;
        }
        var home = env("HOME");
        if (IsAbsoluteRoot(home))
        {
            // A HOME of "/" gives "/.cache/obnoTra/tmp", and "/home/u/" gives
            // "/home/u/.cache/obnoTra/tmp".
            var fallback = home!.TrimEnd('/') + "/.cache/obnoTra/tmp";
            // The && chain stops at the first failure, so stat and owns run only after
            // ensurePrivate has created the fallback.
            if (ensurePrivate(fallback) && stat(fallback) is { Private: true } && owns(fallback))
                return fallback;
        }
        // A null result makes CreateUnixRoot use a system temp subdirectory instead.
        return null;
    }
    private const UnixFileMode Owner700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;

    private static bool EnsurePrivateDir(string dir)
    {
        if (OperatingSystem.IsWindows()) return false;
        try
        {
            // A path that is already a link is refused before CreateDirectory could follow it
            // somewhere else.
            if (new DirectoryInfo(dir).LinkTarget is not null) return false;
            Directory.CreateDirectory(dir, Owner700);
            var info = new DirectoryInfo(dir);
            // This runs again after creation, in case the path was swapped for a link in between.
            if (info.LinkTarget is not null || !info.Exists) return false;
            // The mask takes permission bits plus setuid, setgid and sticky. For example 0755 or
            // 01700 does not equal 0700, so the mode is reset to 0700.
            if ((info.UnixFileMode & (UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                    UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute |
                    UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute |
                    UnixFileMode.SetUser | UnixFileMode.SetGroup | UnixFileMode.StickyBit)) != Owner700)
                info.UnixFileMode = Owner700;
            // True only means the directory exists and its mode was set. UnixTempBase still checks
            // it with stat and owns.
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Creates the private per-process temporary root with a random name; it is removed on normal application exit.</summary>
    private static string CreateUnixRoot()
    {
        if (OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // If no private base qualifies, the root is a "obnoTra-" subdirectory of the system temp
        // path.
        if (UnixTempBase(Environment.GetEnvironmentVariable, UnixStatus.Read, UnixStatus.Owns, EnsurePrivateDir) is not { } parent)
            return Directory.CreateTempSubdirectory("obnoTra-").FullName;
        // Eight random bytes give 16 lowercase hex digits, so the name is "obnoTra-" followed by
        // 16 hex characters.
        var root = parent + "/obnoTra-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        // The new root is not trusted yet: PrivateTempRoot.Value checks it with Safe before using
        // it.
        Directory.CreateDirectory(root, Owner700);
        return root;
    }

    /// <summary>
    /// Cleanup calls this only for paths that stat reports as a directory and that pass the
    /// ownership check.
    /// </summary>
    internal static void DeleteUnixRoot(string path)
    {
        // A path that has been replaced by a link is left alone.
        if (new DirectoryInfo(path).LinkTarget is not null) return;
        Directory.Delete(path, recursive: true);
    }

    /// <summary>
    /// Does the same as the exit and SIGTERM handlers, for callers that handle other signals. After
    /// it runs, TempRoot and the Unix temp subdirectories throw.
    /// </summary>
    public static void CleanupTempOnSignal() { if (!OperatingSystem.IsWindows()) UnixTempRoot.Cleanup(close: true); }
    private static readonly PosixSignalRegistration? SigTerm;

    /// <summary>Portable mode for --data-dir: application data is kept in the specified directory.</summary>
    private static string? _override;
    /// <summary>
    /// Blank input is ignored. A relative path is resolved against the current directory and
    /// created at once. Later reads of DataDir and the file paths built on it use this path.
    /// </summary>
    public static void UseDataDir(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        var p = Path.GetFullPath(path);
        Directory.CreateDirectory(p);
        _override = p;
    }
    public static bool IsPortable => _override != null;
    public static string ExplorerExe => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");

    public static string DataDir
    {
        get
        {
            // The directory is created on every read, so callers can write into it without
            // checking first.
            var p = _override ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obnoTra");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    public static string SitesFile => Path.Combine(DataDir, "sites.json");
    public static string SettingsFile => Path.Combine(DataDir, "settings.json");
    public static string TasksFile => Path.Combine(DataDir, "tasks.json");

    public static string LogDir
    {
        get
        {
            var p = Path.Combine(DataDir, "logs");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>Temporary root: the private per-process root on Unix, <c>%TEMP%\obnoTra</c> on Windows.</summary>
    public static string TempRoot
    {
        get
        {
            // On Unix this reads PrivateTempRoot.Value, which can throw IOException if the root
            // fails its checks or has been closed.
            if (!OperatingSystem.IsWindows()) return UnixTempRoot.Value;
            var p = Path.Combine(Path.GetTempPath(), "obnoTra");
            Directory.CreateDirectory(p);
            return p;
        }
    }

    /// <summary>Creates a new empty temporary file under the hash temporary directory and returns its path.</summary>
    public static string NewTempFile(string prefix)
    {
        // The name is the prefix plus 32 hex digits from the GUID's "N" form. CreateNew makes the
        // call fail rather than reuse a file that already exists.
        var path = Path.Combine(HashTempDir, prefix + Guid.NewGuid().ToString("N"));
        using (var reservation = LocalStaging.OpenDownloadFile(path, FileMode.CreateNew, FileShare.None, 4096))
        { }
        return path;
    }

    /// <summary>
    /// Each getter creates its subdirectory when read, through Sub.
    /// </summary>
    public static string EditTempDir   => Sub("edit");
    public static string PreviewTempDir => Sub("preview");
    public static string FindTempDir   => Sub("find");
    public static string DupTempDir    => Sub("dup");
    public static string HashTempDir   => Sub("hash");
    public static string DragTempDir   => Sub("drag");
    public static string CommandTempDir => Sub("cmd");

    /// <summary>Root base placed under LocalApplicationData/obnoTra/cmd.</summary>
    public static string CommandRootBase => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "obnoTra", "cmd");

    /// <summary>One-off clean-up targets: subdirectories created by this app. Do not sweep live sibling directories like sessions/logs.</summary>
    public static readonly string[] SweepableTempSubdirs = { "edit", "preview", "find", "dup", "hash", "drag", "cmd" };

    /// <summary>On Unix subdirectories live under the validated private root; Windows keeps the existing local temporary area.</summary>
    private static string Sub(string name)
    {
        // On Unix the root and the subdirectory are checked again on every call by
        // PrivateTempRoot.Sub.
        if (!OperatingSystem.IsWindows()) return UnixTempRoot.Sub(name);
        var p = Path.Combine(TempRoot, name);
        Directory.CreateDirectory(p);
        return p;
    }
    /// <summary>
    /// Rejects null, empty, relative paths and paths with an embedded NUL character.
    /// </summary>
    internal static bool IsAbsoluteRoot(string? p) => !string.IsNullOrEmpty(p) && p[0] == '/' && p.IndexOf('\0') < 0;
    internal readonly record struct UnixStatus(int Mode)
    {
        private const UnixFileMode Owner700 = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        /// <summary>
        /// Mode follows the st_mode layout: 0xf000 masks the file type, 0x4000 is a directory and
        /// 0x1c0 is 0700.
        /// </summary>
        internal bool Directory => (Mode & 0xf000) == 0x4000;
        internal bool Private => Directory && (Mode & 0xfff) == 0x1c0;
        internal static UnixStatus? Read(string path)
        {
            if (OperatingSystem.IsWindows()) return null;
            try
            {
                var info = new DirectoryInfo(path);
                // A link is reported with the symlink type 0xa000, so Directory and Private are
                // both false for it.
                if (info.LinkTarget is not null) return new UnixStatus(0xa000);
                // UnixFileMode values match the POSIX permission bits, so they are ORed with the
                // directory type.
                if (info.Exists) return new UnixStatus(0x4000 | (int)info.UnixFileMode);
                return File.Exists(path) ? new UnixStatus(0x8000) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
        internal static bool Owns(string path)
        {
            if (OperatingSystem.IsWindows()) return false;
            // Ownership is proved by setting the mode to 0700. Any IO or access error counts as
            // not owned.
            try { new DirectoryInfo(path).UnixFileMode = Owner700; return true; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        }
    }
    /// <summary>
    /// Holds one cached root and every path create has returned. All members lock _gate.
    /// </summary>
    internal sealed class PrivateTempRoot(
        Func<string> create, Func<string, UnixStatus?> stat, Func<string, bool> owns, Action<string> delete)
    {
        private readonly object _gate = new();
        private readonly HashSet<string> _owned = new(StringComparer.Ordinal);
        private string? _root;
        private bool _closed;

        /// <summary>
        /// A path counts only if create produced it in this instance and it is still a private
        /// directory this user can chmod.
        /// </summary>
        private bool Safe(string path) => _owned.Contains(path) && stat(path) is { Private: true } && owns(path);

        internal string Value
        {
            get
            {
                lock (_gate)
                {
                    // Once closed, the root is never made again; a closed instance stays closed.
                    if (_closed) throw new IOException(L10n.T("Özel geçici klasör doğrulanamadı."));
                    // The cached root is checked on every read. If it fails, a new root is made,
                    // and the old one stays in _owned for Cleanup.
                    if (_root is not null && Safe(_root)) return _root;
                    var candidate = create();
                    // The candidate is recorded before it is checked, so Cleanup can remove a
                    // rejected root as well.
                    _owned.Add(candidate);
                    if (!Safe(candidate)) throw new IOException(L10n.T("Özel geçici klasör doğrulanamadı."));
                    return _root = candidate;
                }
            }
        }

        internal string Sub(string name)
        {
            lock (_gate)
            {
                // Up to three attempts. Each call to Value may replace a root that failed its
                // check. Monitor locks are reentrant, so Value's nested lock on _gate does not
                // block.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    var root = Value;
                    var path = Path.Combine(root, name);
                    if (OperatingSystem.IsWindows()) Directory.CreateDirectory(path);
                    else Directory.CreateDirectory(path, Owner700);
                    // The root is checked again after the subdirectory is made, and the
                    // subdirectory itself must not be a link.
                    if (Safe(root) && !LocalPathSafety.IsLinkPath(path)) return path;
                }
                throw new IOException(L10n.T("Özel geçici klasör doğrulanamadı."));
            }
        }

        internal void Cleanup(bool close = false)
        {
            lock (_gate)
            {
                // A close request is kept, so a later Cleanup(false) does not reopen the root.
                _closed |= close;
                foreach (var path in _owned)
                    try { if (stat(path) is { Directory: true } && owns(path)) delete(path); } catch { }
                _owned.Clear();
                // Clearing _root makes the next Value, if not closed, create a fresh root.
                _root = null;
            }
        }
    }
}
