/*
 * Shows a compressed-upload plan before it runs: the headline, the target, a capped preview of the
 * files, the files that fall back to the normal queue, the plan notes and the remote commands,
 * with session secrets masked in every text. Start runs CompressedUpload.RunAsync with the
 * window's password and a linked cancellation token. Progress updates are throttled and queued on
 * the window's dispatcher. While a run is active, the Cancel button, Esc and closing the window
 * all become a cancel request instead of closing. Callers read Outcome to tell Normal from Cancel,
 * because both end with DialogResult false.
 */
using System.ComponentModel;
using System.Windows;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using static ObnoTra.Services.CompressedUpload;

namespace ObnoTra.Views;

/// <summary>Sıkıştırıp yükleme planını gösterir; onaylanırsa planı çalıştırır. Kullanıcı bunun yerine normal yüklemeyi
/// seçebilir ya da iptal edebilir.</summary>
public partial class CompressUploadWindow : Window
{
    public enum Choice { Cancel, Normal, Compressed }
    /// <summary>
    /// Defaults to Cancel, so a dialog closed without pressing any button reports Cancel.
    /// </summary>
    public Choice Outcome { get; private set; } = Choice.Cancel;

    /// <summary>Önizleme bu kadardan sonra kısaltılır (binlerce dosyada arayüzü süründürmesin).</summary>
    public const int PreviewLines = 2000;

    private readonly Plan _plan;
    private readonly string _password;
    private readonly Action<LogLevel, string>? _log;
    /// <summary>
    /// Holds a value only during a run, which lets RequestCancel reach the running upload.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Blocks a second Start and turns Cancel clicks and window closing into cancel requests.
    /// </summary>
    private bool _running;

    /// <summary>
    /// Stays null unless RunAsync returned a result.
    /// </summary>
    public RunResult? Result { get; private set; }

    public CompressUploadWindow(Window? owner, Plan plan, string password, Action<LogLevel, string>? log = null)
    {
        InitializeComponent();
        L10n.Apply(this);
        Owner = owner;
        _plan = plan;
        _password = password;
        _log = log;
        Fill();
    }

    private void Fill()
    {
        var p = _plan;

        Headline.Text = p.CanRun
            ? string.Format(L10n.T("{0} dosya ({1}) tek arşivde yüklenecek"), p.FileCount, Format.Size(p.TotalBytes))
            : L10n.T("Sıkıştırıp yükleme yapılamıyor");
        TargetText.Text = string.Format(L10n.T("Site: {0} · Hedef: {1}"), Shown(p.Site.Name ?? ""), Shown(p.RemoteDir));

        // A refused plan keeps Start disabled, so Normal becomes the default button.
        if (p.Refusal is not null)
        {
            RefusalText.Text = L10n.T("Neden: ") + p.Refusal;
            RefusalText.Visibility = Visibility.Visible;
            StartBtn.IsEnabled = false;
            // Enter artık "Normal Yükle"yi tetiklesin.
            StartBtn.IsDefault = false;
            NormalBtn.IsDefault = true;
        }

        // Dosya listesi (uzak tam yol → uzak klasöre görece gösterilir)
        var sb = new System.Text.StringBuilder();
        int shown = 0;
        // For RemoteDir "/site" the prefix is "/site/", so "/site/a/b.txt" shows as "a/b.txt"; the
        // root uses "/" alone to avoid "//".
        string trimPrefix = p.RemoteDir == "/" ? "/" : p.RemoteDir + "/";
        foreach (var g in p.Groups)
            foreach (var f in g.Files)
            {
                // The break leaves only the inner loop; each later group bumps the counter once
                // and stops at its first file, so at most PreviewLines rows are added.
                if (++shown > PreviewLines) break;
                string rel = RemotePath.Normalize(f.RemotePath);
                if (rel.StartsWith(trimPrefix, StringComparison.Ordinal)) rel = rel[trimPrefix.Length..];
                sb.Append(rel).Append("    ").AppendLine(Format.Size(f.Size));
            }
        // With 2500 files and a limit of 2000, this adds "… and 500 more".
        if (p.FileCount > PreviewLines)
            sb.AppendLine(string.Format(L10n.T("… ve {0} dosya daha"), p.FileCount - PreviewLines));
        FilesBox.Text = p.FileCount == 0 ? L10n.T("(yok)") : SessionSecretMask.MaskAll(sb.ToString());

        // Normal kuyruğa düşecek dosyalar ve plan notları.
        var fb = new System.Text.StringBuilder();
        if (p.Fallback.Count > 0)
            fb.AppendLine(string.Format(L10n.T("{0} dosya normal kuyruğa eklenecek."), p.Fallback.Count));
        // Notes use their own cap of 200, counted apart from the file preview.
        foreach (var n in p.Notes.Take(200))   // not sayısı da çok dosyada şişebilir; yine sınırla
            fb.AppendLine("• " + n);
        if (p.Notes.Count > 200) fb.AppendLine(string.Format(L10n.T("… ve {0} öğe daha"), p.Notes.Count - 200));
        FallbackBox.Text = fb.Length == 0 ? L10n.T("(yok)") : SessionSecretMask.MaskAll(fb.ToString());

        // Çalıştırılacak komut — oturum sırları maskelenerek gösterilir.
        string cmd;
        try
        {
            // Reading ExtractCommand can throw ArgumentException, so the command is built inside
            // the try.
            cmd = p.CanRun ? p.ExtractCommand : L10n.T("(çalıştırılmayacak)");
        }
        catch (ArgumentException)
        {   // komut hazırlanamadı → çalıştırma da kapatılır.
            cmd = L10n.T("(çalıştırılmayacak)"); StartBtn.IsEnabled = false;
        }
        CommandBox.Text = SessionSecretMask.MaskAll(
            "1) command -v tar >/dev/null 2>&1 && command -v gzip >/dev/null 2>&1 && id -u\n" +
            "2) " + cmd + "\n\n" +
            string.Format(L10n.T("Hazırlık klasörü (0700, işlem sonunda boşsa kaldırılır): {0}"), p.StageDir));
    }

