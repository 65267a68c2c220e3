/*
 * Holds attached properties that menu styles can read, and the code that sets some of them. Mark
 * gives every direct MenuItem of a menu the same NoCheck and NoIcon values, based on whether any
 * sibling is checkable or has an icon. Attach runs Mark now and again each time the menu opens,
 * recursing into submenus. AttachTop tags a top-level item with its RoomKey, recomputes IsLastTop
 * across the bar, and calls MenuRooms.Refresh when that item's own submenu opens.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTra.Views;

/// <summary>
/// Tum acilir menuler icin ORTAK duzen: onay ve simge sutunlarinin
/// gizlenmesi, ust menu ogeleri icin oda bilgileri.
/// </summary>
public static class MenuLayout
{
    /// <summary>Menudeki hicbir oge isaretlenebilir degilse true olur.</summary>
    public static readonly DependencyProperty NoCheckProperty =
        DependencyProperty.RegisterAttached("NoCheck", typeof(bool),
            typeof(MenuLayout), new PropertyMetadata(false));
    public static bool GetNoCheck(DependencyObject o) => (bool)o.GetValue(NoCheckProperty);
    public static void SetNoCheck(DependencyObject o, bool v) => o.SetValue(NoCheckProperty, v);

    /// <summary>Menudeki hicbir ogenin simgesi yoksa true olur.</summary>
    public static readonly DependencyProperty NoIconProperty =
        DependencyProperty.RegisterAttached("NoIcon", typeof(bool),
            typeof(MenuLayout), new PropertyMetadata(false));
    public static bool GetNoIcon(DependencyObject o) => (bool)o.GetValue(NoIconProperty);
    public static void SetNoIcon(DependencyObject o, bool v) => o.SetValue(NoIconProperty, v);

    public static readonly DependencyProperty ChromeProperty =
        DependencyProperty.RegisterAttached("Chrome", typeof(string),
            typeof(MenuLayout), new PropertyMetadata(""));
    public static string GetChrome(DependencyObject o) => (string)o.GetValue(ChromeProperty);
    public static void SetChrome(DependencyObject o, string v) => o.SetValue(ChromeProperty, v);

    public static readonly DependencyProperty RoomTitleProperty =
        DependencyProperty.RegisterAttached("RoomTitle", typeof(string),
            typeof(MenuLayout), new PropertyMetadata(""));
    public static string GetRoomTitle(DependencyObject o) => (string)o.GetValue(RoomTitleProperty);
    public static void SetRoomTitle(DependencyObject o, string v) => o.SetValue(RoomTitleProperty, v);

    public static readonly DependencyProperty RoomVisibleProperty =
        DependencyProperty.RegisterAttached("RoomVisible", typeof(bool),
            typeof(MenuLayout), new PropertyMetadata(false));
    public static bool GetRoomVisible(DependencyObject o) => (bool)o.GetValue(RoomVisibleProperty);
    public static void SetRoomVisible(DependencyObject o, bool v) => o.SetValue(RoomVisibleProperty, v);

    public static readonly DependencyProperty RoomDisplayProperty =
        DependencyProperty.RegisterAttached("RoomDisplay", typeof(bool),
            typeof(MenuLayout), new PropertyMetadata(false));
    public static bool GetRoomDisplay(DependencyObject o) => (bool)o.GetValue(RoomDisplayProperty);
    public static void SetRoomDisplay(DependencyObject o, bool v) => o.SetValue(RoomDisplayProperty, v);

    /// <summary>Ana menu cubugundaki son ust oge icin true.</summary>
    public static readonly DependencyProperty IsLastTopProperty =
        DependencyProperty.RegisterAttached("IsLastTop", typeof(bool),
            typeof(MenuLayout), new PropertyMetadata(false));
    public static bool GetIsLastTop(DependencyObject o) => (bool)o.GetValue(IsLastTopProperty);
    public static void SetIsLastTop(DependencyObject o, bool v) => o.SetValue(IsLastTopProperty, v);

    public static readonly DependencyProperty RoomKeyProperty =
        DependencyProperty.RegisterAttached("RoomKey", typeof(string),
            typeof(MenuLayout), new PropertyMetadata(""));
    public static string GetRoomKey(DependencyObject o) => (string)o.GetValue(RoomKeyProperty);
    public static void SetRoomKey(DependencyObject o, string v) => o.SetValue(RoomKeyProperty, v);

    /// <summary>Simgelerin rengi; alt ogelere miras kalir.</summary>
    public static readonly DependencyProperty IconInkProperty =
        DependencyProperty.RegisterAttached("IconInk", typeof(Brush),
            typeof(MenuLayout), new FrameworkPropertyMetadata(null,
                FrameworkPropertyMetadataOptions.Inherits));
    public static Brush? GetIconInk(DependencyObject o) => (Brush?)o.GetValue(IconInkProperty);
    public static void SetIconInk(DependencyObject o, Brush? v) => o.SetValue(IconInkProperty, v);

    /// <summary>Ust menu ogesini kaynak adiyla isaretler, son ust ogeyi
    /// belirler ve alt menu acildiginda odalari yeniler.</summary>
    public static void AttachTop(MenuItem top, string sourceName)
    {
        SetRoomKey(top, sourceName);
        // Runs only when the item's container is a Menu. Every MenuItem in that bar is re-flagged,
        // with true for the last one only, so calling AttachTop for each top item leaves the flags
        // right for the items present at the last call.
        if (ItemsControl.ItemsControlFromItemContainer(top) is Menu m && m.Items.Count > 0)
        {
            foreach (var leaf in m.Items.OfType<MenuItem>())
                SetIsLastTop(leaf, leaf == m.Items.OfType<MenuItem>().Last());
        }
        top.SubmenuOpened += (s, e) =>
        {
            // SubmenuOpened bubbles, so opening a nested submenu also reaches this handler;
            // comparing OriginalSource with the sender limits the refresh to this item's own
            // submenu.
            if (ReferenceEquals(e.OriginalSource, s)) MenuRooms.Refresh(top);
        };
    }

    /// <summary>Menunun dogrudan ogelerine NoCheck/NoIcon isaretlerini koyar.</summary>
    public static void Mark(ItemsControl menu)
    {
        // Only MenuItem children count; separators and other items are ignored and get no flags.
        var leaves = menu.Items.OfType<MenuItem>().ToList();
        // Example: three items, one checkable and none with an icon, give NoCheck false and NoIcon
        // true on all three. An empty menu sets nothing.
        bool noCheck = !leaves.Any(k => k.IsCheckable);
        bool noIcon = !leaves.Any(k => k.Icon != null);

        foreach (var k in leaves)
        {
            SetNoCheck(k, noCheck);
            SetNoIcon(k, noIcon);
        }
    }

    /// <summary>Menuyu simdi isaretler ve her acilista yeniden isaretler;
    /// istenirse alt menulere de uygular.</summary>
    public static void Attach(ItemsControl menu, bool recurse = true)
    {

        // Marking again on every open picks up items whose IsCheckable or Icon changed since the
        // last time.
        Mark(menu);

        void Hook(object o, RoutedEventArgs e) => Mark(menu);

        // Only a ContextMenu or a MenuItem gets an open hook; any other ItemsControl, such as a
        // Menu, is marked just once here.
        switch (menu)
        {
            case ContextMenu cm:
                cm.Opened += Hook;
                break;
            case MenuItem mi:
                // Uses the same OriginalSource filter as AttachTop, so a child submenu opening
                // does not re-mark this menu.
                mi.SubmenuOpened += (s, e) => { if (ReferenceEquals(e.OriginalSource, s)) Mark(mi); };
                break;
        }

        if (!recurse) return;
        // Each child with items gets its own hook, and the recursive call always passes true.
        // Children added later are not hooked, though the parent's Mark still flags them.
        foreach (var c in menu.Items.OfType<MenuItem>())
            if (c.HasItems) Attach(c, true);
    }
}
