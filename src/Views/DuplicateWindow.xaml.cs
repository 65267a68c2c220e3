/*
 * Runs a read-only duplicate-file scan on the connected server through DuplicateFinder and shows
 * the groups of matching files in a grid. One CancellationTokenSource is shared by Scan_Click, the
 * Stop button and the window's Closing handler. The _scanning flag blocks a second scan while one
 * is running. When the scan ends, the status line reports counts, skipped files and warnings about
 * incomplete results. Copy_Click only places the selected group's paths on the clipboard; it
 * deletes nothing.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Read-only duplicate scan over the connected SERVER's files: rows show the
/// SERVER paths (selectable + copyable for review — NOTHING is deleted,
/// "silin" only describes which of a copy group is the redundant one).
/// </summary>
public partial class DuplicateWindow : Window
{
    private readonly Session _session;
    private CancellationTokenSource? _cts;
    private bool _scanning;

    public DuplicateWindow(Session session, string startPath)
    {
        InitializeComponent();
        L10n.Apply(this);
        _session = session;
        PathBox.Text = startPath;
        Title = string.Format(L10n.T("Yinelenen dosyalar — {0}"), session.DisplayName);
        // Closing the window cancels a running scan, so the awaited FindAsync stops and does not
        // keep working for a window that is gone.
        Closing += (_, e) => { if (_scanning) _cts?.Cancel(); };
    }

    private void Stop_Click(object s, RoutedEventArgs e) { _cts?.Cancel(); StatusText.Text = L10n.T("Durduruluyor..."); }

    private async void Scan_Click(object s, RoutedEventArgs e)
    {
        if (_scanning) return;
        var path = PathBox.Text.Trim();
        if (path.Length == 0) return;
        // Empty, non-numeric or negative input falls back to 64. For example, "128" becomes 128 ×
        // 1024 = 131072 bytes in the FindAsync call below.
        if (!long.TryParse(MinKb.Text.Trim(), out var minKb) || minKb < 0) minKb = 64;

        _scanning = true;
        ScanBtn.IsEnabled = false;
        StopBtn.IsEnabled = true;
        // Old results are cleared first, so a failed or cancelled scan does not leave the previous
        // groups on screen.
        Grid.ItemsSource = null;
        _cts = new CancellationTokenSource();
        var sw = Stopwatch.StartNew();
        try
        {
            // Progress<T> captures the UI thread's synchronization context when it is created
            // here, so this callback runs on the UI thread and can set StatusText.
            var progress = new Progress<string>(p => StatusText.Text = L10n.T("İnceleniyor: ") + p);
            var result = await DuplicateFinder.FindAsync(_session.Client, path,
                TransferFilter.For(_session.Site), minKb * 1024L, progress, _cts.Token);
            Grid.ItemsSource = result.Groups;
            // Two warnings can be added. An incomplete listing adds one, and a hash cap that left
            // Capped candidates unhashed adds the other, which names the limit and suggests
            // raising the minimum size.
            var suffix = result.Complete ? ""
                : L10n.T("  ⚠ Bir veya daha çok klasör listelenemedi — sonuç EKSİK.");
            if (result.Capped > 0)
                suffix += string.Format(
                    L10n.T("  ⚠ Sağlama sınırına ({0}) ulaşıldı; {1:N0} aday incelenmedi — daha yüksek bir en küçük boyut deneyin."),
                    DuplicateFinder.MaxHashCandidates, result.Capped);
            var skipped = result.Skipped > 0
                ? string.Format(L10n.T(" · {0} atlandı (bağlantı/filtre/sağlama alınamadı)"), result.Skipped) : "";
            StatusText.Text = result.Groups.Count == 0
                ? string.Format(L10n.T("Kopya bulunamadı. {0:N0} dosya tarandı, {1:N0} sağlama alındı{2}.{3}"),
                    result.Scanned, result.Hashed, skipped, suffix)
                : string.Format(L10n.T("{0:N0} grup · geri kazanılabilir {1} · {2:N0} dosya tarandı, {3:N0} sağlama{4} · {5:F1} sn{6}"),
                    result.Groups.Count, Format.Size(result.TotalWasted), result.Scanned,
                    result.Hashed, skipped, sw.Elapsed.TotalSeconds, suffix);
        }
        catch (OperationCanceledException) { StatusText.Text = L10n.T("Tarama iptal edildi."); }
        catch (Exception ex) { StatusText.Text = L10n.T("Hata: ") + SessionSecretMask.UserMessage(ex); }
        finally
        {
            // This reset runs on every outcome. The source is disposed and set to null, so a later
            // Stop click or window close finds nothing to cancel.
            _scanning = false; _cts?.Dispose(); _cts = null;
            ScanBtn.IsEnabled = true;
            StopBtn.IsEnabled = false;
        }
    }

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not DuplicateGroup g) { StatusText.Text = L10n.T("Önce bir grup seçin."); return; }
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard; the catch
            // below shows that as a message instead of letting it escape.
            Clipboard.SetText(string.Join(Environment.NewLine, g.Paths));
            StatusText.Text = string.Format(L10n.T("{0} yol panoya kopyalandı. "), g.Paths.Count)
                + L10n.T("Silmeden önce dosyaların hâlâ aynı olduğunu ve kopyaların bilerek konulmadığını doğrulayın.");
        }
        catch (Exception ex) { StatusText.Text = L10n.T("Kopyalanamadı: ") + SessionSecretMask.UserMessage(ex); }
    }
}
