/*
 * Shows a line-by-line comparison of two text arrays side by side. The constructor runs
 * DiffService.Compare once, wraps every resulting row in a RowVM and keeps that list in _all as
 * the only data the grid ever shows. The summary line counts changed, removed and added rows; when
 * all three are zero it shows a same-files message instead. The only-diff checkbox swaps
 * ItemsSource between _all and a filtered copy without recomputing the diff. RowVM turns each
 * row's state into a background brush for each side.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// İki dosyayı yan yana satır diff'i (DiffService) ile gösterir; "yalnız farklı"
/// filtresiyle sadece değişen/eklenen/silinen satırlar listelenir.
/// </summary>
public partial class DiffWindow : Window
{
    public DiffWindow(string leftTitle, string[] left, string rightTitle, string[] right)
    {
        InitializeComponent();
        L10n.Apply(this);
        LeftTitle.Text = leftTitle;
        RightTitle.Text = rightTitle;

        var rows = DiffService.Compare(left, right);
        // The RowVM list is built once so that OnlyDiff_Click can filter the same instances
        // instead of calling Compare again.
        _all = rows.Select(d => new RowVM { Row = d }).ToList();
        var changed = rows.Count(d => d.State == DiffState.Changed);
        var removed = rows.Count(d => d.State == DiffState.Removed);
        var added = rows.Count(d => d.State == DiffState.Added);
        SummaryText.Text = changed + removed + added == 0
            ? L10n.T("Dosyalar aynı.")
            : string.Format(L10n.T("{0} değişen, {1} yalnız solda, {2} yalnız sağda satır."), changed, removed, added);
        Rows.ItemsSource = _all;
    }

    private readonly List<RowVM> _all;

    /// <summary>
    /// IsChecked is a nullable bool, so comparing with true treats a null or indeterminate checkbox
    /// as unchecked and shows every row.
    /// </summary>
    private void OnlyDiff_Click(object sender, RoutedEventArgs e)
        => Rows.ItemsSource = OnlyDiffBox.IsChecked == true
            ? _all.Where(r => r.State != DiffState.Same).ToList()
            : _all;

    /// <summary>XAML bağlaması için DiffRow'u saran satır modeli; satır durumunu
    /// sol/sağ arka plan rengine eşler.</summary>
    public sealed class RowVM
    {
        public required DiffRow Row { get; init; }
        public string LeftNoLabel => Row.LeftNoLabel;
        public string RightNoLabel => Row.RightNoLabel;
        public string Left => Row.Left;
        public string Right => Row.Right;
        public DiffState State => Row.State;

        /// <summary>
        /// These are getters, so Themes.Tint runs again each time a brush is read instead of being
        /// cached.
        /// </summary>
        private static Brush Change => Themes.Tint("WarningColor", 60);
        private static Brush Remove => Themes.Tint("DangerColor", 60);
        private static Brush Add => Themes.Tint("SuccessColor", 60);

        /// <summary>
        /// Only Changed and Removed rows tint the left cell, while Added rows leave it transparent
        /// and tint only the right cell, so a line missing on one side shows color just where it
        /// exists.
        /// </summary>
        public Brush LeftBrush => Row.State switch
        {
            DiffState.Changed => Change,
            DiffState.Removed => Remove,
            _ => Brushes.Transparent,
        };

        public Brush RightBrush => Row.State switch
        {
            DiffState.Changed => Change,
            DiffState.Added => Add,
            _ => Brushes.Transparent,
        };
    }
}