    private static string Shown(string s) => SessionSecretMask.MaskAll(CompressedUpload.Visible(s));

    private void Normal_Click(object s, RoutedEventArgs e)
    {
        Outcome = Choice.Normal;
        // Normal and Cancel both set DialogResult false; only Outcome separates them.
        DialogResult = false;
    }

    private void Cancel_Click(object s, RoutedEventArgs e)
    {
        // During a run the window stays open until RunAsync ends; the click only requests
        // cancellation.
        if (_running) { RequestCancel(); return; }
        CancelRequested = true;
        Outcome = Choice.Cancel;
        DialogResult = false;
    }

    /// <summary>Kullanıcı iptal istediyse true.</summary>
    public bool CancelRequested { get; private set; }

    private void RequestCancel()
    {
        CancelRequested = true;
        _cts?.Cancel();
        // Disabling the button prevents repeated requests while cleanup is in progress.
        CancelBtn.IsEnabled = false;
        PhaseText.Text = L10n.T("İptal ediliyor, sunucu temizleniyor…");
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (_running)
        {
            // Vetoes the close during a run and asks for cancellation instead.
            e.Cancel = true;
            RequestCancel();
        }
        base.OnClosing(e);
    }

    private async void Start_Click(object s, RoutedEventArgs e)
    {
        // Also guards against a plan that cannot run, even if the button was left enabled.
        if (_running || !_plan.CanRun) return;
        _running = true;
        StartBtn.IsEnabled = false;
        NormalBtn.IsEnabled = false;
        // Çalışırken Esc pencereyi kapatmasın; iptal düğmesi iptal ister.
        CancelBtn.IsCancel = false;
        ProgressPanel.Visibility = Visibility.Visible;

        // Arka plan işi olarak kaydedilir; o iptal edilirse bu iş de iptal olur.
        using var bgReg = BackgroundWork.Register(L10n.T("Sıkıştırıp yükle"));
        // The token fires if either the registered background job or RequestCancel cancels.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(bgReg.Token);
        _cts = cts;

        // Shared by every progress callback of this run to throttle updates.
        DateTime last = DateTime.MinValue;
        try
        {
            Result = await CompressedUpload.RunAsync(_plan, _password,
                (ph, pct) =>
                {
                    // Saniyede 6'dan fazla güncelleme yok (arşivleme şaşırtıcı hızlı hesaplıyor olabilir)
                    var now = DateTime.UtcNow;
                    // Values of 0 and 100 always pass. For 40, 50 and 60 at 0, 100 and 200 ms, the
                    // 50 is dropped because it comes within 150 ms.
                    if (pct is > 0 and < 100 && (now - last).TotalMilliseconds < 150) return;
                    last = now;
                    Dispatcher.BeginInvoke(() =>
                    {
                        // When pct is 0, only the phase label is shown.
                        PhaseText.Text = PhaseLabel(ph) + (pct > 0 ? $" — %{pct:0}" : "");
                        Bar.Value = Math.Clamp(pct, 0, 100);
                    });
                },
                (l, m) => { if (_log != null) Dispatcher.BeginInvoke(() => _log(l, m)); },
                cts.Token);
        }
        finally
        {
            // Runs even if RunAsync throws; the exception then skips the Outcome and DialogResult
            // lines below.
            _running = false;
            cts.Dispose();
            _cts = null;
        }

        // Reached only after RunAsync has returned.
        Outcome = Choice.Compressed;
        DialogResult = true;
    }

    /// <summary>
    /// Any phase not listed gets the cleanup label.
    /// </summary>
    public static string PhaseLabel(Phase ph) => ph switch
    {
        Phase.Probe => L10n.T("Sunucu yoklanıyor (tar/gzip)…"),
        Phase.Check => L10n.T("Hedef denetleniyor…"),
        Phase.Archive => L10n.T("Yerelde arşivleniyor…"),
        Phase.Upload => L10n.T("Arşiv yükleniyor…"),
        Phase.Extract => L10n.T("Sunucuda açılıyor…"),
        Phase.Move => L10n.T("Yerine konuyor…"),
        _ => L10n.T("Temizleniyor…"),
    };
}
