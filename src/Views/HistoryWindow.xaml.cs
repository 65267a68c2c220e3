/*
 * Shows the transfer history in a filterable grid, and can copy paths, export to CSV or clear the
 * history. ReloadAsync reads the entries off the UI thread into _all and rebuilds the site list.
 * Apply then filters _all by date range, site, status and search text into a list. That list is
 * the grid's source, and the copy and export handlers read the grid back, so they always act on
 * the current filtered view.
 */
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using static ObnoTra.Services.L10n;

namespace ObnoTra.Views;

public partial class HistoryWindow : Window
{
    /// <summary>
    /// Unfiltered entries from the last load; Apply never changes it, it only builds filtered
    /// copies.
    /// </summary>
    private List<HistoryEntry> _all = new();

    public HistoryWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        SearchBox.TextChanged += (_, _) => Apply();
        // Loading waits for Loaded so the read runs once the window and its combo boxes exist.
        Loaded += async (_, _) => await ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        StatusText.Text = L10n.T("Yükleniyor...");
        // The read runs on a worker thread so the UI stays responsive.
        var list = await Task.Run(() => TransferHistory.Read(5000));
        _all = list;
        StatusText.Text = "";

        // site listesi
        var sites = _all.Select(x => x.Site).Where(x => x.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        // The catch-all entry sits at index 0, which Apply treats as "no site filter".
        sites.Insert(0, "(hepsi)");
        SiteBox.ItemsSource = sites;
        SiteBox.SelectedIndex = 0;
        Apply();
    }

    private void Filter_Changed(object s, SelectionChangedEventArgs e) => Apply();

    private void Apply()
    {
        // Filter events can fire before Loaded and before any data exists; this skips them.
        if (!IsLoaded && _all.Count == 0) return;
        IEnumerable<HistoryEntry> q = _all;

        // zaman aralığı
        DateTime cutoff = RangeBox.SelectedIndex switch
        {
            0 => DateTime.Today,
            1 => DateTime.Today.AddDays(-7),
            2 => DateTime.Today.AddDays(-30),
            _ => DateTime.MinValue
        };
        if (cutoff > DateTime.MinValue) q = q.Where(x => x.When >= cutoff);

        if (SiteBox.SelectedIndex > 0 && SiteBox.SelectedItem is string site)
            q = q.Where(x => string.Equals(x.Site, site, StringComparison.OrdinalIgnoreCase));

        // The status to match comes from the selected item's Tag, so the comparison doesn't depend
        // on the displayed text.
        if (StatusBox.SelectedIndex > 0 && StatusBox.SelectedItem is ComboBoxItem si)
        {
            var want = (si.Tag as string) ?? "";
            q = q.Where(x => string.Equals(x.Status, want, StringComparison.OrdinalIgnoreCase));
        }

        var term = SearchBox.Text.Trim();
        if (term.Length > 0)
            q = q.Where(x => x.FileName.Contains(term, StringComparison.OrdinalIgnoreCase)
                          || x.RemotePath.Contains(term, StringComparison.OrdinalIgnoreCase)
                          || x.LocalPath.Contains(term, StringComparison.OrdinalIgnoreCase)
                          || x.Site.Contains(term, StringComparison.OrdinalIgnoreCase));

        // Making a List here lets Export_Click recognise the grid source by type and reuse the
        // same filtered rows.
        var view = q.ToList();
        Grid.ItemsSource = view;
        StatusText.Text = TransferHistory.Summarize(view);
    }

    private void CopyPath_Click(object s, RoutedEventArgs e)
    {
        var sel = Grid.SelectedItems.Cast<HistoryEntry>().ToList();
        if (sel.Count == 0) { StatusText.Text = L10n.T("Önce satır seçin."); return; }
        try
        {
            Clipboard.SetText(string.Join(Environment.NewLine, sel.Select(x => x.RemotePath)));
            StatusText.Text = string.Format(L10n.T("{0} yol panoya kopyalandı."), sel.Count);
        }
        catch (Exception ex) { StatusText.Text = L10n.T("Kopyalanamadı: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void Export_Click(object s, RoutedEventArgs e)
    {
        // Exports exactly what the grid shows after filtering, not the whole history.
        if (Grid.ItemsSource is not List<HistoryEntry> view || view.Count == 0)
        { StatusText.Text = L10n.T("Aktarılacak kayıt yok."); return; }

        var dlg = new SaveFileDialog
        {
            Title = L10n.T("Geçmişi CSV olarak kaydet"),
            FileName = "obnotra-gecmis-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".csv",
            Filter = "CSV|*.csv"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine(L10n.T("Zaman;Yön;Site;Yerel;Uzak;Boyut;Saniye;Sonuç;Not"));
            foreach (var x in view)
                sb.AppendLine(string.Join(';',
                    x.When.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    x.Direction, Csv(x.Site), Csv(x.LocalPath), Csv(x.RemotePath),
                    x.Size.ToString(), x.Seconds.ToString("F1"), x.Status, Csv(x.Message)));
            // UTF8Encoding(true) writes a byte order mark.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            StatusText.Text = L10n.T("Kaydedildi: ") + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { StatusText.Text = L10n.T("Kaydedilemedi: ") + SessionSecretMask.UserMessage(ex); }
    }

    // CSV hücreleri formül (=,+,-,@) ve sekme ile başlıyorsa Excel/Sheets bunu
    // formül olarak çalıştırır (DDE). Yol, tamamen dış girdi olduğu için önüne
    // ' koyarak metin olmasını zorluyoruz.
    private static string Csv(string v)
    {
        // ';' is the column separator, so it becomes ',' inside a cell. Line breaks become spaces
        // so each entry stays on one row.
        v = v.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
        if (v.Length > 0 && v[0] is '=' or '+' or '-' or '@' or '\t') v = "'" + v;
        return v;
    }

    private void Clear_Click(object s, RoutedEventArgs e)
    {
        if (GalnozoMessage.Show(this, L10n.T("Tüm aktarım geçmişi silinsin mi? Bu işlem geri alınamaz."),
            L10n.T("Geçmişi temizle"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        TransferHistory.Clear();
        // Reloads so the grid and the site list reflect the emptied history.
        _ = ReloadAsync();
        StatusText.Text = L10n.T("Geçmiş temizlendi.");
    }
}
