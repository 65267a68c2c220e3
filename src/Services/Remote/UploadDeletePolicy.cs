/*
 * Decides whether upload cleanup may delete a remote entry, and formats the log line for hidden
 * entries it kept.
 */
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>Yükleme temizliğinin (+del) silme kararının saf ilkesi.</summary>
public static class UploadDeletePolicy
{
    /// <summary>Uzak girdinin silinmesine izin var mı: gizli segment taşıyan bir girdi yalnız
    /// hem yerelde hem uzak listelemede gizli girdiler dahilse silinebilir.</summary>
    public static bool Allows(IRemoteClient? client, string relative, bool localIncludesHidden)
    {
        if (!HiddenEntries.HasHiddenSegment(relative)) return true;
        if (!localIncludesHidden) return false;
        // Unwraps the client chain so the real connection is checked. An FTP client is asked
        // directly, and other site-bound clients use the site's effective ShowHidden setting. Any
        // other client refuses.
        var leaf = RemoteClientChain.Unwrap(client);
        if (leaf is FtpRemoteClient f) return f.IncludesHiddenEntries();
        return leaf is ISiteBound sb && SiteOptions.Effective(sb.BoundSite, App.Settings).ShowHidden;
    }

    /// <summary>Korunan gizli girdiler için log uyarısı.</summary>
    public static string KeptMessage(int count) =>
        string.Format(L10n.T("{0} gizli uzak girdi korundu: gizli dosyalar dahil edilmediği için silinmedi."), count);
}
