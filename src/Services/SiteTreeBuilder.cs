using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Services;

/// <summary>
/// Site ağacının saf mantığı — WPF'ten bağımsız yüzey (görünüm, protokol grubu, filtre, taşıma çözümü).
/// Ağaç düzeni: <see cref="SiteNodeKind"/> düğümleri halinde <see cref="Build"/> üretir; görünüm bunu çizer.
/// </summary>
public static class SiteTreeBuilder
{
    // ---------------------------------------------------------------- gruplama

    /// <summary>Gruplar bu sırayla görünür; Servers → Cloud → Web → Panel.</summary>
    public static readonly SiteGroup[] GroupOrder = { SiteGroup.Servers, SiteGroup.Cloud, SiteGroup.Web, SiteGroup.Panel };

    public static SiteGroup GroupOf(Site s)
    {
        // Source is checked before protocol, so a "panel" or "hestia" site lands in Panel whatever
        // protocol it uses.
        if (s.Source is "panel" or "hestia") return SiteGroup.Panel;
        // Every protocol not named below, including FTP, FTPS and SFTP, falls into Servers.
        return s.Protocol switch
        {
            Protocol.WebDav or Protocol.Http                                                  => SiteGroup.Web,
            Protocol.S3 or Protocol.AzureBlob or Protocol.Dropbox or Protocol.OneDrive or Protocol.Box => SiteGroup.Cloud,
            _                                                                                  => SiteGroup.Servers,
        };
    }

    /// <summary>
    /// These titles are localisation keys; the tree passes them through L10n.T before display.
    /// Panel is the fallback arm.
    /// </summary>
    public static string GroupTitle(SiteGroup g) => g switch
    {
        SiteGroup.Servers => "Sunucular",
        SiteGroup.Cloud   => "Bulut depolama",
        SiteGroup.Web     => "Web",
        _                 => "Panel siteleri",
    };

    public static string GroupGlyph(SiteGroup g) => g switch
    {
        SiteGroup.Servers => "\uE968",  // bağlı sunucu
        SiteGroup.Cloud   => "\uE753",  // bulut
        SiteGroup.Web     => "\uE774",  // dünya (WebDAV/HTTP)
        _                 => "\uE8A9",  // panel
    };

    /// <summary>Grup altından açılan yeni site formu hangi protokolle başlar.</summary>
    public static Protocol DefaultProtocol(SiteGroup g) => g switch
    {
        SiteGroup.Cloud => Protocol.S3,
        SiteGroup.Web   => Protocol.WebDav,
        _               => Protocol.Sftp,
    };

    /// <summary>Seçili etiket bir grupsa yeni site formu o grubun protokolünü önerir; aksi durumda FTP.</summary>
    public static Protocol NewSiteProtocol(object selectedTag)
        => selectedTag is SiteGroup g ? DefaultProtocol(g) : Protocol.Ftp;

    // Protokol biçimli simge (Fluent) ve kısa etiket — ağaç satırı sağda etiketle niyeti oturtur.
    public static string ProtocolGlyph(Protocol p) => p switch
    {
        Protocol.FtpsExplicit
            or Protocol.FtpsImplicit or Protocol.Sftp => "\uE72E", // kilit
        Protocol.WebDav or Protocol.Http => "\uE774", // dünya
        Protocol.S3 or Protocol.AzureBlob or Protocol.Dropbox
            or Protocol.OneDrive or Protocol.Box => "\uE753", // bulut
        _ => "\uE968", // sunucu
    };

    /// <summary>
    /// Protocols without an arm show their enum name.
    /// </summary>
    public static string ProtocolBadge(Protocol p) => p switch
    {
        Protocol.Ftp => "FTP",
        Protocol.FtpsExplicit or Protocol.FtpsImplicit => "FTPS",
        Protocol.Sftp => "SFTP",
        Protocol.WebDav => "WebDAV",
        Protocol.Http => "HTTP",
        Protocol.S3 => "S3",
        Protocol.AzureBlob => "Azure",
        Protocol.Dropbox => "Dropbox",
        Protocol.OneDrive => "OneDrive",
        Protocol.Box => "Box",
        _ => p.ToString(),
    };

    // ---------------------------------------------------------------- derleme

    /// <summary>Ağacın arama kutusu için tam metin taraması (ad/host/kullanıcı/not, büyük-küçük duyarsız).</summary>
    public static bool Matches(Site s, string filter) =>
        string.IsNullOrWhiteSpace(filter)
        || Has(s.Name, filter) || Has(s.Host, filter) || Has(s.Username, filter) || Has(s.Notes, filter);

