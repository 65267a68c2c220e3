using ObnoTra.Views;
using ObnoTra.Models;
using ObnoTra.Services;
using static ObnoTra.Models.OptionValues;

namespace ObnoTra.Services;

/// <summary>Site ayarlarındaki aktarım seçenekleri. Ayarlanmamış alan global ayara düşer.</summary>
public static class SiteXferForm
{
    /// <summary>Sitede dosya aktarım ayarı hiç ayarlanmamış → form "bu site bu konuda global'i izler" der.</summary>
    public static bool IsGlobal(Site s) => s.Options is null or { DefaultFilePerm: null, DefaultDirPerm: null,
        IgnorePermErrors: null, NameCase: null, ApplyRenameRules: null, SafeUploadFtp: null };

    /// <summary>
    /// Clears exactly the six fields IsGlobal tests, so afterwards the site follows the global
    /// settings again.
    /// </summary>
    public static void SetGlobal(Site s) => SiteConnForm.Update(s, o =>
    {
        o.DefaultFilePerm = o.DefaultDirPerm = null;
        o.IgnorePermErrors = null; o.NameCase = null; o.ApplyRenameRules = null; o.SafeUploadFtp = null;
    });

    /// <returns>İki izin girdisi de geçerliyse <b>true</b>; geçersiz olanın yerine mevcut ya da global değer
    /// kalır.</returns>
    public static bool Set(Site s, string filePerm, string dirPerm, bool ignorePermErrors, string nameCase,
        bool renameRules, bool safeFtp)
    {
        // Taken before Update, so the fallback reflects the site's values before this edit.
        var g = SiteOptions.Effective(s, App.Settings);
        var fp = NormalizePerm(filePerm);
        var dp = NormalizePerm(dirPerm);
        SiteConnForm.Update(s, o =>
        {
            // A valid or blank input wins, stored as "" when blank. An invalid one keeps the
            // stored site value, or else the effective value as text: 420 becomes "644".
            o.DefaultFilePerm = fp ?? o.DefaultFilePerm ?? PermText(g.DefaultFilePerm);
            o.DefaultDirPerm  = dp ?? o.DefaultDirPerm  ?? PermText(g.DefaultDirPerm);
            o.IgnorePermErrors = ignorePermErrors;
            // When Normalize yields null, "AsIs" is stored.
            o.NameCase         = Normalize(nameCase, NameCase) ?? "AsIs";
            o.ApplyRenameRules = renameRules;
            o.SafeUploadFtp    = safeFtp;
        });
        // The other fields are saved even when this returns false.
        return fp != null && dp != null;
    }

    /// <summary>Güvenli yükleme etkin veri bağlantısı kipiyle birlikte seçildiyse uyarı metni; aksi halde
    /// <c>null</c>.</summary>
    public static string? SafeActiveWarning(EffectiveSiteOptions e)
        => e.SafeUploadFtp && e.DataConnection is "Active" or "Eprt"
            ? L10n.T("Güvenli yükleme etkin veri bağlantısı kipinde desteklenmez — LIST verisi doğrulanamaz; Pasif kipi seçin ya da güvenli yüklemeyi bu site için kapatın.")
            : null;

    /// <summary>Boş girdi → <c>""</c>; geçersiz metin → <c>null</c>; aksi halde üç haneli sekizlik izin.</summary>
    public static string? NormalizePerm(string text)
    {
        // Null is treated like blank input.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return "";
        return UploadPerm(t) is { } bits ? PermText(bits) : null;
    }

    /// <summary>
    /// Masks to the nine rwx bits and pads to three octal digits: 493 → "755", 8 → "010", 2541
    /// (setuid plus 755) → "755". Null → "".
    /// </summary>
    public static string PermText(int? mode) => mode is { } m ? System.Convert.ToString(m & 0x1FF, 8).PadLeft(3, '0') : "";

    /// <summary>Dosya ve klasör izinleri için uyarılar, satır satır; uyarı yoksa <c>null</c>.</summary>
    public static string? Warning(string filePerm, string dirPerm)
    {
        var warnings = new List<string>();
        // Blank or unparsable input yields no warning.
        if (UploadPerm(filePerm.Trim()) is { } fp && PermissionBits.Warning(fp, false) is { } fw)
            warnings.Add(L10n.T("Dosya: ") + fw);
        if (UploadPerm(dirPerm.Trim()) is { } dp && PermissionBits.Warning(dp, true) is { } dw)
            warnings.Add(L10n.T("Klasör: ") + dw);
        return warnings.Count == 0 ? null : string.Join("\n", warnings);
    }

    /// <summary>Etkin aktarım ayarlarının kısa özeti.</summary>
    public static string Summary(EffectiveSiteOptions g)
    {
        // A missing side prints as "-": file 420 with no folder value gives "644/-".
        var parts = new List<string>
        {
            g.DefaultFilePerm != null || g.DefaultDirPerm != null
                ? $"{(g.DefaultFilePerm is null ? "-" : PermText(g.DefaultFilePerm))}/{(g.DefaultDirPerm is null ? "-" : PermText(g.DefaultDirPerm))}"
                : L10n.T("izin yok"),
        };
        // Any value other than "AsIs" and "Lower" is reported as upper case.
        if (g.NameCase != "AsIs") parts.Add(g.NameCase == "Lower" ? L10n.T("küçük harf") : L10n.T("BÜYÜK harf"));
        if (g.ApplyRenameRules) parts.Add(L10n.T("kurallar"));
        if (g.SafeUploadFtp) parts.Add(L10n.T("FTP geçici ad"));
        return string.Join(", ", parts);
    }
}
