/*
 * Edits Clone() copies of the given presets, with null entries dropped, in a list box beside a
 * form. Selecting an item runs LoadSelected, which fills the controls while _loading is set. Each
 * control's change event then runs WriteCurrent, which pushes the whole form into the selected
 * copy through TransferPresetForm.Write and refreshes the summary. Add, Remove and the move
 * buttons change the observable collection and the selection. OK checks everything through
 * TransferPresetForm.Errors before publishing new clones with trimmed names in Result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>
/// Aktarım ön ayar düzenleyicisi. Sol listede ön ayarlar; sağda seçilenin alanları;
/// değiştikçe özet canlı güncellenir. "Tamam" doğrulamadan geçerse düzenlenmiş
/// kopyalar Result'a yazılır.
/// </summary>
public partial class TransferPresetsWindow : Window
{
    public List<TransferPreset> Result { get; private set; } = new();

    private readonly System.Collections.ObjectModel.ObservableCollection<TransferPreset> _items;
    /// <summary>
    /// True while LoadSelected fills the controls, so the change events this raises do not write a
    /// half-loaded form back into the preset.
    /// </summary>
    private bool _loading;

    public TransferPresetsWindow(Window owner, IEnumerable<TransferPreset> presets)
    {
        InitializeComponent();
        L10n.Apply(this);
        Owner = owner;

        _items = new System.Collections.ObjectModel.ObservableCollection<TransferPreset>(
            presets.Where(p => p != null).Select(p => p.Clone()));
        List.ItemsSource = _items;
        // The explicit LoadSelected call also covers an empty list, where no selection change
        // occurs and the editor must be disabled.
        if (_items.Count > 0) List.SelectedIndex = 0;
        LoadSelected();
    }

    private TransferPreset? Current => List.SelectedItem as TransferPreset;

    private static string? TagOf(ComboBox box)
    {
        var tag = (box.SelectedItem as ComboBoxItem)?.Tag as string;
        return string.IsNullOrEmpty(tag) ? null : tag;
    }

    private void LoadSelected()
    {
        var p = Current;
        _loading = true;
        try
        {
            Editor.IsEnabled = p != null;
            RemoveBtn.IsEnabled = UpBtn.IsEnabled = DownBtn.IsEnabled = p != null;

            NameBox.Text = p?.Name ?? "";
            AutoBox.IsChecked = p?.AutoSelect ?? false;
            SiteMaskBox.Text = p?.SiteMask ?? "";
            FileMaskBox.Text = p?.FileMask ?? "";
            SelectTag(TypeBox, OptionValues.Normalize(p?.TransferType, OptionValues.TransferType) ?? "");
            ConnBox.Text = p?.MaxConnections?.ToString() ?? "";
            SelectTag(CaseBox, OptionValues.Normalize(p?.NameCase, OptionValues.NameCase) ?? "");
            FilePermBox.Text = p?.DefaultFilePerm ?? "";
            DirPermBox.Text = p?.DefaultDirPerm ?? "";
            SafeFtpBox.IsChecked = p?.SafeUploadFtp;
            RulesBox.IsChecked = p?.ApplyRenameRules;
            TsBox.IsChecked = p?.PreserveUploadTimestamp;
            IgnorePermBox.IsChecked = p?.IgnorePermErrors;
        }
        finally { _loading = false; }
        SummaryText.Text = p == null ? "" : TransferPresets.Summary(p);
    }

    private static void SelectTag(ComboBox box, string tag)
    {
        foreach (var entry in box.Items)
            if (entry is ComboBoxItem item && (item.Tag as string ?? "") == tag) { box.SelectedItem = item; return; }
        // When no item has a matching tag, the first item is selected, so an unknown stored value
        // shows the first choice instead of nothing.
        box.SelectedIndex = 0;
    }

    // Alanlar formdan seçili ön ayarın kopyasına yazılır.
    private void Field_Changed(object s, RoutedEventArgs e) { if (!_loading && Current != null) WriteCurrent(); }
    /// <summary>
    /// SelectionChangedEventArgs and TextChangedEventArgs both derive from RoutedEventArgs, so
    /// every control can share the one handler.
    /// </summary>
    private void Field_Changed(object s, SelectionChangedEventArgs e) => Field_Changed(s, (RoutedEventArgs)e);
    private void Field_Changed(object s, TextChangedEventArgs e) => Field_Changed(s, (RoutedEventArgs)e);

    private void WriteCurrent()
    {
        var p = Current!;
        // Compared before Write overwrites the name, so the list is refreshed only when the
        // displayed name actually changes.
        var nameChanged = p.Name != NameBox.Text;
        TransferPresetForm.Write(p,
            name: NameBox.Text,
            auto: AutoBox.IsChecked == true,
            siteMask: SiteMaskBox.Text,
            fileMask: FileMaskBox.Text,
            type: TagOf(TypeBox),
            conn: ConnBox.Text,
            nameCase: TagOf(CaseBox),
            filePerm: FilePermBox.Text,
            dirPerm: DirPermBox.Text,
            safeFtp: SafeFtpBox.IsChecked,
            rules: RulesBox.IsChecked,
            ts: TsBox.IsChecked,
            ignorePerm: IgnorePermBox.IsChecked);
        if (nameChanged) List.Items.Refresh();
        SummaryText.Text = TransferPresets.Summary(p);
        // Any edit hides the error list from the last OK, since it may no longer apply.
        ErrorText.Visibility = Visibility.Collapsed;
    }

    private void List_SelectionChanged(object s, SelectionChangedEventArgs e) => LoadSelected();

    private void Add_Click(object s, RoutedEventArgs e)
    {
        var baseName = L10n.T("Yeni ön ayar");
        var name = baseName;
        var n = 2;
        // Names are compared ignoring case. If the base name and "<base> 2" are both taken, the
        // loop stops at "<base> 3".
        while (_items.Any(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = $"{baseName} {n++}";
        var p = new TransferPreset { Name = name };
        _items.Add(p);
        // Selecting the new preset runs LoadSelected through SelectionChanged, so the form already
        // shows it when the name box gets focus.
        List.SelectedItem = p;
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void Remove_Click(object s, RoutedEventArgs e)
    {
        var p = Current;
        if (p == null) return;
        var idx = List.SelectedIndex;
        _items.Remove(p);
        // The same index is kept and clamped to the new end, so removing the third of three
        // presets selects the second.
        if (_items.Count > 0) List.SelectedIndex = Math.Min(idx, _items.Count - 1);
        // Called directly so that an emptied list still clears and disables the form.
        LoadSelected();
    }

    private void Up_Click(object s, RoutedEventArgs e) => MoveBy(-1);
    private void Down_Click(object s, RoutedEventArgs e) => MoveBy(1);

    private void MoveBy(int d)
    {
        var i = List.SelectedIndex;
        var j = i + d;
        // Moves past either end, or with nothing selected, are ignored.
        if (i < 0 || j < 0 || j >= _items.Count) return;
        _items.Move(i, j);
        List.SelectedIndex = j;
    }

    private void Ok_Click(object s, RoutedEventArgs e)
    {
        var errors = TransferPresetForm.Errors(_items.ToList(), NameBox.Text, ConnBox.Text,
            FilePermBox.Text, DirPermBox.Text, Current != null);
        if (errors.Count > 0)
        {
            // At most eight messages are shown, one per line. Any further errors stay hidden until
            // they are fixed.
            ErrorText.Text = string.Join("\n", errors.Take(8));
            ErrorText.Visibility = Visibility.Visible;
            return;
        }
        // Names are trimmed only here, on output. The copies being edited keep the text as typed.
        Result = _items.Select(p => { var c = p.Clone(); c.Name = c.Name?.Trim(); return c; }).ToList();
        DialogResult = true;
    }
}
