/*
 * Writes log lines to a per-day file through one shared writer guarded by _gate. The writer is
 * reopened whenever the computed path changes, and a one-second timer flushes it. Close disposes
 * both the writer and the timer, and a later Append recreates them. Cleanup deletes log files
 * older than a retention window.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

public static class LogFiles
{
    public const string Prefix = "gunluk-";
    private static readonly object _gate = new();
    private static string _wPath = "";
    private static bool _dirWarned;
    private static StreamWriter? _w;
    private static Timer? _flush;

    /// <summary>
    /// Uses the configured directory, creating it if needed; a blank setting or a failed create
    /// falls back to AppPaths.LogDir.
    /// </summary>
    public static string Dir(Settings s)
    {
        var d = (s.LogFileDir ?? "").Trim();
        if (d.Length == 0) return AppPaths.LogDir;
        try { Directory.CreateDirectory(d); return d; }
        catch { return AppPaths.LogDir; }
    }

    /// <summary>
    /// Returns a warning only on the first failure to create the directory; afterwards _dirWarned
    /// makes every call return null.
    /// </summary>
    public static string? DirProblem(Settings s)
    {
        var d = (s.LogFileDir ?? "").Trim();
        if (d.Length == 0 || _dirWarned) return null;
        try { Directory.CreateDirectory(d); return null; }
        catch (Exception ex)
        {
            _dirWarned = true;
            return string.Format(ObnoTra.Services.L10n.T("Günlük klasörü kullanılamıyor ({0}: {1}); varsayılan klasöre yazılıyor: {2}"),
                d, ex.Message, AppPaths.LogDir);
        }
    }

    /// <summary>
    /// The name uses the local date in yyyyMMdd form, so the path changes at local midnight.
    /// </summary>
    public static string TodayFile(Settings s) =>
        Path.Combine(Dir(s), Prefix + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".log");

    /// <summary>
    /// The path is computed on every call, so a new day or a changed directory switches files. Each
    /// line passes through SessionSecretMask.MaskAll before writing. Every exception is swallowed,
    /// so logging never throws to callers.
    /// </summary>
    public static void Append(Settings s, string line)
    {
        try
        {
            var path = TodayFile(s);
            lock (_gate)
            {
                if (_w == null || _wPath != path)
                {
                    _w?.Dispose();
                    _w = new StreamWriter(new FileStream(path, FileMode.Append,
                            FileAccess.Write, FileShare.ReadWrite),
                        Encoding.UTF8) { AutoFlush = false };
                    _wPath = path;
                    _flush ??= new Timer(_ => Flush(), null, 1000, 1000);
                }
                _w.WriteLine(SessionSecretMask.MaskAll(line));
            }
        }
        catch { }
    }

    public static void Flush()
    {
        lock (_gate) { try { _w?.Flush(); } catch { } }
    }

    public static void Close()
    {
        lock (_gate)
        {
            try { _w?.Dispose(); } catch { }
            _w = null;
            _flush?.Dispose();
            _flush = null;
        }
    }

    /// <summary>
    /// Returns the number of files deleted; zero or a negative keepDays disables cleanup. With
    /// keepDays 7, a file last written 8 days ago is deleted, while one written exactly at the
    /// cutoff is kept because of &gt;=. A file that fails to delete is skipped.
    /// </summary>
    public static int Cleanup(string dir, int keepDays, DateTime? now = null)
    {
        if (keepDays <= 0 || !Directory.Exists(dir)) return 0;
        var cut = (now ?? DateTime.Now).AddDays(-keepDays);
        int n = 0;
        foreach (var f in Directory.EnumerateFiles(dir, Prefix + "*.log"))
        {
            try
            {
                if (File.GetLastWriteTime(f) >= cut) continue;
                File.Delete(f);
                n++;
            }
            catch { }
        }
        return n;
    }
}
