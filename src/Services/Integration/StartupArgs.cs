/*
 * Checks the command-line arguments the app is started with, as the shell menu's command writes
 * them (`"exe" --upload-site {id:D} "%1"`) or as the URL and cleanup flags. For an upload it
 * checks, in order: the flag, the argument count, the site id and the path count, then passes each
 * path through LocalPath. The first failure stops parsing and returns its message, with the
 * request left null.
 */
using ObnoTra.Models;

namespace ObnoTra.Services.Integration;

/// <summary>Komut satırını olduğu gibi verilmiş kabul eder; ham metinden yeniden kestirilmez.</summary>
public static class StartupArgs
{
    public const string UploadFlag = "--upload-site";
    public const string OpenUrlFlag = "--open-url";
    public const string CleanupFlag = "--shell-cleanup";
    public const int MaxPaths = 1000;

    public sealed record UploadRequest(Guid SiteId, IReadOnlyList<string> Paths);

    public static bool IsUpload(string[] args) => args.Length > 0 && args[0] == UploadFlag;
    public static bool IsOpenUrl(string[] args) => args.Length > 0 && args[0] == OpenUrlFlag;
    /// <summary>
    /// Cleanup must be the only argument, while the upload and URL checks look only at the first
    /// one.
    /// </summary>
    public static bool IsCleanup(string[] args) => args.Length == 1 && args[0] == CleanupFlag;

    public static bool TryParseUpload(string[] args, out UploadRequest? req, out string error)
    {
        req = null; error = "";
        if (!IsUpload(args)) { error = L10n.T("Geçersiz komut satırı."); return false; }
        if (args.Length < 3) { error = L10n.T("Gönderilecek dosya verilmedi."); return false; }

        // Only the 36-character "D" form that Command writes is accepted, so a 32-character "N"
        // form or a braced id fails, and so does the all-zero guid.
        if (args[1].Length != 36 || !Guid.TryParseExact(args[1], "D", out var guid) || guid == Guid.Empty)
        { error = L10n.T("Site kimliği geçersiz."); return false; }

        // args[0] is the flag and args[1] the id, so the path count is Length - 2: 1002 arguments
        // pass with 1000 paths, and 1003 fail.
        if (args.Length - 2 > MaxPaths)
        { error = string.Format(L10n.T("Tek seferde en çok {0} öğe gönderilir."), MaxPaths); return false; }

        var paths = new List<string>();
        for (int i = 2; i < args.Length; i++)
        {
            var p = LocalPath(args[i], out var why);
            if (p == null) { error = why; return false; }
            // Duplicates are compared without case and the first spelling is kept; each check
            // scans the list, which holds at most MaxPaths entries.
            if (!paths.Contains(p, StringComparer.OrdinalIgnoreCase)) paths.Add(p);
        }
        req = new UploadRequest(guid, paths);
        return true;
    }

    /// <summary>
    /// Bağlantı tek argüman olarak gelir ve burada bir daha bölünmez — bölmek tırnaklı ya da
    /// boşluklu bağlantıları bozardı.
    /// </summary>
    public static bool TryParseOpenUrl(string[] args, out SafeUrl.Parsed? url, out string error)
    {
        url = null; error = "";
        if (!IsOpenUrl(args) || args.Length != 2)
        { error = L10n.T("Geçersiz komut satırı."); return false; }

        if (!SafeUrl.TryParse(args[1], out url, out var why))
        { error = SafeUrl.Explain(why); return false; }
        return true;
    }

    /// <summary>
    /// Kabuktan gelen yerel yolu sınar.
    /// BiDi/görünmez karakter: Gezgin'den gelen ad "fatura[LRO]2024.exe" gibi görünebilir.
    /// </summary>
    public static string? LocalPath(string? raw, out string why)
    {
        why = "";
        if (string.IsNullOrEmpty(raw) || raw.Length > 32767) { why = L10n.T("Yol geçersiz."); return null; }

        foreach (char c in raw)
        {
            if (c < ' ' || c == 127 || c == '"' || ShellSendMenu.IsBidiOrInvisible(c))
            { why = L10n.T("Yolda denetim karakteri var."); return null; }
        }
        // Device prefixes and a leading "//" are refused before the full-qualification test.
        if (raw.StartsWith(@"\\?\", StringComparison.Ordinal) || raw.StartsWith(@"\\.\", StringComparison.Ordinal)
            || raw.StartsWith("//", StringComparison.Ordinal)) { why = L10n.T("Aygıt yolları kabul edilmez."); return null; }
        if (!Path.IsPathFullyQualified(raw)) { why = L10n.T("Yol mutlak olmalı."); return null; }
        // Skip(1) drops the root segment. The check runs on the raw text because GetFullPath would
        // collapse "..": C:\a\..\b is refused here instead of becoming C:\b.
        if (raw.Split('\\', '/').Skip(1).Any(s => s == "." || s == ".."))
        { why = L10n.T("Yolda '..' kesimi var."); return null; }

        string full;
        try { full = Path.GetFullPath(raw); }
        catch { why = L10n.T("Yol geçersiz."); return null; }
        if (!File.Exists(full) && !Directory.Exists(full))
        { why = string.Format(L10n.T("Bulunamadı: {0}"), full); return null; }

        // Seçilen yol ya da üst klasörlerinden biri bağlantıysa reddedilir; yoksa bağlantının
        // arkasındaki gerçek klasörden dosya sessizce gönderilirdi.
        var link = LocalPathSafety.LinkInPath(full);
        if (link != null)
        {
            why = string.Format(
                L10n.T("Seçilen yol bir bağlantı (symlink/junction) üzerinden geçiyor: {0} → {1}. Gönderilmedi; gerçek klasörü seçin."),
                link, LocalPathSafety.LinkTargetOf(link));
            return null;
        }
        // The caller gets the normalized path from GetFullPath, not the raw argument.
        return full;
    }
}
