/*
 * Checks every registered site at a chosen folder depth and shows per-site response time, size,
 * file count and newest change in a grid, with an option to save the results as a CSV file.
 * Scan_Click resets the rows and runs one task per row. A semaphore caps how many sites are
 * scanned at once, and shared counters feed a running status line and a final summary. One
 * CancellationTokenSource, shared by the stop button and window closing, cancels the run, and the
 * _running flag blocks a second scan from starting during one.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Filo sağlık raporu: kayıtlı tüm siteleri seçilen derinlikte ve sınırlı
/// paralellikle tarar. Her site için yanıt süresi, toplam boyut, dosya sayısı
/// ve son değişiklik zamanı gösterilir; rapor CSV olarak kaydedilebilir.
/// Parolası veya anahtarı olmayan siteler taranmaz.
/// </summary>
public partial class FleetHealthWindow : Window
{
    private readonly ObservableCollection<FleetRow> _rows = new();
    private CancellationTokenSource? _cts;
    private bool _running;

    public FleetHealthWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        foreach (var s in App.Sites.Root.AllSites().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            _rows.Add(new FleetRow { Site = s });
        Grid.ItemsSource = _rows;
        StatusText.Text = string.Format("{0} site listelendi. Taramayı başlatın.".T(), _rows.Count);
        // Closing the window during a scan cancels it instead of leaving the tasks running.
        Closing += (_, e) => { if (_running) _cts?.Cancel(); };
    }

    private void Stop_Click(object s, RoutedEventArgs e)
    {
        // Only requests cancellation. The buttons and flags are reset in Scan_Click's finally
        // block once the tasks finish.
        _cts?.Cancel();
        StatusText.Text = "Durduruluyor...".T();
    }

    private async void Scan_Click(object s, RoutedEventArgs e)
    {
        if (_running) return;
        int depth = DepthBox.SelectedIndex switch { 0 => 0, 2 => 4, _ => 2 };    // yalnız kök / 2 / 4 düzey
        // Text that does not parse falls back to 5, and the result is clamped, so "25" becomes 10
        // and "0" becomes 1.
        if (!int.TryParse(ParallelBox.Text.Trim(), out int par)) par = 5;
        par = Math.Clamp(par, 1, 10);
        _running = true; ScanBtn.IsEnabled = false; StopBtn.IsEnabled = true;
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        foreach (var r in _rows) { r.Status = "sırada".T(); r.Ms = 0; r.Bytes = 0; r.Files = 0; r.Newest = null; r.Notes = ""; r.Ok = false; }
        int done = 0, ok = 0, fail = 0, noPass = 0;
        var gate = new SemaphoreSlim(par);
        try
        {
            await Task.WhenAll(_rows.Select(async row =>
            {
                var pass = FleetHealth.ResolvePassword(row.Site);
                // Sites with no password or key never wait on the gate. They count only as
                // password-less, not as up or failed.
                if (pass == null)
                {
                    row.Status = "— parola/anahtar yok".T();
                    Interlocked.Increment(ref noPass);
                    Interlocked.Increment(ref done);
                    return;
                }
                // The wait is outside the try block, so cancellation while queued throws without
                // calling Release on a slot that was never taken.
                await gate.WaitAsync(ct);
                try
                {
                    await FleetHealth.ScanSiteAsync(row, pass, depth, TransferFilter.For(row.Site), ct);
                    if (row.Ok) Interlocked.Increment(ref ok); else Interlocked.Increment(ref fail);
                }
                finally
                {
                    Interlocked.Increment(ref done);
                    gate.Release();
                    // The counters are copied before dispatching, so each queued status update
                    // shows the values from this moment and not later ones.
                    int d = done, o = ok, f = fail, np = noPass;
                    Dispatcher.BeginInvoke(new Func<string>(() =>
                        StatusText.Text = string.Format("{0}/{1} — {2} ayakta, {3} hata, {4} parolasız".T(), d, _rows.Count, o, f, np)));
                }
            }));
            // Totals include only the sites that answered.
            var totalBytes = _rows.Where(r => r.Ok).Sum(r => r.Bytes);
            var totalFiles = _rows.Where(r => r.Ok).Sum(r => (long)r.Files);
            StatusText.Text = string.Format("Bitti — {0} ayakta, {1} hata, {2} parolasız · toplam {3} / {4:N0} dosya · {5:F0} sn".T(), ok, fail, noPass, Format.Size(totalBytes), totalFiles, sw.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) { StatusText.Text = "Tarama iptal edildi.".T(); }
        catch (Exception ex) { StatusText.Text = "Hata: ".T() + SessionSecretMask.UserMessage(ex); }
        finally
        {
            // Runs after success, cancellation or error, so a new scan can always start
            // afterwards.
            _running = false; _cts?.Dispose(); _cts = null;
            ScanBtn.IsEnabled = true; StopBtn.IsEnabled = false;
        }
    }

    private void Export_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Filo raporunu kaydet".T(),
            FileName = "obnotra-filo-" + DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) + ".csv",
            Filter = "CSV|*.csv"
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            var sb = new System.Text.StringBuilder();
            // Columns are separated by semicolons. Only text fields go through Csv, since numbers
            // and the invariant-format date contain no separators.
            sb.AppendLine("Site;Sunucu;Protokol;Durum;Yanıt(ms);Boyut(bayt);Dosya;Son değişiklik;Notlar".T());
            foreach (var r in _rows)
                sb.AppendLine(string.Join(';',
                    Csv(r.Name), Csv(r.HostLabel), Csv(r.ProtocolLabel), Csv(r.Status),
                    r.Ms, r.Bytes, r.Files,
                    r.Newest is { } d ? d.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "",
                    Csv(r.Notes)));
            // The encoding writes a UTF-8 byte-order mark before the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
            StatusText.Text = "Kaydedildi: ".T() + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { StatusText.Text = "Kaydedilemedi: ".T() + SessionSecretMask.UserMessage(ex); }
    }

    private static string Csv(string v)
    {
        // Replacing separators and line breaks keeps each site on one line with a fixed column
        // count.
        v = v.Replace(';', ',').Replace('\r', ' ').Replace('\n', ' ');
        // A leading apostrophe makes spreadsheets treat the value as text, so "=SUM(A1)" is
        // written as "'=SUM(A1)".
        if (v.Length > 0 && "\t=+-@".Contains(v[0])) v = "'" + v;      // formül enjeksiyonu
        return v;
    }
}
