using System.Collections.Generic;
using System.Linq;

namespace ObnoTra.Services;

/// <summary>
/// Dosya paneli kolon takımı: kolonların tanımı + görünürlük/sıra/genişlik mantığı.
/// </summary>
public static class PaneColumns
{
    public const string Name = "Name";
    public const string Size = "Size";
    public const string Type = "Type";
    public const string Modified = "Modified";
    public const string Permissions = "Permissions";
    public const string Owner = "Owner";
    public const string Group = "Group";

    /// <summary>
    /// A higher Priority drops out first in Fit, and Name's 0 keeps it last.
    /// </summary>
    public sealed record Def(string Id, string Header, string SortKey, double DefaultWidth, int Priority,
        bool RemoteOnly);

    /// <summary>
    /// Tüm kolonlar. Priority büyük olan dar pencerede önce düşer (Ad hiç düşmez);
    /// Sahip/Grup yalnız uzakta — RemoteOnly.
    /// </summary>
    public static readonly IReadOnlyList<Def> All =
    [
        new(Name, "Ad", "SortKey", 300, 0, false),
        new(Size, "Boyut", "Size", 72, 1, false),
        new(Type, "Tür", "TypeLabel", 78, 3, false),
        new(Modified, "Değiştirilme", "Modified", 124, 2, false),
        new(Permissions, "İzinler", "Permissions", 80, 4, false),
        new(Owner, "Sahip", "Owner", 90, 5, true),
        new(Group, "Grup", "Group", 90, 6, true),
    ];

    public static readonly IReadOnlyList<string> DefaultOrder = [Name, Size, Type, Modified, Permissions];

    public static Def? Find(string id) => All.FirstOrDefault(d => string.Equals(d.Id, id, StringComparison.Ordinal));

    /// <summary>Taraf için kullanılabilir kolonlar (uzakta Sahip/Grup da; yerelde yok).</summary>
    public static IReadOnlyList<Def> AvailableFor(bool remote) =>
        All.Where(d => remote || !d.RemoteOnly).ToList();

    /// <summary>
    /// Bilinmeyen/yinelenen girdileri atar; Ad listede yoksa başa eklenir.
    /// Sonuç boşsa varsayılan sıra döner.
    /// </summary>
    public static List<string> Normalize(IEnumerable<string>? ids, bool remote)
    {
        var known = AvailableFor(remote).Select(d => d.Id).ToHashSet();
        var list = new List<string>();
        foreach (var id in ids ?? [])
            if (known.Contains(id) && !list.Contains(id)) list.Add(id);
        // If nothing known survives, the default order is returned, even for remote. Owner and
        // Group are therefore never shown by default.
        if (list.Count == 0) return [.. DefaultOrder];
        // Name is always present. When missing, it goes first.
        if (!list.Contains(Name)) list.Insert(0, Name);
        return list;
    }

    public static PaneColumnLayout Effective(Settings? s, bool remote)
    {
        var raw = remote ? s?.RemoteColumns : s?.LocalColumns;
        var lay = new PaneColumnLayout { Visible = Normalize(raw?.Visible, remote) };
        if (raw?.Widths != null)
            foreach (var (id, w) in raw.Widths)
            {
                var d = Find(id);
                // Name's width is never taken from settings. NaN is skipped because Math.Clamp
                // passes NaN through unchanged.
                if (d is not null && d.Id != Name && !double.IsNaN(w))
                    lay.Widths[id] = Math.Clamp(w, MinWidth, MaxWidth);
            }
        return lay;
    }

    public const double MinWidth = 40, MaxWidth = 600;

    /// <summary>Görünen genişlik — Lay.Widths'te olmayan kolon DefaultWidth'i kullanır (Ad dâhil).</summary>
    public static double WidthOf(PaneColumnLayout lay, string id) =>
        lay.Widths.TryGetValue(id, out var w) ? Math.Clamp(w, MinWidth, MaxWidth) : Find(id)?.DefaultWidth ?? 80;

    /// <summary>Varsayılan düzen (ayar dosyasına hiç element yazılmasın diye).</summary>
    public static bool IsDefault(PaneColumnLayout lay, bool remote) =>
        lay.Widths.Count == 0 && lay.Visible.SequenceEqual(DefaultOrder);

    public static PaneColumnLayout? ForStorage(PaneColumnLayout lay, bool remote)
    {
        // Unlike Effective, widths of hidden columns are dropped before storage.
        var out_ = new PaneColumnLayout { Visible = Normalize(lay.Visible, remote), Widths = new Dictionary<string, double>() };
        foreach (var (id, w) in lay.Widths)
        {
            var d = Find(id);
            if (d is not null && d.Id != Name && out_.Visible.Contains(id) && !double.IsNaN(w))
                out_.Widths[id] = Math.Clamp(w, MinWidth, MaxWidth);
        }
        // A null result means nothing is written for this side.
        return IsDefault(out_, remote) ? null : out_;
    }

    /// <summary>
    /// Dar pencerede gösterilecek kolonlar: Ad her zaman; kalanlar Priority sırasıyla, sığdıkça eklenir
    /// (Ad'dan sonraki ilk kolon her durumda eklenir).
    /// <paramref name="nameMin"/> Ad kolonuna bırakılacak genişlik, <paramref name="avail"/> kullanılabilir genişlik.
    /// </summary>
    public static HashSet<string> Fit(IReadOnlyList<string> visible, Func<string, double> width, double avail,
        double nameMin)
    {
        var result = new HashSet<string> { Name };
        var used = nameMin;
        var first = true;
        // Columns are ordered by Priority rather than display order, and unknown ids sort last
        // with 99.
        foreach (var id in visible.Where(i => i != Name).OrderBy(i => Find(i)?.Priority ?? 99))
        {
            var w = width(id);
            // The first column is added even if it overflows. A later column that does not fit is
            // skipped, but a narrower one after it may still fit. Example with avail 400 and
            // nameMin 200: Size gives 272, Modified gives 396, then Type (474) and Permissions are
            // skipped.
            if (first || used + w <= avail)
            {
                result.Add(id);
                used += w;
            }
            first = false;
        }
        return result;
    }
}