    /// <summary>
    /// A null field never matches. The comparison is ordinal and case-insensitive, so no culture
    /// rules apply.
    /// </summary>
    private static bool Has(string? v, string f) =>
        v != null && v.Contains(f, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Ağacın tamamı. <paramref name="filter"/> boş değilse sadece eşleşen siteler ve onlara giden klasörler kalır.
    /// Gruplu görünümde her grup düğümü yalnız o protokol grubunun sitelerini taşır.
    /// </summary>
    public static List<SiteNode> Build(SiteFolder root, bool groupByType, string? filter)
    {
        // A whitespace-only filter becomes null. That means no filtering, and empty folders may
        // show.
        var f = string.IsNullOrWhiteSpace(filter) ? null : filter.Trim();
        var nodes = new List<SiteNode>();

        if (!groupByType)
        {
            // The flat view accepts every site. Empty folders appear only while not searching.
            FillFolder(nodes, root, f, _ => true, includeEmpty: f is null);
            return nodes;
        }

        foreach (var g in GroupOrder)
        {
            var grp = new SiteNode { Kind = SiteNodeKind.Group, Group = g, Title = GroupTitle(g) };
            // Empty folders are allowed only under Servers, so a folder with no sites shows once
            // rather than in every group.
            FillFolder(grp.Children, root, f, s => GroupOf(s) == g, includeEmpty: g == SiteGroup.Servers && f is null);
            // This is counted after filtering, so the header shows this group's visible sites, not
            // all sites.
            grp.Count = grp.Flatten().Count(n => n.Kind == SiteNodeKind.Site);
            if (grp.Children.Count > 0) nodes.Add(grp); // boş grup düğümü görünmez
        }
        return nodes;
    }

    private static void FillFolder(List<SiteNode> into, SiteFolder folder, string? filter,
        Func<Site, bool> accept, bool includeEmpty)
    {
        foreach (var f in folder.Folders)
        {
            var node = new SiteNode { Kind = SiteNodeKind.Folder, Folder = f, Title = f.Name };
            FillFolder(node.Children, f, filter, accept, includeEmpty);
            // A folder with sites anywhere below it is dropped when none of them pass, even with
            // includeEmpty. For example, a folder holding only cloud sites vanishes from Servers.
            bool keep = node.Children.Count > 0 || (includeEmpty && !f.AllSites().Any());
            // While searching, a folder with no matching descendants is always dropped, whatever
            // includeEmpty says.
            if (filter != null && node.Children.Count == 0) keep = false;
            if (keep) into.Add(node);
        }
        // At each level, sites come after subfolders.
        foreach (var s in folder.Sites)
        {
            if (accept(s) && Matches(s, filter))
                into.Add(new SiteNode { Kind = SiteNodeKind.Site, Site = s, Title = s.Name });
        }
    }

    /// <summary>
    /// Sürüklenen site ya da klasörün bırakılacağı hedef klasörü çözer: boş alan kök, klasör satırı kendisi, site
    /// satırı onun üst klasörüdür. Geçersiz hedefte null döner.
    /// </summary>
    public static SiteFolder? ResolveDropFolder(SiteFolder root, object? dragged, object? targetTag, bool blankArea)
    {
        // Only sites and folders can move; any other dragged object yields null.
        if (dragged is not (Site or SiteFolder)) return null;
        // A SiteGroup target falls to null, so nothing drops onto a group row. A site whose parent
        // folder is not found also gives null.
        var target = blankArea ? root
                   : targetTag switch
                   {
                       SiteFolder f => f,
                       Site s       => root.FindParentFolder(s),
                       _            => null,
                   };
        if (target is null) return null;
        // Klasörü kendi içine ya da alt klasörüne bırakma.
        if (dragged is SiteFolder sf && (ReferenceEquals(sf, target) || Contains(sf, target))) return null;
        return target;
    }

    /// <summary>
    /// Depth-first search by reference, not by Id or name.
    /// </summary>
    private static bool Contains(SiteFolder ancestor, SiteFolder x) =>
        ancestor.Folders.Any(c => ReferenceEquals(c, x) || Contains(c, x));

    /// <summary>
    /// Group rows carry a SiteGroup tag and map to no SiteFolder.
    /// </summary>
    public static bool IsVirtual(object? tag) => tag is SiteGroup;

    /// <summary>"siteli" → "SİTELİ": .NET'in invariant culture'ı aynı harfi büyük yazmaz; aynı UI dilini kullanırız.</summary>
    public static string Upper(string s) =>
        s.ToUpper(L10n.Language == "tr" ? new System.Globalization.CultureInfo("tr-TR")
                                        : System.Globalization.CultureInfo.InvariantCulture);
}
