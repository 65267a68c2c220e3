using ObnoTra.Models;
using ObnoTra.Views;

namespace ObnoTra.Services;

/// <summary>
/// Sitenin dizin listesi önbelleği, Windows kabuk menüsü ve uzak dosya çöp kutusu alanları.
/// Döndürdüğü özetler ViewModel'de gösterilir.
/// </summary>
public static class SiteNavForm
{
    /// <summary>Dizin önbelleği modu; tanımsızsa boş.</summary>
    public static string NavCacheTag(Site s) => OptionValues.Normalize(s.Options?.NavCache, OptionValues.NavCache) ?? "";

    /// <summary>Dizin önbelleği modunu yazar.</summary>
    public static void SetNavCache(Site s, string tag) => SiteConnForm.Update(s, o => o.NavCache = OptionValues.Normalize(tag, OptionValues.NavCache));

    /// <summary>Dizin önbelleği modunun gösterim metni.</summary>
    public static string NavCacheLabel(string mode) => mode switch
    {
        "Session" => L10n.T("oturum boyunca"),
        "Always" => L10n.T("her zaman (bellekte)"),
        _ => L10n.T("hiç"),
    };

    /// <summary>Windows kabuk menüsünden yükleme — yalnız true ya da silinmiş.</summary>
    public static void SetShellMenu(Site s, bool on) => SiteConnForm.Update(s, o => o.ShellUploadMenu = on ? true : null);

    /// <summary>Site çöp kutusu genel ayarı mı izliyor (hepsi boş)?</summary>
    public static bool IsRecycleGlobal(Site s) => s.Options is not { } o || (o.RecycleEnabled is null && o.RecycleOnOverwrite is null && o.RecycleDir is null && o.RecycleRetentionDays is null);

    /// <summary>Çöp kutusu ayarını bu siteden kaldırır; genel ayar uygulanır.</summary>
    public static void SetRecycleGlobal(Site s) => SiteConnForm.Update(s, o => { o.RecycleEnabled = null; o.RecycleOnOverwrite = null; o.RecycleDir = null; o.RecycleRetentionDays = null; });

    /// <summary>
    /// Sitenin çöp kutusu ayarını yazar. Geçersiz dizin ya da gün sayısında mevcut ya da geçerli (etkin) değer korunur;
    /// ikisi de geçerliyse true döner.
    /// </summary>
    public static bool SetRecycle(Site s, bool enabled, bool onOverwrite, string dirText, string daysText)
    {
        // Effective values are read before the write, so fallbacks come from the site's earlier
        // values or the global settings.
        var g = SiteOptions.Effective(s, App.Settings);
        var dir = OptionValues.RecycleDir(dirText);
        var days = ParseDays(daysText);
        SiteConnForm.Update(s, o =>
        {
            o.RecycleEnabled = enabled;
            o.RecycleOnOverwrite = onOverwrite;
            // An invalid entry keeps the site's own value, or else copies the current global one
            // into the site; after this call the site no longer counts as following the global
            // recycle settings.
            o.RecycleDir = dir ?? o.RecycleDir ?? g.RecycleDir;
            o.RecycleRetentionDays = days ?? o.RecycleRetentionDays ?? g.RecycleRetentionDays;
        });
        // False when either text was invalid, even though the flags and any valid value were
        // saved.
        return dir != null && days != null;
    }

    /// <summary>Saklama süresi: boş = 0 (süresiz), n = n gün. Geçersiz (negatif/sayı olmayan/36500'ü aşan) → null.</summary>
    public static int? ParseDays(string? text)
    {
        var v = (text ?? "").Trim();
        if (v.Length == 0) return 0;
        // NumberStyles.None rejects signs, spaces and separators, so "+5", "-5" and "1,000" all
        // give null; 36500 is 100 years of 365 days.
        return int.TryParse(v, System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var d)
               && d is >= 0 and <= 36500 ? d : null;
    }

    /// <summary>Etkin çöp kutusu ayarının özet metni.</summary>
    public static string RecycleSummary(EffectiveSiteOptions g)
    {
        if (!g.RecycleEnabled) return L10n.T("çöp kutusu kapalı");
        var parts = new List<string> { g.RecycleDir };
        if (g.RecycleOnOverwrite) parts.Add(L10n.T("üzerine yazmada da"));
        // Zero shows as unlimited, matching the empty input that ParseDays maps to 0.
        parts.Add(g.RecycleRetentionDays > 0 ? string.Format(L10n.T("{0} gün"), g.RecycleRetentionDays) : L10n.T("süresiz"));
        return string.Join(", ", parts);
    }
}
