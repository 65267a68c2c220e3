/*
 * Lets the user copy a directory tree from a source site and path to a destination site and path,
 * with exclusions and copy options. Plan_Click and Run_Click both go through WithClientsAsync,
 * which asks for passwords, connects both clients and hands them to a CloudMigrator call.
 * Plan_Click stores the plan together with the inputs it was made for in _planKey. Run_Click
 * refuses to run unless those inputs are unchanged, and afterwards drops the plan so that another
 * run needs a fresh plan. _cts is non-null only while a job runs, and Stop_Click, closing the
 * window and SetBusy all depend on that.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Migrate;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Copies a directory tree from one site into another: a plan is made
/// first, then the copy runs from that plan.
/// </summary>
public partial class MigrateWindow : Window
{
    private readonly Action<LogLevel, string> _log;
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Set only by a successful plan. Cleared when a new plan starts, when the inputs no longer
    /// match, and after a run.
    /// </summary>
    private MigratePlan? _plan;

    // The sites, paths and exclusions the plan was made for: a change of any
    // of them invalidates it.
    private (Site Src, string SrcPath, Site Dst, string DstPath, string Exclude)? _planKey;

    public MigrateWindow(Site? current, string currentPath, Action<LogLevel, string> log)
    {
        InitializeComponent();
        L10n.Apply(this);
        _log = log;
        // Both boxes share one list, so picking the same site in each gives the same object, which
        // the ReferenceEquals check in Validate relies on.
        var sites = App.Sites.Root.AllSites().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
        SrcSiteBox.ItemsSource = sites;
        DstSiteBox.ItemsSource = sites;
        if (current is not null)
        {
            // Matched by Id because current may be a different instance. With no match, nothing is
            // selected.
            SrcSiteBox.SelectedItem = sites.FirstOrDefault(x => x.Id == current.Id);
            SrcPathBox.Text = string.IsNullOrEmpty(currentPath) ? "/" : currentPath;
        }

        // While a job runs, closing only cancels it and the window stays open. A later close
        // succeeds once the finally block has cleared _cts.
        Closing += (_, e) => { if (_cts is not null) { _cts.Cancel(); e.Cancel = true; } };
    }

    private static string Norm(string p) => PublishPaths.Norm(p.Trim());

    /// <summary>
    /// Canonical exclusion text, which _planKey also stores. For example, "bin, obj;;\n tmp"
    /// becomes "bin\nobj\ntmp", so "bin,obj" and "bin;obj" count as the same set.
    /// </summary>
    private string ExclText => string.Join("\n", ExcludeBox.Text.Split(
        new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    private MigrateOptions Options()
    {
        var o = new MigrateOptions
        {
            SkipSameSize = SkipBox.IsChecked == true,
            FullVerify = VerifyBox.IsChecked == true,
            PreserveTimes = TimesBox.IsChecked == true,
        };
        // An empty exclusion box means no exclusion rules at all.
        o.Exclude = ExclText.Length == 0 ? null : GalnozoIgnore.Parse(ExclText);
        // whether the destination treats names as case-insensitive follows
        // its protocol (see MigrateOptions.IsCaseInsensitive)
        var dst = DstSiteBox.SelectedItem as Site;
        // With no destination selected, names are treated as case-sensitive.
        o.DestCaseInsensitive = dst is not null && MigrateOptions.IsCaseInsensitive(dst.Protocol);
        return o;
    }

    private void Stop_Click(object s, RoutedEventArgs e) => _cts?.Cancel();

    private void SetBusy(bool b)
    {
        Progress.Visibility = StopBtn.Visibility = b ? Visibility.Visible : Visibility.Collapsed;
        PlanBtn.IsEnabled = !b;
        // Run stays disabled while busy and whenever no plan exists.
        RunBtn.IsEnabled = !b && _plan is not null;
        SrcSiteBox.IsEnabled = DstSiteBox.IsEnabled = SrcPathBox.IsEnabled = DstPathBox.IsEnabled = !b;
    }

    /// <summary>
    /// The site's known password, or one asked from the user; null when the
    /// user cancels.
    /// </summary>
    private string? PasswordFor(Site s) => FleetSelect.ResolvePassword(s)
        ?? InputDialog.AskPassword(this, L10n.T("Parola"), string.Format(L10n.T("{0} için parola:"), s.Name));

    /// <summary>Both clients, connected, disposed on every path.</summary>
    private async System.Threading.Tasks.Task WithClientsAsync(Site src, Site dst, Func<IRemoteClient, IRemoteClient, System.Threading.CancellationToken, IProgress<string>, System.Threading.Tasks.Task> work)
    {
        // Both passwords are asked before any busy state or token exists, so cancelling a prompt
        // returns without touching the window or running the work.
        var srcPassword = PasswordFor(src);
        if (srcPassword is null) { return; }
        var dstPassword = PasswordFor(dst);
        if (dstPassword is null) { return; }
        _cts = new System.Threading.CancellationTokenSource();
        SetBusy(true);
        // Created on the UI thread, so progress messages update StatusText there.
        var progress = new Progress<string>(m => StatusText.Text = m);
        try
        {
            StatusText.Text = L10n.T("Bağlanılıyor…");
            // The await using declarations dispose both clients on every path out of the try,
            // including failed connects, with b disposed before a.
            await using var a = RemoteClientFactory.Create(src, srcPassword);
            await using var b = RemoteClientFactory.Create(dst, dstPassword);
            await a.ConnectAsync(_cts.Token);
            await b.ConnectAsync(_cts.Token);
            await work(a, b, _cts.Token, progress);
        }
        catch (OperationCanceledException) { StatusText.Text = L10n.T("Durduruldu. Yeniden başlatınca kalan dosyalardan sürer."); }
        catch (Exception ex)
        {
            // The same masked message is shown to the user and written to the log.
            StatusText.Text = SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Error, L10n.T("Taşıma:") + " " + SessionSecretMask.UserMessage(ex));
        }
        finally { _cts.Dispose(); _cts = null; SetBusy(false); }
    }

    private bool Validate(out Site src, out Site dst)
    {
        src = SrcSiteBox.SelectedItem as Site;
        dst = DstSiteBox.SelectedItem as Site;
        if (src is null || dst is null)
        {
            StatusText.Text = L10n.T("Kaynak ve hedef siteyi seçin.");
            return false;
        }
        // the destination must not be the source tree itself: copying a
        // folder into one of its own subfolders would feed on itself
        if (ReferenceEquals(src, dst))
        {
            var sp = Norm(SrcPathBox.Text);
            var dp = Norm(DstPathBox.Text);
            // For example, "/site" to "/site/old" is rejected, but "/site" to "/site2" passes
            // because "/" is appended before the prefix test. A source of "/" rejects every
            // destination on the same site.
            if (sp == dp || dp.StartsWith(sp.TrimEnd('/') + "/", StringComparison.Ordinal) || sp == "/")
            {
                StatusText.Text = L10n.T("Hedef klasör kaynak klasörün içinde olamaz.");
                return false;
            }
        }
        return true;
    }

    private async void Plan_Click(object s, RoutedEventArgs e)
    {
        if (!Validate(out var src, out var dst)) { return; }
        // Clearing before the work starts means a failed or cancelled plan leaves no stale plan
        // that could still be run.
        _plan = null;
        RunBtn.IsEnabled = false;
        ListBoxItems.ItemsSource = null;
        SummaryText.Text = "";
        var sp = Norm(SrcPathBox.Text);
        var dp = Norm(DstPathBox.Text);
        // Captured before the awaits, so the key records the exclusions the plan was started with.
        var ex = ExclText;
        await WithClientsAsync(src, dst, async (a, b, ct, p) =>
        {
            // Options() is read after both clients connect, so it takes the checkbox states of
            // that moment.
            var plan = await new CloudMigrator(a, b, _log).PlanAsync(sp, dp, Options(), ct, p);
            _plan = plan; _planKey = (src, sp, dst, dp, ex);
            SummaryText.Text = string.Format(L10n.T("{0} dosya taşınacak ({1}), {2} dosya hedefte zaten var, {3} klasör."),
                plan.Copy.Count, Format.Size(plan.CopyBytes), plan.Skip.Count, plan.Dirs.Count);
            // the list shows at most 2,000 files; the count above covers all of them
            ListBoxItems.ItemsSource = plan.Warnings.Select(w => "! " + w)
                .Concat(plan.Copy.Take(2_000).Select(i => $"→ {i.Rel}  ({Format.Size(i.Size)})")).ToList();
            // An empty copy list means the destination is already up to date.
            StatusText.Text = plan.Copy.Count == 0
                ? L10n.T("Taşınacak dosya yok: hedef güncel.")
                : L10n.T("Plan hazır. Taşı'ya basınca başlar.");
        });
    }

    private async void Run_Click(object s, RoutedEventArgs e)
    {
        // the plan only describes these roots and this exclude set; if any
        // of them has changed since, running it would be a different job
        // than the one listed, so it has to be planned again
        if (_plan is null || !Validate(out var src, out var dst)) { return; }
        var sp = Norm(SrcPathBox.Text);
        var dp = Norm(DstPathBox.Text);
        // Tuple equality compares each element in turn, so a change to either site, either path or
        // the exclusion text fails the check.
        if (_planKey != (src, sp, dst, dp, ExclText))
        {
            StatusText.Text = L10n.T("Seçimler plandan sonra değişti; önce yeniden planlayın.");
            _plan = null;
            RunBtn.IsEnabled = false;
            return;
        }
        var plan = _plan;
        MigrateResult? res = null;
        await WithClientsAsync(src, dst, async (a, b, ct, p) =>
            res = await new CloudMigrator(a, b, _log).RunAsync(plan, sp, dp, Options(), ct, p));
        // res stays null when a password prompt is cancelled, the job is stopped or an error
        // occurs, and then the summary and plan are left as they were.
        if (res is null) { return; }
        // The plan is consumed once it runs, even if some files fail. Copying the rest takes a new
        // plan.
        _plan = null;
        RunBtn.IsEnabled = false;
        SummaryText.Text = string.Format(L10n.T("Taşıma bitti: {0} dosya ({1}) taşındı, {2} zaten vardı, {3} hata, {4} doğrulanamadı."),
                res.Copied, Format.Size(res.Bytes), res.Skipped, res.Failed, res.Mismatches.Count)
            + (res.Verified > 0 ? " " + string.Format(L10n.T("{0} dosyanın içeriği SHA-256 ile doğrulandı."), res.Verified) : "");
        ListBoxItems.ItemsSource = res.Errors.Select(x => "✖ " + x).Concat(res.Mismatches.Select(x => "≠ " + x)).ToList();
        StatusText.Text = res.Ok
            ? L10n.T("Hedefteki her dosya denetlendi: eksik ya da farklı dosya yok.")
            : L10n.T("Bazı dosyalar taşınamadı ya da doğrulanamadı; yeniden planlayıp taşırsanız yalnız onlar gider.");
    }
}
