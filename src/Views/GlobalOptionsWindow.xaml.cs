/*
 * Fills and saves the options window's list-view and shortcut pages: column order and visibility
 * for the local and remote panes, the date-time format with a live sample, and the keyboard
 * shortcut table. LoadListing copies a Settings object into in-memory collections, width
 * dictionaries, combo boxes and shortcut rows. The user edits those copies, and SaveListing writes
 * them back into Settings. Shortcut edits go through TryAssign, which validates a gesture and
 * resolves a clash with another command by asking, then moving the gesture.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObnoTra.Services;

namespace ObnoTra.Views
{
    /// <summary>
    /// Genel Seçenekler (Global Options).
    /// </summary>
    public partial class GlobalOptionsWindow : Window
    {
        /// <summary>
        /// While true, ShortcutScheme_Changed returns at once, so the programmatic selection in
        /// LoadShortcuts does not reset the rows.
        /// </summary>
        private bool _scLoading;
        /// <summary>
        /// Optional replacement for the Yes/No conflict dialog in TryAssign: it receives the prompt
        /// text and returns true to move the shortcut. When it is null, a message box is shown
        /// instead.
        /// </summary>
        internal Func<string, bool>? ConflictAsk;
        private bool _extLoading;
        private bool _handlersWired;
        private bool _clearHostKeys;
        private bool _clearCerts;

        #region Liste Görünümü → Sütunlar

        /// <summary>
        /// Rebuilds target with the visible columns first, in layout order, then every other
        /// available column as hidden, in catalogue order. Ids that PaneColumns.Find does not know
        /// are dropped. Example: Visible = [Size, Name] with available columns Name, Size, Date
        /// gives Size and Name shown, then Date hidden.
        /// </summary>
        private static void FillCols(ObservableCollection<ColItem> target,
            PaneColumnLayout lay, bool remote)
        {
            target.Clear();
            // 1) Görünen sütunlar seçili sırayla.
            foreach (var id in lay.Visible)
            {
                var d = PaneColumns.Find(id);
                if (d != null) target.Add(new ColItem { Id = id, Title = L10n.T(d.Header),
                    Visible = true });
            }
            // 2) Gizliler sonda, kullanılabilir sütunların sırasıyla.
            foreach (var d in PaneColumns.AvailableFor(remote))
                if (!lay.Visible.Contains(d.Id))
                    target.Add(new ColItem { Id = d.Id, Title = L10n.T(d.Header),
                        Visible = false });
        }

        private void LoadListing(Settings s)
        {
            var l = PaneColumns.Effective(s, false);
            var r = PaneColumns.Effective(s, true);
            // Widths are copied into new dictionaries, so edits here stay off the layouts returned
            // by Effective until SaveListing stores them.
            _localWidths = new Dictionary<string, double>(l.Widths);
            _remoteWidths = new Dictionary<string, double>(r.Widths);
            FillCols(_localCols, l, false);
            FillCols(_remoteCols, r, true);
            LocalColList.ItemsSource = _localCols;
            RemoteColList.ItemsSource = _remoteCols;
            SelectByTag(DateFormatBox, s.DateTimeFormat.ToString());
            UpdateDateSample();
            LoadShortcuts(s);
        }

        private void SaveListing(Settings st)
        {
            // The widths kept since loading, or emptied by ColsDefault_Click, are stored together
            // with the current order and visibility.
            st.LocalColumns = PaneColumns.ForStorage(BuildColumnLayout(_localCols, _localWidths), false);
            st.RemoteColumns = PaneColumns.ForStorage(BuildColumnLayout(_remoteCols, _remoteWidths), true);
            // A missing or unparsable tag falls back to the enum's default value.
            st.DateTimeFormat = Enum.TryParse(
                (DateFormatBox.SelectedItem as ComboBoxItem)?.Tag as string,
                out DateTimeStyle _ds) ? _ds : default;
            DateFmt.ResetCache();
            var scheme = Shortcuts.NormalizeScheme(
                (ShortcutSchemeBox.SelectedItem as ComboBoxItem)?.Tag as string);
            st.ShortcutScheme = scheme;
            // Overrides are derived from the normalized scheme and the page's current table, so
            // they follow the scheme chosen here.
            st.ShortcutOverrides = Shortcuts.OverridesFrom(scheme, ShortcutTable());
        }

        /// <summary>Etiketli ▲/▼ butonu ((s as FrameworkElement)?.Tag — tek handler).</summary>
        private void Move(string which, int delta)
        {
            var list = which == "Remote" ? RemoteColList : LocalColList;
            var coll = which == "Remote" ? _remoteCols : _localCols;
            int i = list.SelectedIndex, j = i + delta;
            // With no selection (-1), or a move past either end, nothing happens. Example: with 5
            // columns and index 4 selected, ▼ gives j = 5 >= Count and returns.
            if (i < 0 || j < 0 || j >= coll.Count) return;
            coll.Move(i, j);
            // Reselecting the moved item keeps repeated ▲/▼ presses acting on the same column, and
            // refocusing the list keeps keyboard use going.
            list.SelectedIndex = j;
            list.Focus();
        }

        /// <summary>
        /// Space toggles only columns whose CanToggle is true. Marking the event handled keeps the
        /// ListBox from also acting on Space.
        /// </summary>
        private void ColList_KeyDown(object sender, KeyEventArgs e)
        {
            // Yalnız Boşluk: seçili sütunu göster/gizle; Yukarı/Aşağı satır
            // seçme görevinde kalır.
            if (e.Key == Key.Space
                && (sender as ListBox)?.SelectedItem is ColItem c && c.CanToggle)
            {
                c.Visible = !c.Visible;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Buttons without a string Tag act on the local list.
        /// </summary>
        private void ColUp_Click(object s, RoutedEventArgs e) =>
            Move((s as FrameworkElement)?.Tag as string ?? "Local", -1);
        private void ColDown_Click(object s, RoutedEventArgs e) =>
            Move((s as FrameworkElement)?.Tag as string ?? "Local", 1);

        /// <summary>
        /// Restores both panes to DefaultOrder, all shown, with the other available columns hidden,
        /// and drops the stored widths. Settings change only when SaveListing runs.
        /// </summary>
        private void ColsDefault_Click(object s, RoutedEventArgs e)
        {
            _localWidths = new Dictionary<string, double>();
            _remoteWidths = new Dictionary<string, double>();
            FillCols(_localCols, new PaneColumnLayout
                { Visible = new List<string>(PaneColumns.DefaultOrder) }, false);
            FillCols(_remoteCols, new PaneColumnLayout
                { Visible = new List<string>(PaneColumns.DefaultOrder) }, true);
        }

        #endregion

        #region Liste Görünümü → Tarih-Saat Biçimi (örnek, yaşayan)

        private void DateFormat_Changed(object s, SelectionChangedEventArgs e) =>
            UpdateDateSample();

        /// <summary>Seçili biçimle şu anki zamanın uzun ve kısa hâlini
        /// örnek olarak gösterir.</summary>
        private void UpdateDateSample()
        {
            // Returns while either control is still null, since the selection handler can fire
            // before both named elements exist.
            if (DateSample == null || DateFormatBox == null) return;
            var sel = Enum.TryParse(
                (DateFormatBox.SelectedItem as ComboBoxItem)?.Tag as string,
                out DateTimeStyle _s) ? _s : default;
            var now = DateTime.Now;
            // Shows the short and long forms of the same instant side by side.
            DateSample.Text = L10n.T("Örnek:") + " "
                + DateFmt.DateTime(now, false, sel)
                + "   ·   " + DateFmt.DateTime(now, true, sel);
        }

        #endregion

        #region Kısayollar

        private void LoadShortcuts(Settings s)
        {
            var scheme = Shortcuts.NormalizeScheme(s.ShortcutScheme);
            // İlk seçim ShortcutScheme_Changed'i tetiklemesin.
            _scLoading = true;
            try
            {
                SelectByTag(ShortcutSchemeBox, scheme);
            }
            finally { _scLoading = false; }
            // Each row keeps the scheme's gesture next to the effective gesture, which includes
            // the saved overrides.
            _scRows = Shortcuts.All
                .Select(d => new ShortcutRow
                {
                    Id = d.Id,
                    Title = L10n.T(d.Title),
                    Group = L10n.T(d.Group),
                    SchemeGesture = Shortcuts.SchemeGesture(d, scheme),
                    Gesture = Shortcuts.Effective(d, scheme, s.ShortcutOverrides)
                })
                .ToList();
            ShortcutList.ItemsSource = _scRows;
            // Clears any note left from an earlier load.
            ShortcutNote.Text = "";
        }

        /// <summary>Sayfadaki geçerli atamalar: komut kimliği → kısayol.</summary>
        internal Dictionary<string, string> ShortcutTable() =>
            _scRows.ToDictionary(r => r.Id, r => r.Gesture);

        /// <summary>Şema değişince tüm satırlar şemanın kısayoluna döner;
        /// özel atama varsa sıfırlandığı bildirilir.</summary>
        private void ShortcutScheme_Changed(object s, SelectionChangedEventArgs e)
        {
            if (_scLoading) return;
            if ((ShortcutSchemeBox.SelectedItem as ComboBoxItem)?.Tag
                    is not string tag) return;
            var scheme = Shortcuts.NormalizeScheme(tag);
            // Checked before the loop, because the loop overwrites every gesture with the
            // scheme's.
            var hadCustom = _scRows.Any(r => r.IsCustom);
            foreach (var row in _scRows)
            {
                row.SchemeGesture = Shortcuts.SchemeGesture(Shortcuts.Get(row.Id), scheme);
                // Every row is reset, custom or not.
                row.Gesture = row.SchemeGesture;
            }
            ShortcutNote.Text = hadCustom
                ? L10n.T("Şema değişti: özel atamalar sıfırlandı.")
                : "";
        }

        /// <summary>Olayın geldiği satır: önce DataContext, yoksa Tag'deki kimlik.</summary>
        private ShortcutRow? RowOf(object sender) =>
            (sender as FrameworkElement)?.DataContext as ShortcutRow
            ?? _scRows.FirstOrDefault(r => r.Id == ((sender as FrameworkElement)?.Tag as string));

        internal bool TryAssign(ShortcutRow row, string text)
        {
            ShortcutNote.Text = "";

            var def = Shortcuts.Get(row.Id)!;
            // Empty or unrecognised text becomes "", which skips every check and clears this
            // command's shortcut.
            var canon = Gesture.Canon(text) ?? "";
            if (canon != "")
            {
                if (!Shortcuts.Validate(def, canon, out var check))
                {
                    ShortcutNote.Text = L10n.T(check);
                    return false;
                }
                // The table is taken before this row changes, so it still holds the row's old
                // gesture.
                var table = ShortcutTable();
                var other = Shortcuts.FindConflict(row.Id, canon, table);
                if (other != null)
                {
                    var otherRow = _scRows.First(r => r.Id == other.Id);
                    var msg = string.Format(L10n.T("'{0}' şu an «{1}» komutunda. "
                            + "Bu komuttan alınıp «{2}» komutuna verilsin mi?"),
                        canon, otherRow.Title, row.Title);
                    // Declining leaves both rows unchanged and reports which command kept the
                    // gesture.
                    if (!(ConflictAsk != null
                            ? ConflictAsk(msg)
                            : GalnozoMessage.Show(this, msg, L10n.T("Kısayol çakışması"),
                                MessageBoxButton.YesNo, MessageBoxImage.Warning)
                                == MessageBoxResult.Yes))
                    {
                        ShortcutNote.Text = string.Format(
                            L10n.T("'{0}' «{1}» komutunda kaldı."), canon, otherRow.Title);
                        return false;
                    }
                    // The other command is left with no shortcut; the gestures are not swapped.
                    otherRow.Gesture = "";
                    ShortcutNote.Text = string.Format(
                        L10n.T("'{0}' artık «{1}» için; «{2}» atamasız kaldı."),
                        canon, row.Title, otherRow.Title);
                }
            }
            // Reached for an empty gesture, a valid gesture with no conflict, or an accepted move.
            row.Gesture = canon;
            return true;
        }

        #endregion
    }
}
