/*
 * Scans a remote directory for a session and fills a tree, a per-extension table and a
 * largest-files table from a single DiskUsage.ScanAsync result. The scan starts by itself when the
 * window loads, and the _scanning flag keeps a second scan from overlapping a running one. Each
 * scan gets a new CancellationTokenSource that is disposed in the finally block. Stop and window
 * closing cancel it, and the scan then ends through OperationCanceledException. The status line
 * reports totals, skipped entries, elapsed seconds and a warning when the result is not complete.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Karşı sunucudaki bir dizinin disk kullanımı taranır, sonuç üç görünümde
/// gösterilir: ağaç, uzantıya göre toplam, en büyük dosyalar. Tarama durdurulabilir;
/// pencere kapanırken süren tarama iptal edilir.
/// </summary>
public partial class DiskUsageWindow : Window
{
    public DiskUsageWindow(Session session, string startPath)
    {
        InitializeComponent();
        L10n.Apply(this);
        _session = session;
        PathBox.Text = startPath;
        Title = string.Format(L10n.T("Disk kullanımı — {0}"), session.DisplayName);
        Loaded += (_, _) => Scan_Click(this, new RoutedEventArgs());
        // Closing only requests cancellation and does not wait, so the scan's finally block can
        // still run after this handler returns.
        Closing += (_, e) => { if (_scanning) _cts?.Cancel(); };
    }

    private readonly Session _session;
    private System.Threading.CancellationTokenSource? _cts;
    private bool _scanning;

    private void Stop_Click(object s, RoutedEventArgs e)
    {
        // _cts is null between scans, so the null-conditional call does nothing then and only the
        // status text changes.
        _cts?.Cancel();
        StatusText.Text = L10n.T("Durduruluyor...");
    }

    private async void Scan_Click(object s, RoutedEventArgs e)
    {
        // Scan_Click is async void and is also called from Loaded, so this flag is the only guard
        // against a second concurrent scan.
        if (_scanning) return;
        var root = PathBox.Text.Trim();
        // A blank path returns before any state or button is touched, so the window stays as it
        // was.
        if (string.IsNullOrEmpty(root)) return;
        _scanning = true;
        ScanBtn.IsEnabled = false;
        StopBtn.IsEnabled = true;
        // The three views are cleared first so that a failed or cancelled scan leaves no stale
        // results on screen.
        Tree.ItemsSource = null;
        ExtGrid.ItemsSource = null;
        BigGrid.ItemsSource = null;
        _cts = new System.Threading.CancellationTokenSource();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Site filtresi.
            var filter = TransferFilter.For(_session.Site);
            // İlerleme yüzdesi bilinmiyor; yalnız en güncel yol metni gösterilir.
            var progress = new System.Progress<string>(p => StatusText.Text = L10n.T("Taranıyor: ") + p);
            var r = await DiskUsage.ScanAsync(_session.Client, root, filter, progress, _cts.Token);
            if (r.Root is null) { StatusText.Text = L10n.T("Sonuç yok."); return; }
            Tree.ItemsSource = new[] { r.Root };
            // Max(1, ...) keeps the division in the next line from dividing by zero on an empty
            // tree; for example, 250 bytes of one extension under a 1000-byte root gives 25.0.
            var total = System.Math.Max(1, r.Root.Bytes);
            ExtGrid.ItemsSource = r.ByExtension.Select(x => new ExtRow(x.Label, x.Bytes, x.Count, x.Bytes * 100.0 / total)).ToList();
            BigGrid.ItemsSource = r.LargestFiles.Select(x => new BigRow(x.Path, x.Bytes)).ToList();
            // A complete result adds an empty string, so the warning appears only when some folder
            // could not be listed.
            var incomplete = r.Complete ? "" : L10n.T("  ⚠ Bir veya daha çok klasör listelenemedi — TOPLAMLAR EKSİK.");
            StatusText.Text = string.Format(L10n.T("{0} · {1:N0} dosya · {2:N0} klasör"),
                    Format.Size(r.Root.Bytes), r.Root.Files, r.Root.Dirs) +
                (r.Skipped > 0 ? string.Format(L10n.T(" · {0} atlandı (bağlantı/filtre)"), r.Skipped) : "") +
                $" · {sw.Elapsed.TotalSeconds:F1} sn" + incomplete;
        }
        catch (System.OperationCanceledException) { StatusText.Text = L10n.T("Tarama iptal edildi."); }
        catch (System.Exception ex)
        {
            StatusText.Text = L10n.T("Hata: ") + SessionSecretMask.UserMessage(ex);
        }
        finally
        {
            _scanning = false;
            // After dispose the field is set to null, so a later Stop or Closing finds no source
            // and cancels nothing.
            _cts?.Dispose();
            _cts = null;
            ScanBtn.IsEnabled = true;
            StopBtn.IsEnabled = false;
        }
    }

    /// <summary>Uzantı ve en büyük dosya tablolarının satırları: XAML bağlama yolları
    /// tuple öğe adları yerine okunaklı adlarla (Ext/Files/SizeLabel/PercentLabel/Path)
    /// kalsın diye.</summary>
    public sealed record ExtRow(string Ext, long Bytes, int Files, double Percent)
    {
        public string SizeLabel => Format.Size(Bytes);
        /// <summary>
        /// Any share below 0.1 would print as 0.0 with F1, so it is shown as a less-than label
        /// instead; 0.04 gives the label and 12.345 gives %12.3 under a culture that uses a dot
        /// separator.
        /// </summary>
        public string PercentLabel => Percent >= 0.1 ? $"%{Percent:F1}" : "<%0,1";
    }
    public sealed record BigRow(string Path, long Bytes)
    {
        public string SizeLabel => Format.Size(Bytes);
    }
}
