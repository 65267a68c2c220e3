using System.Globalization;
using ObnoTra.Models;
using ObnoTra.Services.Remote;
using ObnoTra.Views;

namespace ObnoTra.Services;

/// <summary>
/// Süzgeç formlarının (FilterWindow, FindFilesWindow, MaskListEditor, Site Yöneticisi) mantığı:
/// maske bölme/birleştirme, boyut/tarih/gün alanlarının okunması, çapraz denetimler ve
/// "Dene" satırı. WPF'siz, böylece pencere açmadan sınanır.
/// </summary>
public static class FilterForm
{
    /// <summary>
    /// Same limit TransferFilter honours for "last N days"; larger counts would be ignored there,
    /// so the form refuses them instead of saving a filter that silently does nothing.
    /// </summary>
    private const int MaxDays = 100000;

    /// <summary>Sunucu tarafı liste bayrakları yalnız FTP ailesinin LIST komutunda uygulanır.</summary>
    public static bool RemoteApplies(Protocol p) => SiteConnForm.IsFtp(p);

    /// <summary>
    /// Maske metnini aktarım ayraçlarıyla (; satır sonu sekme) böler; boş parçalar düşer. FileMask
    /// aynı ayraçlarla okur, böylece listede görünen her satır motorun gördüğü bir maskedir.
    /// </summary>
    public static List<string> SplitMasks(string? text)
        => (text ?? "").Split(FileMask.TransferSeparators, StringSplitOptions.RemoveEmptyEntries)
            .Select(m => m.Trim()).Where(m => m.Length > 0).ToList();

    /// <summary>Maskeleri ayarlarda saklandığı biçimde ';' ile birleştirir.</summary>
    public static string JoinMasks(IEnumerable<string> masks) => string.Join(";", masks);

