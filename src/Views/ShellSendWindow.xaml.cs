/*
 * A confirmation dialog for sending a set of local paths to a site. It shows the site details,
 * lists up to 200 paths and counts their size in the background, and that count is cancelled when
 * the window closes. The target folder is checked on every edit, and Target is set only when Send
 * validates it and closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;

namespace ObnoTra.Views;

/// <summary>Seçili öğeleri bir sitedeki hedef klasöre gönderme diyaloğu.</summary>
public partial class ShellSendWindow : Window
{
    public string Target { get; private set; }
    /// <summary>
    /// The plain-FTP warning or null, restored whenever the target becomes valid again.
    /// </summary>
    private readonly string? _baseWarn;
    private readonly CancellationTokenSource _measureCts = new();

    public ShellSendWindow(Models.Site site, IReadOnlyList<string> paths)
    {
        InitializeComponent();
        L10n.Apply(this);
        Headline.Text = string.Format(L10n.T("{0} öğe → {1}"), paths.Count, site.Name);
        SiteLine.Text = string.Format(L10n.T("Site: {0}  ·  {1}  ·  {2}:{3}  ·  kullanıcı: {4}"),
            site.Name, site.Protocol, site.Host, site.Port, site.Username);
        SizeLine.Text = L10n.T("Sayılıyor…");
        Closed += (_, _) => _measureCts.Cancel();

        // The Progress is created on the UI thread, so partial summaries are posted back to it.
        var progress = new Progress<ShellSend.Summary>(ShowSummary);
        // The continuation runs on the thread pool and shows only a successful final result; if
        // the count is cancelled or fails, the last partial text stays.
        _ = ShellSend.MeasureAsync(paths, progress, _measureCts.Token).ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully) Dispatcher.BeginInvoke(() => ShowSummary(t.Result));
        }, TaskScheduler.Default);

        // With 250 paths, 200 rows are listed, followed by a disabled row for the remaining 50.
        foreach (var p in paths.Take(200))
            Files.Items.Add(new ListBoxItem { Content = p, ToolTip = p });
        if (paths.Count > 200)
            Files.Items.Add(new ListBoxItem { Content = string.Format(L10n.T("… ve {0} öğe daha"), paths.Count - 200), IsEnabled = false });

        TargetBox.Text = "";
        // The box starts empty and shows the site's RemotePath only as a tooltip hint.
        TargetBox.ToolTip = string.IsNullOrWhiteSpace(site.RemotePath) ? null : site.RemotePath;
        _baseWarn = site.Protocol == Protocol.Ftp
            ? L10n.T("Bu site düz FTP kullanıyor: dosyalar ve parola ağda şifresiz gider.") : null;
        ShowWarn(_baseWarn);
    }

    private void ShowSummary(ShellSend.Summary m)
    {
        SizeLine.Text = string.Format(L10n.T("{0} dosya, {1} klasör, toplam {2}"), m.Files, m.Folders, Format.Size(m.Bytes))
                        + (m.Partial ? " " + L10n.T("(en az — sayım sürüyor ya da yarıda kesildi)") : "");
    }

    private void ShowWarn(string? w) { Warn.Text = w ?? ""; Warn.Visibility = string.IsNullOrEmpty(w) ? Visibility.Collapsed : Visibility.Visible; }

    private void Target_Changed(object sender, TextChangedEventArgs e)
    {
        // An invalid target disables Send and replaces the FTP warning until it is valid again.
        var ok = ShellSend.TryTarget(TargetBox.Text, out _);
        SendBtn.IsEnabled = ok;
        if (!ok) ShowWarn(L10n.T("Hedef klasör '/' ile başlamalı; '..', '.' ve ters bölü kullanılamaz."));
        else ShowWarn(_baseWarn);
    }

    private void Send_Click(object sender, RoutedEventArgs e)
    {
        // Checked again on click, and t is the value that TryTarget returns, which is what callers
        // read from Target.
        if (!ShellSend.TryTarget(TargetBox.Text, out var t)) return;
        Target = t;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
