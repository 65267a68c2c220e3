/*
 * Runs a site scan from one window and shows its findings. The constructor fills the remote folder
 * from the site's saved scan folder, else its publish folder, else the path passed in. Scan_Click
 * validates the inputs, saves them to the site, connects a remote client and runs SiteScanner on a
 * worker thread. Show then fills the grid and the summary. _cts marks a running scan: while it is
 * set, the scan button stops the scan and the window refuses to close. Save_Click writes the last
 * report as an HTML file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Scan;
using Microsoft.Win32;

namespace ObnoTra.Views;

/// <summary>Site sağlık ve güvenlik taraması tek-tık yüzeyi.</summary>
public partial class ScanWindow : Window
{
    readonly Session _session;
    readonly Action<LogLevel, string> _log;
    ScanReport? _report;
    CancellationTokenSource? _cts;

    public ScanWindow(Session session, string remotePath, Action<LogLevel, string> log)
    {
        InitializeComponent();
        L10n.Apply(this);
        _session = session;
        _log = log;
        RemoteBox.Text = !string.IsNullOrEmpty(session.Site.ScanRemote) ? session.Site.ScanRemote
                     : !string.IsNullOrEmpty(session.Site.PublishRemote) ? session.Site.PublishRemote
                     : remotePath;
        UrlBox.Text = session.Site.ScanUrl;
        // While a scan runs, closing only cancels it and keeps the window open; a second close
        // after the finally block clears _cts goes through.
        Closing += (_, e) => { if (_cts is not null) { _cts.Cancel(); e.Cancel = true; } };
        CloseBtn.Click += (_, _) => Close(); // IsCancel closes only a dialog; this window opens modeless
    }

    async void Scan_Click(object s, RoutedEventArgs e)
    {
        // A click during a scan acts as Stop; the running call's finally block restores the button
        // and the progress bar.
        if (_cts is not null) { _cts.Cancel(); return; }
        var url = UrlBox.Text.Trim();
        if (url.Length > 0 && !url.Contains("://")) url = "https://" + url;
        if (url.Length > 0 && (!Uri.TryCreate(url, UriKind.Absolute, out var y)
            || y.Scheme is not ("http" or "https")))
        { StatusText.Text = L10n.T("Site adresi geçersiz (ör. https://ornek.com)."); return; }
        // " \site\www\ " trims to "\site\www\", becomes "/site/www/", then "site/www", and finally
        // "/site/www"; an empty box becomes "/".
        var remote = "/" + RemoteBox.Text.Trim().Replace('\\', '/').Trim('/');
        // The choices are stored before the scan, so they are kept even when the scan fails or is
        // stopped.
        SaveSiteChoices(remote, url);
        _cts = new CancellationTokenSource();
        ScanBtn.Content = L10n.T("Durdur");
        Progress.Visibility = Visibility.Visible;
        // Saving stays off until Show succeeds, so a failed scan cannot save a report.
        SaveBtn.IsEnabled = false;
        Grid.ItemsSource = null;
        SummaryText.Text = ""; DetailText.Text = "";
        // Progress captures the UI thread's context here, so messages reported from the worker
        // thread update StatusText safely.
        var progress = new Progress<string>(m => StatusText.Text = m);
        try
        {
            // await using disposes the client when the try ends, whether by success, cancellation
            // or error.
            await using var client = RemoteClientFactory.Create(_session.Site, _session.Password);
            await client.ConnectAsync(_cts.Token);
            // An HTTP helper is made only when both content and WordPress checks are ticked or a
            // URL was given; otherwise the scanner gets null.
            using var web = (ContentBox.IsChecked == true && WpBox.IsChecked == true) || url.Length > 0
                ? new HttpScanWeb() : null;
            var opt = new ScanOptions
            {
                Content = ContentBox.IsChecked == true,
                WordPress = WpBox.IsChecked == true,
                SiteUrl = url.Length > 0 ? url : null,
            };
            var scanner = new SiteScanner(client, web, _log);
            // The token is copied so the worker lambda never reads _cts, which finally sets to
            // null.
            var ct = _cts.Token;
            // Passing ct to Task.Run also makes a cancel that comes before the work starts end in
            // OperationCanceledException.
            _report = await Task.Run(() => scanner.ScanAsync(remote, opt, ct, progress), ct);
            Show(_report);
            // Logs the summary line that Show has just written.
            _log(LogLevel.Info, SummaryText.Text);
        }
        catch (OperationCanceledException) { StatusText.Text = L10n.T("Tarama durduruldu."); }
        catch (Exception ex)
        {
            // The exception is turned into display text by SessionSecretMask.UserMessage, and that
            // text is also logged as an error.
            StatusText.Text = L10n.T("Tarama yapılamadı:") + " " + ObnoTra.Services.Remote.SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Error, StatusText.Text);
        }
        finally
        {
            // Clearing _cts lets the next click start a scan and lets the window close.
            _cts?.Dispose(); _cts = null;
            ScanBtn.Content = L10n.T("Tara");
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    void Show(ScanReport r)
    {
        Grid.ItemsSource = r.Findings.Select(f => new Row { F = f }).ToList();
        // With no findings, only file counts are shown; otherwise counts per severity, with the
        // WordPress version added when the report has one.
        SummaryText.Text = r.Findings.Count == 0
            ? string.Format(L10n.T("Sorun bulunmadı. {0} dosya listelendi, {1} dosya okundu."), r.FilesListed, r.FilesRead)
            : string.Format(L10n.T("{0} yüksek, {1} orta, {2} düşük önemde bulgu · {3} dosya listelendi, {4} dosya okundu"),
                r.Count(Severity.High), r.Count(Severity.Medium), r.Count(Severity.Low),
                r.FilesListed, r.FilesRead) + (r.WordPressVersion is not null ? " · WordPress " + r.WordPressVersion : "");
        // Report notes, when present, take the place of the default finish message.
        StatusText.Text = r.Notes.Count > 0 ? string.Join("  ", r.Notes) : L10n.T("Tarama bitti. Ayrıntı için bir bulguya tıklayın.");
        SaveBtn.IsEnabled = true;
    }

    void Grid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        if (Grid.SelectedItem is not Row r) { DetailText.Text = ""; return; }
        DetailText.Text = r.F.Detail + "\n" + L10n.T("Ne yapmalı:") + " " + r.F.Advice;
    }

    void Save_Click(object s, RoutedEventArgs e)
    {
        if (_report is null) return;
        var dlg = new SaveFileDialog
        {
            Filter = L10n.T("HTML raporu") + " (*.html)|*.html",
            FileName = $"tarama-{_session.DisplayName}-{DateTime.Now.ToString("yyyyMMdd-HHmm",
                System.Globalization.CultureInfo.InvariantCulture)}.html",
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // UTF8Encoding(false) writes no byte-order mark; the page declares utf-8 in its meta
            // tag.
            File.WriteAllText(dlg.FileName, Html(_report), new UTF8Encoding(false));
            StatusText.Text = L10n.T("Rapor kaydedildi:") + " " + dlg.FileName;
        }
        catch (Exception ex) { StatusText.Text = ObnoTra.Services.Remote.SessionSecretMask.UserMessage(ex); }
    }

    /// <summary>
    /// Every text piece passes through h before it is appended. The summary and remote folder are
    /// read from the window's current controls, so the file shows what is on screen.
    /// </summary>
    string Html(ScanReport r)
    {
        var sb = new StringBuilder();
        sb.Append("<!doctype html><meta charset=\"utf-8\"><title>").Append(h(L10n.T("Site sağlık ve güvenlik taraması"))).Append("</title>")
            .Append("<style>body{font:14px system-ui,sans-serif;margin:2em;max-width:1000px}td,th{padding:6px 8px;border-bottom:1px solid #ddd;text-align:left;vertical-align:top}.High{color:#b00020;font-weight:600}.Medium{color:#b35c00}.Low{color:#666}</style>")
            .Append("<h1>").Append(h(L10n.T("Site sağlık ve güvenlik taraması"))).Append("</h1>")
            .Append("<p>").Append(h(_session.DisplayName)).Append(" · ").Append(h(RemoteBox.Text)).Append(" · ").Append(h(DateFmt.CultureDateTime(DateTime.Now))).Append(" · obnoTra ").Append(h(App.Version)).Append("</p>")
            .Append("<p><b>").Append(h(SummaryText.Text)).Append("</b></p>");
        foreach (var n in r.Notes) sb.Append("<p>").Append(h(n)).Append("</p>");
        // The advice column header reuses the detail-pane label with its trailing colon removed.
        sb.Append("<table><tr><th>").Append(h(L10n.T("Önem"))).Append("</th><th>").Append(h(L10n.T("Bulgu"))).Append("</th><th>").Append(h(L10n.T("Dosya"))).Append("</th><th>").Append(h(L10n.T("Ne yapmalı:").TrimEnd(':'))).Append("</th></tr>");
        foreach (var f in r.Findings)
        {
            // A Row is built only to reuse its localized SeverityLabel.
            var row = new Row { F = f };
            // The severity enum name becomes the CSS class, matching the High, Medium and Low
            // styles; any other value gets no style.
            sb.Append("<tr><td class=\"").Append(f.Severity).Append("\">").Append(h(row.SeverityLabel)).Append("</td>")
              .Append("<td>").Append(h(f.Title)).Append("<br><small>").Append(h(f.Detail)).Append("</small></td>")
              .Append("<td><code>").Append(h(f.Path)).Append("</code></td><td>").Append(h(f.Advice)).Append("</td></tr>");
        }
        return sb.Append("</table><p><small>")
            .Append(h(L10n.T("Tarama sitedeki hiçbir dosyayı değiştirmez ya da silmez; yalnız okur ve rapor verir. Dosyalar bilgisayara kaydedilmez, bellekte incelenir.")))
            .Append("</small></p>").ToString();
    }

    /// <summary>
    /// HTML-encodes text and turns null into an empty string.
    /// </summary>
    static string h(string? s) => System.Net.WebUtility.HtmlEncode(s ?? "");

    void SaveSiteChoices(string remote, string url)
    {
        _session.Site.ScanRemote = remote;
        _session.Site.ScanUrl = url;
        // A failure to persist the sites is ignored, so the scan still runs with the choices held
        // in memory.
        try
        {
            App.Sites.Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Grid item that wraps a Finding; any severity other than High, Medium or Low gets the plain
    /// info label without a bullet.
    /// </summary>
    public sealed class Row
    {
        public required Finding F { get; init; }
        public string SeverityLabel => F.Severity switch
        {
            Severity.High => L10n.T("● Yüksek"),
            Severity.Medium => L10n.T("● Orta"),
            Severity.Low => L10n.T("● Düşük"),
            _ => L10n.T("Bilgi"),
        };
        public string Title => F.Title;
        public string Path => F.Path;
    }
}
