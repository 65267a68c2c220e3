/*
 * Turns the node list from SiteTreeBuilder.Build into WPF TreeViewItems and keeps the tree's
 * expand state and selection across rebuilds. Rebuild clears the tree, builds nodes for the
 * current grouping setting and filter, creates items recursively through MakeItem, then selects
 * the kept tag again. The _building flag and Filter are shared with the expand/collapse handlers,
 * so a rebuild or a search never changes the remembered collapsed keys. Row headers are Grids with
 * the glyph in child 0, the name in child 1 and the optional badge last; SetSiteName and
 * SetSiteProtocol edit rows in place by that layout.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObnoTra.Models;
using ObnoTra.Services;
using Brushes = System.Windows.Media.Brushes;

namespace ObnoTra.Services;

/// <summary>
/// Site ağacı: protokole göre gruplu ya da düz görünüm, arama filtresi ve kapatılan düğümlerin korunması.
/// Ağaç <see cref="SiteTreeBuilder.Build"/> çıktısından çizilir.
/// </summary>
public sealed class SiteTreeView
{
    private readonly TreeView _tree;

    public SiteTreeView(TreeView tree) => _tree = tree;

    /// <summary>Gruplu/düz görünüm anahtarı değişince tetiklenir.</summary>
    public static event Action? GroupingChanged;

    /// <summary>Görünüm anahtarını değiştirir ve bildirir — ama ağacı yeniden <b>kurmaz</b> (bkz. GroupingChanged).</summary>
    public static void SetGrouping(bool on)
    {
        // Returning early when the value is unchanged avoids a needless save and a needless event.
        if (App.Settings.GroupSitesByType == on) return;
        App.Settings.GroupSitesByType = on;
        // The in-memory setting has already changed, so a failed save still lets the event fire
        // and the view switch for this session.
        try { App.Settings.Save(); } catch { /* kaydedilemezse yok sayılır — yalnız görünüm anahtarı */ }
        // Nothing is rebuilt here; listeners must call Rebuild on each SiteTreeView themselves.
        GroupingChanged?.Invoke();
    }

    /// <summary>Ağaçta hiç satır yoksa doğru.</summary>
    public bool IsEmpty => _tree.Items.Count == 0;

    public string? Filter { get; private set; }
    public bool Building => _building;
    /// <summary>
    /// Counts every site under the root, whatever the current filter or grouping.
    /// </summary>
    public int SiteCount => App.Sites.Root.AllSites().Count();

    /// <summary>Ağacı kur. Ağaç yeniden kurulunca (örn. arama) seçili öğe korunur.</summary>
    public void Rebuild(string? filter, object? selectTag = null)
    {
        // Set before building because MakeItem and the expand handlers read Filter;
        // whitespace-only input counts as no filter, as in Build.
        Filter = string.IsNullOrWhiteSpace(filter) ? null : filter.Trim();
        // An explicit selectTag wins; otherwise the current row's tag is captured before Clear
        // removes it.
        var keep = selectTag ?? (_tree.SelectedItem as TreeViewItem)?.Tag;
        // Guards the Expanded/Collapsed handlers of the new items, so events raised while the tree
        // is rebuilt do not touch _collapsed.
        _building = true;
        try
        {
            _tree.Items.Clear();
            var nodes = SiteTreeBuilder.Build(App.Sites.Root, App.Settings.GroupSitesByType, Filter);
            bool first = true;
            // Only the first top-level node gets first = true, which drops its top margin.
            foreach (var n in nodes) { _tree.Items.Add(MakeItem(n, first)); first = false; }
        }
        finally
        {
            // In finally so a throw from Build or MakeItem cannot leave the handlers disabled.
            _building = false;
        }
        // Runs after the flag is cleared; if the kept tag was filtered out, Select finds nothing
        // and no row is selected.
        if (keep != null) Select(keep);
    }

    public TreeViewItem? Find(Func<TreeViewItem, bool> pred) => Find(_tree.Items, pred);

    private static TreeViewItem? Find(ItemCollection items, Func<TreeViewItem, bool> pred)
    {
        // Depth-first, parent before children, so the first match in display order is returned;
        // rows in collapsed nodes are still searched because their Items exist.
        foreach (TreeViewItem it in items)
        {
            if (pred(it)) return it;
            var deep = Find(it.Items, pred);
            if (deep != null) return deep;
        }
        return null;
    }

    /// <summary>Etiketi eşleşen satırı bulup seçer; bulamazsa null.</summary>
    public TreeViewItem? Select(object? tag)
    {
        var hit = Find(x => Equals(x.Tag, tag));
        if (hit == null) return null;
        hit.IsSelected = true;
        // Scrolls the hit into view, which matters when it lies deep in a long list.
        hit.BringIntoView();
        return hit;
    }

    /// <summary>
    /// The first site row in depth-first order, skipping group and folder rows.
    /// </summary>
    public TreeViewItem? FirstSite() => Find(n => n.Tag is Site);

    // ---------------------------------------------------------------- satır kurulumu

    private bool _building;

    /// <summary>Kullanıcının kapattığı düğümlerin anahtarları; yeniden kurulumda açık/kapalı durum korunur.</summary>
    private readonly HashSet<string> _collapsed = new();

    /// <summary>Anahtar başına bir kez kurulup mühürlenen metin stilleri.</summary>
    private static readonly Dictionary<string, Style> SelectionAware = new();

    private TreeViewItem MakeItem(SiteNode n, bool first)
    {
        // The row's Tag carries the model object; Select and the drag/drop code match rows by it.
        var item = new TreeViewItem { Tag = n.Tag, Padding = new Thickness(4, 0, 4, 0) };
        // Expanded and Collapsed bubble up from child items, so each handler must ignore events
        // that started on a descendant.
        bool IsOwn(RoutedEventArgs e) => ReferenceEquals(e.OriginalSource, item);
        bool searching = Filter != null;
        // While searching every node is opened so matches are visible; otherwise a node is open
        // unless its key was collapsed by the user.
        item.IsExpanded = searching || !_collapsed.Contains(Key(n));
        // Expands forced by a search or a rebuild are not recorded, so leaving the search restores
        // the user's earlier collapsed nodes.
        item.Expanded  += (_, e) => { if (IsOwn(e) && !_building && Filter == null) _collapsed.Remove(Key(n)); };
        item.Collapsed += (_, e) => { if (IsOwn(e) && !_building && Filter == null) _collapsed.Add(Key(n));    };

        switch (n.Kind)
        {
            case SiteNodeKind.Group:
                var title = L10n.T(n.Title);
                item.Header = MakeGroupHeader(n.Group!.Value, title, n.Count);
                // The accessible name carries the site count, for example "Web · 3".
                AutomationProperties.SetName(item, $"{title} · {n.Count}");
                // Every group after the first gets an 8-unit gap above it.
                item.Margin = new Thickness(0, first ? 0 : 8, 0, 1);
                break;
            case SiteNodeKind.Folder:
                item.Header = MakeRow("\uE8B7", "FolderBrush", n.Title);
                AutomationProperties.SetName(item, n.Title);
                break;
            default:
                item.Header = MakeRow(SiteTreeBuilder.ProtocolGlyph(n.Site!.Protocol), "BrandBlue", n.Title,
                                      SiteTreeBuilder.ProtocolBadge(n.Site.Protocol));
                AutomationProperties.SetName(item, n.Title);
                break;
        }

        foreach (var child in n.Children) item.Items.Add(MakeItem(child, false));
        return item;
    }

    /// <summary>
    /// The prefixes keep group, folder and site keys apart even when Ids collide; keys use Ids, so
    /// they still match the fresh SiteNode objects of the next rebuild.
    /// </summary>
    private static string Key(SiteNode n) => n.Kind switch
    {
        SiteNodeKind.Group  => "g:" + n.Group,
        SiteNodeKind.Folder => "f:" + n.Folder!.Id,
        _                   => "s:" + n.Site!.Id,
    };

    // ---------------------------------------------------------------- satır görünümü

    private static void Ref(FrameworkElement el, DependencyProperty dp, string key, string? fallbackKey = null)
    {
        // Falls back only when an application exists, the key is missing and a fallback is given;
        // otherwise the first key is referenced as it is.
        if (Application.Current is { } app && app.TryFindResource(key) is null && fallbackKey != null) key = fallbackKey;
        el.SetResourceReference(dp, key);
    }

    /// <summary>Metnin ön planını tema anahtarına bağlar (anahtar yoksa yedeğe düşer); seçili ve düz seçim vurgulu
    /// satırda seçim metni rengine geçer.</summary>
    internal static void RefFg(TextBlock tb, string key, string fallbackKey)
    {
        if (Application.Current is { } app && app.TryFindResource(key) is null && fallbackKey != null) key = fallbackKey;
        // One Style per resolved key, reused by every TextBlock that asks for it; Seal makes it
        // read-only so sharing it is allowed.
        if (!SelectionAware.TryGetValue(key, out var style))
        {
            style = new Style(typeof(TextBlock));
            style.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension(key)));

            // Both conditions must hold on the nearest TreeViewItem: it is selected and its
            // SolidSelection flag is true; only then does the text switch to SelectionTextBrush.
            var sel = new MultiDataTrigger();
            sel.Conditions.Add(new System.Windows.Condition(new Binding("IsSelected")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1) }, true));
            sel.Conditions.Add(new System.Windows.Condition(new Binding
                {
                    Path = new System.Windows.PropertyPath(ObnoTra.Views.HisarChrome.SolidSelectionProperty),
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1),
                }, true));
            sel.Setters.Add(new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("SelectionTextBrush")));

            style.Triggers.Add(sel);
            style.Seal();
            SelectionAware[key] = style;
        }
        tb.Style = style;
    }

    /// <summary>Yazı boyutunu tema anahtarına bağlar; anahtar yoksa sabit değer kullanılır.</summary>
    private static void RefSize(TextBlock tb, string key, double fallback)
    {
        // The resource is used only when it resolves to a double; a missing or differently typed
        // resource gives the fixed size.
        if (Application.Current?.TryFindResource(key) is double) tb.SetResourceReference(TextBlock.FontSizeProperty, key);
        else tb.FontSize = fallback;
    }

    private static FrameworkElement Glyph(string glyph, string brushKey, string fallbackKey = "BrandBlue")
    {
        var tb = Icons.Bind(new TextBlock
        {
            Width = 20, TextAlignment = TextAlignment.Center, FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        }, glyph);
        RefFg(tb, brushKey, fallbackKey);
        return tb;
    }

    /// <summary>Satır: <c>[simge] ad (ellipsis) … [rozet sağda]</c>.</summary>
    private static Grid MakeRow(string glyph, string brushKey, string text, string? badge = null)
    {
        var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
        Ref(row, FrameworkElement.HeightProperty, "RowHeight");
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The glyph stays in column 0 as child 0; SetSiteProtocol reads it from that index.
        row.Children.Add(Glyph(glyph, brushKey));

        var name = new TextBlock
        {
            Text = text, ToolTip = text, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Ön plan rengi üstteki TreeViewItem'ın Foreground'una bağlanır.
        name.SetBinding(TextBlock.ForegroundProperty,
                         new Binding("Foreground")
                         {
                             RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(TreeViewItem), 1),
                         });
        // The name is child 1 in column 1; SetSiteName relies on that index.
        Grid.SetColumn(name, 1);
        row.Children.Add(name);

        if (badge != null)
        {
            // The "Badge" Name lets SetSiteProtocol find this block; folder rows pass no badge and
            // so have none.
            var el = new TextBlock
            {
                Text              = badge,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(8, 0, 16, 0),
                Name              = "Badge",
            };
            RefFg(el, "MutedTextBrush", "TextFillColorSecondaryBrush");
            RefSize(el, "FontSizeCaption", 11);
            Grid.SetColumn(el, 2);
            row.Children.Add(el);
        }
        return row;
    }

    /// <summary>Servers → Cloud → Web → Panel grupları için başlık satırı ("SİTELER · N" formatında).</summary>
    private static Grid MakeGroupHeader(SiteGroup group, string title, int count)
    {
        var row = new Grid { VerticalAlignment = VerticalAlignment.Center };
        Ref(row, FrameworkElement.HeightProperty, "RowHeight");
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var gl = Glyph(SiteTreeBuilder.GroupGlyph(group), "MutedTextBrush", "TextFillColorSecondaryBrush");
        row.Children.Add(gl);

        var label = new TextBlock
        {
            Text = $"{SiteTreeBuilder.Upper(title)} · {count}", FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        RefFg(label, "MutedTextBrush", "TextFillColorSecondaryBrush");
        RefSize(label, "FontSizeCaption", 11);
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        return row;
    }

    /// <summary>Site adı değişince satırın metnini, ipucunu ve erişilebilir adını ağacı yeniden kurmadan günceller.</summary>
    public static void SetSiteName(TreeViewItem item, string text)
    {
        // The checks leave a row whose header is not a Grid, or has no second child, with only its
        // accessible name changed.
        if (item.Header is Grid grid && grid.Children.Count > 1 && grid.Children[1] is TextBlock tb) 
            { tb.Text = text; tb.ToolTip = text; }
        AutomationProperties.SetName(item, text);
    }

    public static void SetSiteProtocol(TreeViewItem item, Protocol p)
    {
        if (item.Header is not Grid grid) return;
        // Re-binds the glyph in column 0 to the new protocol's icon.
        if (grid.Children[0] is TextBlock ic) Icons.Bind(ic, SiteTreeBuilder.ProtocolGlyph(p));
        // Found by Name rather than index, so a row without a badge is left alone.
        if (grid.Children.OfType<TextBlock>().FirstOrDefault(t => t.Name == "Badge") is { } badge)
            badge.Text = SiteTreeBuilder.ProtocolBadge(p);
    }
}
