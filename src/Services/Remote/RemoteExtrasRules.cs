/*
 * Checks user input for SITE SYMLINK and chown/chgrp before it goes into a server command, and
 * finds the layer of a client chain that offers these extra commands. Of unwraps the chain to its
 * innermost client and returns null unless that client implements IRemoteExtras. If the chain has
 * a reconnecting client, the extras are wrapped in ReconnectingExtras. Any notifier is wrapped
 * outermost. The Check methods return null when the input is acceptable and a localized reason
 * otherwise. All checks share HasBad, which rejects control characters and invisible direction or
 * zero-width characters.
 */
using System.Text.RegularExpressions;
using ObnoTra;

namespace ObnoTra.Services.Remote;

public static class RemoteExtrasRules
{
    /// <summary>
    /// A name starts with a letter or underscore and is at most 32 characters long, so "www-data"
    /// is accepted and "1abc" is not.
    /// </summary>
    private static readonly Regex NameRx = new(@"^[A-Za-z_][A-Za-z0-9_.-]{0,31}\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Ten digits can exceed uint.MaxValue, so IsValidOwner also parses the value. "9999999999"
    /// matches this pattern but is then rejected.
    /// </summary>
    private static readonly Regex IdRx = new(@"^[0-9]{1,10}\z", RegexOptions.CultureInvariant);

    /// SITE SYMLINK hedefinin en çok uzunluğu (karakter).
    public const int MaxTarget = 4096;

    /// İstemci zincirinden ek uzak işlemleri (SITE SYMLINK vb.) destekleyen katmanı çöz;
    /// gerekirse yeniden bağlanma ve bildirim sarmalayıcılarıyla birlikte döner.
    public static IRemoteExtras? Of(IRemoteClient c, long? generation = null)
    {
        // The notifier is read from the original chain before unwrapping, because the innermost
        // client does not carry it.
        var notifier = RemoteClientChain.Notifier(c);
        var extras = RemoteClientChain.Unwrap(c) as IRemoteExtras;
        if (extras is null) return null;
        var reconnecting = RemoteClientChain.FirstReconnecting(c);
        // Without an explicit generation, the wrapper is pinned to the connection generation
        // current at this call.
        if (reconnecting is not null) extras = new ReconnectingExtras(reconnecting, generation ?? reconnecting.ConnectionGeneration);
        // The order of wrapping puts the notifier outside the reconnecting wrapper, so
        // notifications surround the retried call.
        return notifier is null ? extras : new NotifyingExtras(extras, notifier);
    }

    /// SITE SYMLINK diyaloğundaki bağ adını denetle; null = geçerli, aksi Türkçe neden.
    public static string CheckLinkName(string name)
    {
        if (RemotePath.IsTraversalName(name) || name.Length > 255)
            return L10n.T("Bağ adı geçersiz ('/', '..' içeremez, en çok 255 karakter).");
        if (HasBad(name)) return L10n.T("Bağ adı denetim/yön karakteri içeremez.");
        return null;
    }

    /// SITE SYMLINK diyaloğundaki hedefi denetle; null = işlenebilir, aksi Türkçe neden.
    /// ftp: hedef boşluk içeremez.
    public static string CheckTarget(string target, bool ftp)
    {
        if (string.IsNullOrWhiteSpace(target) || target.Length > MaxTarget)
            return L10n.T("Hedef boş ya da çok uzun.");
        if (HasBad(target)) return L10n.T("Hedef denetim/yön karakteri içeremez.");
        // Whitespace is allowed in targets only for non-FTP protocols.
        if (ftp && target.Any(char.IsWhiteSpace))
            return L10n.T("FTP'de SITE SYMLINK hedefi boşluk içeremez.");
        return null;
    }

    /// FTP komut parametresi olarak kullanılacak yolu denetle: boş, denetim/yön
    /// karakteri ya da boşluk içeren yol reddedilir.
    public static bool FtpPathOk(string path)
        => !string.IsNullOrEmpty(path) && !HasBad(path) && !path.Any(char.IsWhiteSpace);

    /// chown/chgrp için sahip değeri: sayısal kimlik (en çok uint.MaxValue) ya da
    /// numericOnly değilse kullanıcı/grup adı.
    public static bool IsValidOwner(string v, bool numericOnly)
        => !string.IsNullOrEmpty(v) && (IdRx.IsMatch(v) ? ulong.Parse(v) <= uint.MaxValue : !numericOnly && NameRx.IsMatch(v));

    /// <summary>
    /// Returns true for C0 controls, DEL, U+200B–U+200F, the embedding and override marks
    /// U+202A–U+202E, the isolates U+2066–U+2069, and the BOM U+FEFF.
    /// </summary>
    private static bool HasBad(string s)
    {
        foreach (var ch in s)
            if (ch < ' ' || ch == 0x7F
                || ch is >= '\u200B' and <= '\u200F' or >= '\u202A' and <= '\u202E'
                    or >= '\u2066' and <= '\u2069' or '\uFEFF')
                return true;
        return false;
    }
}