    /// <summary>
    /// Bytes in the largest unit that divides them exactly, so the text reads back to the same
    /// value through TryParseSize: 10485760 → "10M", 1500 → "1500". Null → "".
    /// </summary>
    public static string FormatSize(long? bytes)
    {
        if (bytes is not { } b) return "";
        foreach (var (unit, mult) in new[] { ("T", 1L << 40), ("G", 1L << 30), ("M", 1L << 20), ("K", 1L << 10) })
            if (b != 0 && b % mult == 0) return (b / mult).ToString(CultureInfo.InvariantCulture) + unit;
        return b.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The invariant form FileMask's date conditions accept: the day alone at midnight, else with
    /// minutes, and seconds only when there are some. Null → "".
    /// </summary>
    public static string FormatDate(DateTime? date)
    {
        if (date is not { } d) return "";
        var pattern = d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : d.Second == 0 ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd HH:mm:ss";
        return d.ToString(pattern, CultureInfo.InvariantCulture);
    }

    /// <summary>Boş metin = sınır yok (null). Birimler maskelerdeki gibi: B K M G T (1024).</summary>
    public static bool TryParseSize(string? text, out long? value, out string error)
    {
        value = null; error = "";
        var t = (text ?? "").Trim();
        if (t.Length == 0) return true;
        // Read through FileMask's own condition parser, so "10M" means here exactly what it means
        // in a mask condition.
        if (!ParseValue(t, out var c, out error)) return false;
        if (!c.IsSize) { error = string.Format(L10n.T("'{0}' bir boyut değil (örnek: 500K, 10M, 2G)"), t); return false; }
        value = c.Bytes;
        return true;
    }

    /// <summary>Boş metin = sınır yok (null). Biçim: 2026-01-01 ya da 2026-01-01 14:30.</summary>
    public static bool TryParseDate(string? text, out DateTime? value, out string error)
    {
        value = null; error = "";
        var t = (text ?? "").Trim();
        if (t.Length == 0) return true;
        if (!ParseValue(t, out var c, out error)) return false;
        // A relative time such as 7D parses as a condition too, but a date field needs a fixed day.
        if (c.Absolute is not { } d) { error = string.Format(L10n.T("'{0}' bir tarih değil (örnek: 2026-01-01 ya da 2026-01-01 14:30)"), t); return false; }
        value = d;
        return true;
    }

    /// <summary>Boş metin = kapalı (null); aksi halde 1..100000 arası tam gün sayısı.</summary>
    public static bool TryParseDays(string? text, out int? value, out string error)
    {
        value = null; error = "";
        var t = (text ?? "").Trim();
        if (t.Length == 0) return true;
        if (!int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n < 1 || n > MaxDays)
        {
            error = string.Format(L10n.T("'{0}' geçersiz: gün sayısı 1 ile {1} arasında bir tam sayı olmalı."), t, MaxDays);
            return false;
        }
        value = n;
        return true;
    }

    private static bool ParseValue(string t, out FileMask.Condition c, out string error)
    {
        var list = new List<FileMask.Condition>();
        if (!FileMask.TryParseConditions(">=" + t, list, out var err) || list.Count != 1)
        {
            c = null!;
            error = err ?? string.Format(L10n.T("'{0}' anlaşılmadı"), t);
            return false;
        }
        c = list[0];
        error = "";
        return true;
    }

    /// <summary>
    /// Alanlar tek tek geçerli olduktan sonra birlikte çelişenler: ters boyut/tarih aralığı,
    /// hem "son N gün" hem "şu tarihten sonra", uygulanabiliyorsa geçersiz liste bayrağı.
    /// </summary>
    public static IEnumerable<string> Errors(SiteFilter f, bool remoteApplies)
    {
        var errors = new List<string>();
        // A reversed range matches nothing and would skip every file without saying why.
        if (f.MinSize is { } lo && f.MaxSize is { } hi && lo > hi)
            errors.Add(L10n.T("En küçük boyut, en büyük boyuttan büyük olamaz."));
        if (f.ModifiedAfter is { } af && f.ModifiedBefore is { } be && af > be)
            errors.Add(L10n.T("'Şu tarihten sonra' değeri 'şu tarihten önce' değerinden sonra olamaz."));
        // SiteFilter asks for exactly one of the two lower date bounds.
        if (f.NewerThanDays is not null && f.ModifiedAfter is not null)
            errors.Add(L10n.T("'Son N gün' ile 'şu tarihten sonra' birlikte kullanılamaz; birini boş bırakın."));
        if (remoteApplies && !string.IsNullOrEmpty(f.RemoteListFlags)
            && !RemoteListFlags.TryMap(f.RemoteListFlags, out _, out var bad))
            errors.Add(bad);
        return errors;
    }

    /// <summary>Sunucu tarafı bayrak metnini denetler; <paramref name="info"/> ne yapacağını ya da hatayı söyler.</summary>
    public static bool CheckRemote(string? text, out string info)
    {
        var t = text ?? "";
        if (!RemoteListFlags.TryMap(t, out var opts, out var err)) { info = err; return false; }
        info = t.Length == 0
            ? L10n.T("Bayrak yok: sunucu olağan listesini verir.")
            : opts.HasFlag(FluentFTP.FtpListOption.AllFiles)
                ? string.Format(L10n.T("LIST {0}: gizli (noktalı) dosyalar da listelenir."), t)
                : string.Format(L10n.T("LIST {0}: liste biçimi değişmez."), t);
        return true;
    }

    /// <summary>Kaydı engellemeyen uyarılar: etkisiz kalan ayarlar ve genel dışlamaların düşmesi.</summary>
    public static List<string> Warnings(SiteFilter f, Settings s, bool siteMode)
    {
        var w = new List<string>();
        bool hasRules = SplitMasks(f.Include).Count > 0 || SplitMasks(f.Exclude).Count > 0 || f.HasSizeDate;
        if (!f.Enabled)
        {
            if (hasRules) w.Add(L10n.T("Süzgeç kapalı: maskeler ve sınırlar saklanır ama uygulanmaz."));
            return w;
        }
        if (!f.ApplyToFiles && !f.ApplyToFolders)
            w.Add(L10n.T("Süzgeç ne dosyalara ne klasörlere uygulanıyor: etkisiz."));
        else if (!f.ApplyToFiles && (SplitMasks(f.Include).Count > 0 || f.HasSizeDate))
            w.Add(L10n.T("Dosyalara uygulanmıyor: DAHİL maskeleri ile boyut/tarih sınırları etkisiz."));
        if (SplitMasks(f.Exclude).Any(m => m == "*"))
            w.Add(L10n.T("HARİÇ listesinde '*' var: hiçbir dosya aktarılmaz."));
        // The site filter replaces the global one entirely, so the global excludes stop applying.
        if (siteMode && SplitMasks(f.Exclude).Count == 0 && s.UseExcludeFilters && SplitMasks(s.ExcludeMasks).Count > 0)
            w.Add(L10n.T("HARİÇ listesi boş: genel süzgeçteki dışlamalar bu sitede uygulanmaz."));
        return w;
    }

    /// <summary>"Dene" satırının sonucu: atlanır mı ve neden.</summary>
    public sealed record TryResult(bool Skipped, string Reason);

    /// <summary>
    /// Bir adı süzgeçten geçirir. Karar motorun kendisinden (TransferFilter) gelir; neden, aynı
    /// maskeler yeniden okunarak bulunur. <paramref name="size"/> -1 = bilinmiyor.
    /// </summary>
    public static TryResult Try(SiteFilter f, string name, bool isFolder, long size, DateTime? date)
    {
        var tf = new TransferFilter(f);
        var decision = isFolder ? tf.DecideFolder(name) : tf.DecideFile(name, size, date);
        bool skipped = decision != FilterDecision.Include;
        if (LocalStaging.IsTempName(name)) return new(true, L10n.T("geçici aktarım dosyası adı; her zaman atlanır."));
        if (decision == FilterDecision.Unknown)
            return new(true, L10n.T("karar verilemedi (boyut ya da tarih bilinmiyor); şüphede aktarılmaz."));
        if (!tf.Enabled)
            return new(skipped, !f.Enabled ? L10n.T("süzgeç kapalı.") : !f.ApplyToFiles ? L10n.T("süzgeç dosyalara uygulanmıyor.") : L10n.T("süzgeçte kural yok."));
        if (isFolder)
        {
            if (!f.ApplyToFolders) return new(skipped, L10n.T("süzgeç klasörlere uygulanmıyor."));
            var hit = Tokens(f.Exclude, f).FirstOrDefault(t => t.Conditions.Count == 0 && FileMask.NameMatches(t, name) == true);
            return hit != null
                ? new(skipped, string.Format(L10n.T("HARİÇ maskesi: {0}"), hit.Raw))
                : new(skipped, L10n.T("hiçbir HARİÇ maskesi uymuyor (klasörler DAHİL'den muaftır)."));
        }
        var now = DateTime.Now;
        bool Holds(FileMask.Token t) => FileMask.NameMatches(t, name) == true && t.Conditions.All(c => c.Test(size, date, now) == true);
        if (Tokens(f.Exclude, f).FirstOrDefault(Holds) is { } ex)
            return new(skipped, string.Format(L10n.T("HARİÇ maskesi: {0}"), ex.Raw));
        var include = Tokens(f.Include, f);
        FileMask.Token? inc = include.FirstOrDefault(Holds);
        if (include.Count > 0 && inc == null)
            return new(skipped, L10n.T("DAHİL maskelerinden hiçbiri uymuyor."));
        if (f.MinSize is { } min && size >= 0 && size < min)
            return new(skipped, string.Format(L10n.T("boyut en küçük sınırın ({0}) altında."), FormatSize(min)));
        if (f.MaxSize is { } max && size > max)
            return new(skipped, string.Format(L10n.T("boyut en büyük sınırın ({0}) üstünde."), FormatSize(max)));
        if (date is { } d && (f.ModifiedBefore is { } before && d > before))
            return new(skipped, string.Format(L10n.T("tarih {0} sonrasında."), FormatDate(before)));
        if (date is { } d2 && (f.ModifiedAfter is { } after && d2 < after || f.NewerThanDays is { } days && d2 < now.AddDays(-days)))
            return new(skipped, L10n.T("tarih alt sınırdan eski."));
        return new(skipped, inc != null ? string.Format(L10n.T("DAHİL maskesi: {0}"), inc.Raw) : L10n.T("hiçbir kural dışlamıyor."));
    }

    private static List<FileMask.Token> Tokens(string? masks, SiteFilter f)
        => FileMask.Parse(masks ?? "", FileMask.TransferSeparators, f.CaseSensitive, TimeSpan.FromMilliseconds(250), new List<string>());

    /// <summary>Site Yöneticisi'ndeki tek satırlık süzgeç özeti.</summary>
    public static string Describe(Site? site)
    {
        var f = site?.Options?.Filter;
        if (f == null)
        {
            var g = App.Settings;
            return g.UseExcludeFilters
                ? string.Format(L10n.T("Genel süzgeç: {0} dahil, {1} hariç maske."), SplitMasks(g.IncludeMasks).Count, SplitMasks(g.ExcludeMasks).Count)
                : L10n.T("Genel süzgeç (kapalı).");
        }
        if (!f.Enabled) return L10n.T("Site süzgeci kapalı.");
        var parts = new List<string> { string.Format(L10n.T("Site süzgeci: {0} dahil, {1} hariç maske"), SplitMasks(f.Include).Count, SplitMasks(f.Exclude).Count) };
        if (f.MinSize != null || f.MaxSize != null) parts.Add(string.Format(L10n.T("boyut {0}–{1}"), FormatSize(f.MinSize), FormatSize(f.MaxSize)));
        if (f.ModifiedAfter != null || f.ModifiedBefore != null) parts.Add(string.Format(L10n.T("tarih {0}–{1}"), FormatDate(f.ModifiedAfter), FormatDate(f.ModifiedBefore)));
        if (f.NewerThanDays is { } n) parts.Add(string.Format(L10n.T("son {0} gün"), n));
        if (!string.IsNullOrEmpty(f.RemoteListFlags)) parts.Add(string.Format(L10n.T("sunucu bayrağı {0}"), f.RemoteListFlags));
        return string.Join(" · ", parts) + ".";
    }

    /// <summary>
    /// Site başına eşzamanlı aktarım kutusu: 1..32 (üstü 32'ye iner); okunamayan ya da 1'den küçük
    /// değer null, çünkü 0 "genel ayarı izle" demektir ve yalnız onay kutusundan gelir.
    /// </summary>
    public static int? ParseMaxConnections(string? text)
        => int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) && n >= 1
            ? Math.Min(n, 32) : null;

    /// <summary>Süzgeç penceresinin sonucunu siteye yazar; null = genel süzgeç kullanılır.</summary>
    public static void Apply(Site site, SiteFilter? result) => SiteConnForm.Update(site, o => o.Filter = result?.Clone());
}
