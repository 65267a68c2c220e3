/*
 * Resolves which transfer preset applies to a site or a file, checks a preset list before saving,
 * and builds a one-line summary. Lookups go through All, which drops null and unnamed presets, and
 * then through Select. Select honours a site's explicit choice before falling back to the first
 * auto-select preset whose site and file masks match. Masks are parsed by FileMask with the
 * transfer separators and a 250 ms timeout. A mask that reports errors or yields no tokens never
 * matches. MaskCache lets repeated selections share parsed masks.
 */
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using System.Linq;
using ObnoTra.Services.Importers;

namespace ObnoTra.Models;

/// <summary>Ön ayarları (ayar dosyasındaki Settings.TransferPresets) çözer, seçer,
/// doğrular ve özetler.</summary>
public static class TransferPresets
{
    public const string None = "";
    /// <summary>
    /// Validate reports trimmed names longer than this.
    /// </summary>
    public const int MaxNameLength = 64;

    public static IEnumerable<TransferPreset> All(Settings s)
        => (s.TransferPresets ?? new()).Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name));

    /// <summary>
    /// Compares trimmed names case-insensitively and returns the first match. A blank name returns
    /// null. All has already removed presets with blank names, so p.Name is non-null here.
    /// </summary>
    public static TransferPreset? Find(Settings s, string name)
        => string.IsNullOrWhiteSpace(name) ? null
            : All(s).FirstOrDefault(p => string.Equals(p.Name.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Passes no file name, so only auto-select presets with an empty file mask can be chosen.
    /// </summary>
    public static TransferPreset? ForSite(Site site, Settings s)
        => site == null ? null : Select(site, All(s).ToList(), null, 0, null, DateTime.Now, null);

    /// <summary>
    /// Size and modified time are tested against mask conditions, with the current local time as
    /// the reference for date conditions.
    /// </summary>
    public static TransferPreset? ForFile(Site site, Settings s, string fileName, long size, DateTime? modified)
        => Select(site, All(s).ToList(), fileName, size, modified, DateTime.Now, null);

    /// <summary>
    /// The explicit site choice wins outright. Otherwise presets are tried in list order and the
    /// first match wins. For example, an explicit choice of "" gives null even if auto presets
    /// match, "web " picks a preset named "Web", and null falls through to auto-selection.
    /// </summary>
    internal static TransferPreset? Select(Site site, IReadOnlyList<TransferPreset> list, string? fileName,
                                           long size, DateTime? modified, DateTime now,
                                           MaskCache? masks)
    {
        // Sitede açıkça seçilmiş ön ayar varsa yalnız o; boş seçim = ön ayar yok.
        var sel = site.Options?.TransferPreset;
        // A non-blank choice that names no preset in the list returns null; it does not fall back
        // to auto-selection.
        if (sel != null)
            return string.IsNullOrWhiteSpace(sel) ? null
                : list.FirstOrDefault(p => string.Equals(p.Name.Trim(), sel.Trim(), StringComparison.OrdinalIgnoreCase));

        foreach (var p in list)
        {
            // Presets with AutoSelect off are only reachable through an explicit site choice.
            if (!p.AutoSelect || !SiteMatches(p, site, masks)) continue;
            // Without a file, only presets with no file mask qualify. With a file, an empty file
            // mask also matches, so such a preset placed earlier shadows later file-specific ones.
            if (fileName == null
                ? string.IsNullOrWhiteSpace(p.FileMask) : FileMatches(p, fileName, size, modified, now, masks))
                return p;
        }
        return null;
    }

    /// <summary>Her maskeyi yalnız bir kez ayrıştırıp saklar.</summary>
    internal sealed class MaskCache
    {
        /// <summary>
        /// A null parse result is cached too, so an invalid mask is parsed once and then keeps
        /// failing without being reparsed.
        /// </summary>
        public List<FileMask.Token>? Get(string mask)
        {
            if (_d.TryGetValue(mask, out var r)) return r;
            return _d[mask] = TransferPresets.Parse(mask);
        }
        /// <summary>
        /// The ordinal key means masks that differ only in letter case are parsed and stored
        /// separately.
        /// </summary>
        private readonly Dictionary<string, List<FileMask.Token>?> _d = new(StringComparer.Ordinal);
    }

    private static readonly TimeSpan MaskTimeout = TimeSpan.FromMilliseconds(250);

    private static List<FileMask.Token>? Parse(string? mask)
    {
        var errors = new List<string>();
        var tokens = FileMask.Parse(mask, FileMask.TransferSeparators, false, MaskTimeout, errors);
        // Any parse error or an empty token list turns into null, which the match methods treat as
        // no match.
        return errors.Count == 0 && tokens.Count > 0 ? tokens : (List<FileMask.Token>?)null;
    }

    public static bool SiteMatches(TransferPreset p, Site site) => SiteMatches(p, site, null);

    /// <summary>
    /// Tokens are alternatives, and the mask matches if any token without conditions matches the
    /// site name or the host. A null name or host is matched as an empty string.
    /// </summary>
    internal static bool SiteMatches(TransferPreset p, Site site, MaskCache? masks)
    {
        // An empty site mask accepts every site.
        if (string.IsNullOrWhiteSpace(p.SiteMask)) return true;
        // With a cache, the cached result is used and a cached null is not reparsed. Without one,
        // the mask is parsed on each call.
        var set = masks?.Get(p.SiteMask) ?? (masks == null ? Parse(p.SiteMask) : null);
        if (set == null) return false;
        // Ad VEYA host.
        foreach (var t in set)
            if (t.Conditions.Count == 0
                && (FileMask.NameMatches(t, site.Name ?? "") == true
                    || FileMask.NameMatches(t, site.Host ?? "") == true)) return true;
        return false;
    }

    /// <summary>Verilen ad+boyut+tarihle ön ayarın maskesi uyuyor mu - ad maskesi
    /// yetmiyor, koşullar da sağlanmalı.</summary>
    public static bool FileMatches(TransferPreset p, string fileName, long size, DateTime? modified, DateTime now)
        => FileMatches(p, fileName, size, modified, now, null);

    /// <summary>
    /// Tokens are alternatives: one token whose name matches and whose conditions all pass is
    /// enough. For example, if the first token's name fails and the second's name and size
    /// condition pass, the result is true.
    /// </summary>
    internal static bool FileMatches(TransferPreset p, string fileName, long size, DateTime? modified, DateTime now,
                                     MaskCache? masks)
    {
        // An empty file mask accepts every file and ignores size and date.
        if (string.IsNullOrWhiteSpace(p.FileMask)) return true;
        var set = masks?.Get(p.FileMask) ?? (masks == null ? Parse(p.FileMask) : null);
        if (set == null) return false;
        foreach (var t in set)
        {
            // NameMatches returns a nullable bool, and anything other than true, including null,
            // skips the token.
            if (FileMask.NameMatches(t, fileName) != true) continue;
            var ok = true;
            // Every condition must return exactly true. One failing or null condition rejects this
            // token but not the later ones.
            foreach (var c in t.Conditions)
                if (c.Test(size, modified, now) != true) { ok = false; break; }
            if (ok) return true;
        }
        return false;
    }

    /// <summary>Panelde kaydetmeden önce: boş/uzun isim, aynı isim çift, geçersiz mask/izin/
    /// değer.</summary>
    public static List<string> Validate(IReadOnlyList<TransferPreset> list)
    {
        var issues = new List<string>();
        // The check ignores case, so "Web" and "web" are reported as duplicates. Only names that
        // pass the length and character checks are recorded.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in list)
        {
            // Names are trimmed before every check, so " a " and "a" count as the same name.
            var name = (p.Name ?? "").Trim();
            var label = name.Length == 0 ? L10n.T("(adsız)") : name;
            if (name.Length == 0) issues.Add(L10n.T("Ön ayarın adı boş olamaz."));
            else if (name.Length > MaxNameLength || name.Any(ImportText.IsBadChar))
                issues.Add(string.Format(L10n.T("{0}: ad çok uzun ya da denetim karakteri içeriyor."), label));
            else if (!seen.Add(name)) issues.Add(string.Format(L10n.T("{0}: aynı adda iki ön ayar var."), label));

            // Yalnız DOLUYSA: boş alanlar "verilmedi" demek.
            if (p.DefaultFilePerm is { Length: > 0 } fp && OptionValues.UploadPerm(fp) == null)
                issues.Add(string.Format(L10n.T("{0}: dosya izni geçersiz (ör. 644)."), label));
            // Permissions are checked only when non-empty, because an empty string means the value
            // was not given.
            if (p.DefaultDirPerm is { Length: > 0 } dp && OptionValues.UploadPerm(dp) == null)
                issues.Add(string.Format(L10n.T("{0}: klasör izni geçersiz (ör. 755)."), label));
            // The allowed range is 1 to 32 inclusive, and null means not set.
            if (p.MaxConnections is int mc && (mc < 1 || mc > 32)) issues.Add(string.Format(L10n.T("{0}: eşzamanlı aktarım 1–32 olmalı."), label));
            // Unlike permissions, transfer type and name case are checked whenever they are
            // non-null.
            if (p.TransferType != null && OptionValues.Normalize(p.TransferType, OptionValues.TransferType) == null)
                issues.Add(string.Format(L10n.T("{0}: aktarım türü geçersiz."), label));
            if (p.NameCase != null && OptionValues.Normalize(p.NameCase, OptionValues.NameCase) == null)
                issues.Add(string.Format(L10n.T("{0}: ad harfi geçersiz."), label));

            // Both masks are parsed afresh without the cache, and each parse error is reported
            // with the preset's label in front. Site masks may not carry size or date conditions,
            // because SiteMatches ignores tokens that have conditions.
            foreach (var (mask, siteOnly) in new[] { (p.SiteMask, true), (p.FileMask, false) })
            {
                if (string.IsNullOrWhiteSpace(mask)) continue;
                var mErr = new List<string>();
                var toks = FileMask.Parse(mask, FileMask.TransferSeparators, false, MaskTimeout, mErr);
                foreach (var e in mErr) issues.Add(label + ": " + e);
                if (siteOnly && toks.Any(t => t.Conditions.Count > 0))
                    issues.Add(string.Format(L10n.T("{0}: site maskesinde boyut/tarih koşulu kullanılamaz."), label));
            }
        }
        // An empty list means the presets may be saved. One preset can add several issues.
        return issues;
    }

    /// <summary>Listede gösterilen kısa özet - dolu alanlar sırayla, "," ile ayrılmış.</summary>
    public static string Summary(TransferPreset p)
    {
        var parts = new List<string>();
        // Only values that Normalize accepts are shown. A canonical value other than Ascii or
        // Binary is labelled as the automatic type.
        if (OptionValues.Normalize(p.TransferType, OptionValues.TransferType) is { } tt)
            parts.Add(tt == "Ascii" ? "ASCII"
                    : tt == "Binary" ? Services.L10n.T("ikili") : Services.L10n.T("otomatik tür"));
        if (p.MaxConnections is int n) parts.Add(string.Format(Services.L10n.T("{0} eşzamanlı"), n));
        if (p.SafeUploadFtp is bool suf) parts.Add(suf ? Services.L10n.T("FTP geçici ad") : Services.L10n.T("FTP doğrudan"));
        // AsIs is left out, and any value other than Lower is shown as upper case.
        if (OptionValues.Normalize(p.NameCase, OptionValues.NameCase) is { } nc and not "AsIs")
            parts.Add(nc == "Lower" ? Services.L10n.T("küçük harf") : Services.L10n.T("BÜYÜK harf"));
        if (p.ApplyRenameRules is bool ar) parts.Add(ar ? Services.L10n.T("kurallar") : Services.L10n.T("kurallar kapalı"));
        if (p.PreserveUploadTimestamp is bool pt) parts.Add(pt ? Services.L10n.T("zaman damgası") : Services.L10n.T("zaman damgası yok"));
        // If either permission is set, both are shown, with "-" for a missing one. For example,
        // file "644" with no folder value gives "644/-".
        if (p.DefaultFilePerm != null || p.DefaultDirPerm != null)
            parts.Add($"{(string.IsNullOrEmpty(p.DefaultFilePerm) ? "-" : p.DefaultFilePerm)}/" +
                      $"{(string.IsNullOrEmpty(p.DefaultDirPerm) ? "-" : p.DefaultDirPerm)}");
        if (p.AutoSelect) parts.Add(Services.L10n.T("otomatik"));
        // Returns an empty string when no field is set and AutoSelect is off.
        return string.Join(", ", parts);
    }
}
