/*
 * Maps a user-typed server-side list flag group such as "-a" to FluentFTP list options. Empty
 * input succeeds with no options. On every failure, options are reset to 0 and error holds the
 * localized reason.
 */
using System.Text.RegularExpressions;
using ObnoTra;
using FluentFTP;

namespace ObnoTra.Services.Remote;

public static class RemoteListFlags
{
    private static readonly Regex Allowed = new(@"^-[A-Za-z]{1,6}$", RegexOptions.CultureInvariant);

    public static bool TryMap(string text, out FtpListOption options, out string error)
    {
        options = 0; error = null;
        if (string.IsNullOrEmpty(text)) return true;
        // In this pattern, $ also matches before a trailing newline, so "-a\n" would pass the
        // regex. The per-character test rejects it.
        if (text.Length > 7 || !Allowed.IsMatch(text) || text.Skip(1).Any(ch => !((ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z') || ch == '-')))
        {
            error = L10n.T("Sunucu tarafı süzgeç yalnız '-a' gibi tek bir bayrak grubu olabilir (tire + en çok 6 harf; boşluk, satır sonu ya da başka karakter yok).");
            return false;
        }
        foreach (var ch in text.Skip(1))
        {
            switch (ch)
            {
                // Both -a and -A map to AllFiles.
                case 'a': case 'A': options |= FtpListOption.AllFiles; break;
                // -l is accepted but adds no option.
                case 'l': break;
                case 'L':
                    error = L10n.T("'-L' (sembolik bağları çöz) desteklenmiyor: FluentFTP'de karşılığı yok. Bağlantılar Seçenekler → Tolerans'taki bağlantı kuralıyla çözülür.");
                    // Options are cleared, so a caller never receives flags that were partly
                    // mapped.
                    options = 0; return false;
                case 'R':
                    error = L10n.T("'-R' (özyinelemeli liste) desteklenmiyor: panel, aktarım ve eşitleme klasör klasör listeler.");
                    options = 0; return false;
                default:
                    error = string.Format(L10n.T("'-{0}' bayrağı desteklenmiyor. Desteklenenler: -a (gizli dosyalar), -A, -l."), ch);
                    options = 0; return false;
            }
        }
        return true;
    }
}
