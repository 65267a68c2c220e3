/*
 * Chooses the folder to move up to. This is the parent by path, unless the site's effective
 * ParentMode is "Physical" and the innermost client implements IPhysicalParent. In that case the
 * server-reported parent is used after Validate accepts it. Every fallback is logged when a log
 * callback is given and returns the logical parent. Cancellation is the only failure that
 * propagates.
 */
using ObnoTra;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

public static class RemoteParent
{
    /// Sunucudan kabul edilen en uzun yol.
    public const int MaxPathLength = 4096;

    public static async Task<string> ResolveAsync(IRemoteClient client, Site site, string path,
        Action<LogLevel, string>? log, CancellationToken ct)
    {
        var logical = RemotePath.Parent(path);
        // The root and non-physical modes return the parent by path without asking the server.
        if (SiteOptions.Effective(site, App.Settings).ParentMode != "Physical"
            || RemotePath.Normalize(path) == "/") return logical;
        if (RemoteClientChain.Unwrap(client) is not IPhysicalParent capable)
        {
            log?.Invoke(LogLevel.Info, L10n.T("Fiziksel üst klasör bu protokolde yok; yol üzerinden üst klasöre gidiliyor."));
            return logical;
        }
        string raw;
        try { raw = await capable.PhysicalParentAsync(path, ct).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            log?.Invoke(LogLevel.Warn, L10n.T("Fiziksel üst klasör alınamadı; yol üzerinden üst klasöre gidiliyor: ") + e.Message);
            return logical;
        }
        var validated = Validate(raw);
        if (validated is null)
        {
            log?.Invoke(LogLevel.Warn, L10n.T("Sunucunun bildirdiği üst klasör yolu güvenli değil; yol üzerinden üst klasöre gidiliyor."));
            return logical;
        }
        return validated;
    }

    /// <summary>
    /// Accepts only absolute paths up to MaxPathLength with no control, direction or zero-width
    /// characters and no backslash. It returns the normalized path, or null when RemotePath.TooDeep
    /// rejects it.
    /// </summary>
    internal static string? Validate(string? raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Length > MaxPathLength) return null;
        if (!raw.StartsWith('/')) return null;
        foreach (var ch in raw)
            if (ch < ' ' || ch == 0x7F || ch is >= '\u200B' and <= '\u200F' or >= '\u202A' and <= '\u202E'
                or >= '\u2066' and <= '\u2069' or '\uFEFF' or '\\') return null;
        var norm = RemotePath.Normalize(raw);
        return RemotePath.TooDeep(norm) ? null : norm;
    }
}
