using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>
/// "Etiketli karantina" — Windows Zone.Identifier (alternate data stream). İndirilen dosyayı
/// İnternet bölgesi (ZoneId=3) olarak işaretler; Office, PowerShell ve Explorer bu işareti okuyup
/// dosyaya daha az güvenir.
/// </summary>
/// <remarks>
/// YAZARKEN yol NORMALİZE EDİLMEZ — ADS öneki olduğu gibi eklenir.
/// </remarks>
public static class Motw
{
    /// Yol DOĞRULAMASI (LocalPathSafety) burada yapılır; doğrulanamayan yola Zone.Identifier yazılmaz.
    public static void MarkIfSafe(string? root, string path, Site? site = null)
    {
        // Zone.Identifier is an NTFS alternate data stream, so marking is skipped entirely on
        // other platforms.
        if (!OperatingSystem.IsWindows()) return;
        var st = App.Settings;
        // A null Settings does not match this pattern, so marking goes ahead when no settings are
        // loaded. Only an explicit false turns it off.
        if (st is { MarkDownloadsFromInternet: false }) return;
        if (!File.Exists(path)) return;
        try
        {
            // With no root given, the file's own folder becomes the root, so the chain check still
            // runs against a real directory.
            root = string.IsNullOrEmpty(root) ? Path.GetDirectoryName(Path.GetFullPath(path)) : root;
            if (root is null) return;
            if (LocalPathSafety.ValidateRootChain(root, out _) is null ||
                LocalPathSafety.Validate(root, path, out _) is null) return;
            // Existence is checked again after validation because the file can disappear between
            // the first check and here.
            if (!File.Exists(path)) return;
            Mark(path, site);
        }
        catch { /* yazılamayan etiketleme öneridir */ }
    }

    /// <summary>Ayar açıksa dosyayı İnternet bölgesi olarak işaretler; başarılıysa true.</summary>
    public static bool Mark(string localPath, Site? site = null)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // Ayar kapatılmışsa hiçbir çağrı marker yazmasın.
            var st = App.Settings;
            if (st is { MarkDownloadsFromInternet: false }) return false;
            if (!File.Exists(localPath)) return false;
            var hostUrl = site == null ? "" : Scheme(site) + "://" + site.Host + "/";
            // Denetim karakteri içeren adres yazılmaz.
            if (hostUrl.Any(char.IsControl)) hostUrl = "";
            var body = "[ZoneTransfer]\r\nZoneId=3\r\n" + (hostUrl.Length > 0 ? $"HostUrl={hostUrl}\r\n" : "");
            File.WriteAllText(localPath + ":Zone.Identifier", body);
            return true;
        }
        catch { return false; } // ADS desteklenmiyor (ör. FAT/ağ) — sessizce geç
    }

    /// <summary>
    /// Protocols not listed here fall back to "https".
    /// </summary>
    private static string Scheme(Site s) => s.Protocol switch
    {
        Protocol.Sftp => "sftp",
        Protocol.Ftp => "ftp",
        Protocol.FtpsExplicit or Protocol.FtpsImplicit => "ftps",
        _ => "https"
    };

    /// <summary>
    /// Zone.Identifier'da [ZoneTransfer] bölümü ve orada tam olarak bir ZoneId satırı varsa ve bu satır
    /// aynen "ZoneId=3" ise true döner.
    /// </summary>
    public static bool HasValidMark(string localPath)
    {
        if (!OperatingSystem.IsWindows()) return false;
        string all;
        try
        {
            // ADS üzerinden NORMALIZE EDİLMEMİŞ yol.
            all = File.ReadAllText(localPath + ":Zone.Identifier");
        }
        catch { return false; }
        var inZt = false;
        var hasHeader = false;
        int ztZoneIds = 0, zone3Ids = 0;
        // Converting CRLF first lets both CRLF and LF files split into the same lines.
        foreach (var rawLine in all.Replace("\r\n", "\n").Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.StartsWith('['))
            {
                // Any other section header closes the ZoneTransfer section, so ZoneId lines under
                // it are not counted.
                inZt = line == "[ZoneTransfer]";
                hasHeader |= inZt;
                continue;
            }
            // The case-insensitive prefix counts variants like "zoneid=4" or "ZoneId = 3" toward
            // the total. An extra or altered line therefore invalidates the mark.
            if (inZt && line.StartsWith("ZoneId", StringComparison.OrdinalIgnoreCase))
            {
                ztZoneIds++;
                if (line == "ZoneId=3")
                {
                    // Yalnız AYNEN satır sayılır.
                    zone3Ids++;
                }
            }
        }
        // Example: "ZoneId=3" followed by "ZoneId=2" gives 2 and 1, so the result is false.
        return hasHeader && ztZoneIds == 1 && zone3Ids == 1;
    }
}
