using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>MODE Z (compressed FTP data channel): when to use it and how it went.</summary>
public static class ModeZ
{
    /// <summary>
    /// Only for a site that asks for it on a server that offers it. Then the extension decides:
    /// in include mode (Settings.ModeZIncludeMode) only the listed extensions are compressed, in
    /// skip mode everything but the listed ones, which are already compressed. A name without an
    /// extension counts as not listed; ".htaccess" counts as extension "htaccess".
    /// </summary>
    public static bool ShouldCompress(Site site, bool serverSupports, string path, Settings settings)
    {
        if (!site.UseModeZ || !serverSupports) return false;
        var ext = Path.GetExtension(path).TrimStart('.');
        bool listed = ext.Length > 0 && (settings.ModeZIncludeMode ? settings.ModeZIncludeExtensions : settings.ModeZSkipExtensions)
            .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(x => string.Equals(x.TrimStart('.'), ext, StringComparison.OrdinalIgnoreCase));
        return settings.ModeZIncludeMode ? listed : !listed;
    }

    /// <summary>Log line: file bytes, wire bytes and the share saved (never below 0 %).</summary>
    public static string Summary(long fileBytes, long wireBytes)
    {
        long saved = fileBytes > 0 ? Math.Max(0, (fileBytes - wireBytes) * 100 / fileBytes) : 0;
        return string.Format(L10n.T("MODE Z: {0} veri hatta {1} olarak gitti (%{2} kazanç)."),
            Format.Size(fileBytes), Format.Size(wireBytes), saved);
    }
}
