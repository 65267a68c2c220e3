/*
 * Provides attached layout behaviors for WPF dialogs. FillLastColumn hooks a ListView's load and
 * resize events so its last GridView column stretches into the leftover width. EmptyFor turns a
 * TextBlock into an empty-list hint: it binds a private count property to the target's
 * Items.Count, and that property's change callback shows or hides the hint. WrapText replaces a
 * ContentControl's plain string content with a wrapping TextBlock once the control has loaded.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace ObnoTra.Views;

/// <summary>Diyalog yerleşim yardımcıları: son sütunu doldurma, boş liste ipucu, metin kaydırma.</summary>
internal static class DialogLayout
{
    /// <summary>
    /// The table is keyed weakly by column. The first width recorded for a column stays its floor
    /// for as long as the column exists, and the entry does not keep the column alive.
    /// </summary>
    private static readonly ConditionalWeakTable<GridViewColumn, object> MinWidths = new();

    /// <summary>Son GridView sütununu kalan genişliğe yayar; sütunun XAML'daki ilk genişliğinin altına inmez.</summary>
    public static void FillLastColumn(ListView lv)
    {
        lv.SizeChanged += (_, _) => Go();
        lv.Loaded += (_, _) => Go();
        void Go()
        {
            // A view that is not a GridView, or that has fewer than two columns, is left alone.
            if (lv.View is not GridView gv || gv.Columns.Count < 2) return;
            var last = gv.Columns[^1];
            if (!MinWidths.TryGetValue(last, out var floor))
            {
                floor = last.Width;        // XAML'daki ilk genişlik alt sınırdır
                MinWidths.Add(last, floor);
            }
            var basis = (double)floor;
            double others = 0;
            for (int c = 0; c < gv.Columns.Count - 1; c++) others += gv.Columns[c].ActualWidth;
            // Example: a list 600 wide with other columns of 200 and 150 gives 600 − 350 − 46 =
            // 204. With a floor of 250 the column stays at 250. When avail is zero or negative the
            // width is not touched.
            var avail = lv.ActualWidth - others - 46;          // dikey kaydırma çubuğu + iç kenar boşluğu payı
            if (avail > 0) last.Width = Math.Max(basis, Math.Floor(avail));
        }
    }

    public static readonly DependencyProperty EmptyForProperty =
        DependencyProperty.RegisterAttached("EmptyFor", typeof(ItemsControl), typeof(DialogLayout),
            new PropertyMetadata(null, OnEmptyForChanged));
    private static readonly DependencyProperty EmptyCountProperty =
        DependencyProperty.RegisterAttached("EmptyCount", typeof(int), typeof(DialogLayout),
            new PropertyMetadata(0, OnEmptyCountChanged));

    public static ItemsControl? GetEmptyFor(DependencyObject o) => (ItemsControl?)o.GetValue(EmptyForProperty);
    public static void SetEmptyFor(DependencyObject o, ItemsControl? v) => o.SetValue(EmptyForProperty, v);

    /// <summary>Liste boşken görünen ipucu metnini kurar ve listenin Items.Count değerine bağlar.</summary>
    private static void OnEmptyForChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        // Clearing the target removes the count binding and leaves the hint's current visibility
        // unchanged.
        if (e.NewValue is not ItemsControl ic) { BindingOperations.ClearBinding(tb, EmptyCountProperty); return; }
        tb.IsHitTestVisible = false;
        tb.TextWrapping = TextWrapping.Wrap;
        tb.TextAlignment = TextAlignment.Center;
        tb.HorizontalAlignment = HorizontalAlignment.Center;
        tb.VerticalAlignment = VerticalAlignment.Top;
        tb.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        // Visibility is set directly because an empty list binds a count of 0, which equals the
        // property default, so the change callback would not fire for it.
        tb.Visibility = ic.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        tb.SetBinding(EmptyCountProperty, new System.Windows.Data.Binding("Items.Count") { Source = ic, Mode = BindingMode.OneWay });
    }

    /// <summary>Öğe sayısı değişince ipucunu gösterir ya da gizler.</summary>
    private static void OnEmptyCountChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        // Counts every count-change callback across all hint TextBlocks.
        EmptyUpdates++;
        tb.Visibility = (int)e.NewValue == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal static int EmptyUpdates;

    /// <summary>İçeriği düz metin olan denetimi, metni kaydıran bir TextBlock ile gösterir.</summary>
    public static bool GetWrapText(DependencyObject o) => (bool)o.GetValue(WrapTextProperty);
    public static void SetWrapText(DependencyObject o, bool v) => o.SetValue(WrapTextProperty, v);
    public static readonly DependencyProperty WrapTextProperty =
        DependencyProperty.RegisterAttached("WrapText", typeof(bool), typeof(DialogLayout), new PropertyMetadata(false, OnWrapTextChanged));

    private static void OnWrapTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a true value on a ContentControl has any effect, and setting it back to false does
        // not undo the wrapping.
        if (d is not ContentControl cc || e.NewValue is not true) return;
        cc.Loaded += (_, _) => WrapContent(cc);
        // The Loaded handler stays attached, but once the content is a TextBlock, WrapContent
        // returns early on later loads.
        if (cc.IsLoaded) WrapContent(cc);
    }

    private static void WrapContent(ContentControl cc)
    {
        // Bound content is skipped because assigning Content would replace the binding. Empty or
        // non-string content stays as it is.
        if (cc.Content is not string s || s.Length == 0 || System.Windows.Data.BindingOperations.IsDataBound(cc, ContentControl.ContentProperty)) return;
        // The name is read before the swap, so an explicitly set name is never overwritten.
        var name = AutomationProperties.GetName(cc);
        cc.Content = new TextBlock { Text = s, TextWrapping = TextWrapping.Wrap };
        if (string.IsNullOrEmpty(name)) AutomationProperties.SetName(cc, s);  // ekran okuyucu için özgün metin ad olarak kalır
    }
}
