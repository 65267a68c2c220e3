using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Models;
namespace ObnoTra.Services.Panels;
/// <summary>PanelApiSite — panel API'lerinden ortak okuma modeli. FTP hesap
/// adı domain'den yeniden türetilebilir: "obnotra_" + (domain küçük, ASCII)
/// + kısa hash.</summary>
public sealed record PanelApiSite(string Domain, string Owner, string DocRoot,
    string Note = "")
{
    /// <summary>Aynı domain ↔ aynı kullanıcı adı; domain küçük harf, rakam ve
    /// alt çizgiye indirgenip ilk 11 karakteri + SHA-256'nın ilk 8 hex
    /// karakteri.</summary>
    public string FtpUser =>
        "obnotra_" + Sanitized[..Math.Min(Sanitized.Length, 11)] + "_" +
        Convert.ToHexStringLower(System.Security.Cryptography.SHA256
            .HashData(Encoding.UTF8.GetBytes(Domain.ToLowerInvariant())))
            [..8];
    /// <summary>Hash eklenmeden önce üretilen eski ad (ilk 20 karakter);
    /// eski hesapları eşleştirmek için okunur.</summary>
    public string FtpUserOld => "obnotra_" + Sanitized[..Math.Min(Sanitized.Length, 20)];
    /// <summary>
    /// Every character other than an ASCII letter or digit becomes '_', so "my-site.com" gives
    /// "my_site_com". Domains that clean to the same text, such as "a-b.com" and "a.b-com", are
    /// still told apart by the hash in FtpUser.
    /// </summary>
    private string Sanitized => new([.. Domain.ToLowerInvariant()
        .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '_')]);
}
