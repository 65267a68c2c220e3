/*
 * Runs a window that previews, applies and reverts a publish of a local folder to a remote folder.
 * The user first builds a plan by comparing the two over a fresh remote connection, then confirms
 * it, and SafePublisher applies it. History loads past manifests for the current remote path, and
 * any of them can be rolled back. Every remote call goes through WithClientAsync, which owns the
 * busy flag, the cancellation source and the enabled state of the controls. Editing any input
 * throws the plan away, so Publish only runs against the plan the user last saw.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using Microsoft.Win32;

namespace ObnoTra.Views;

/// <summary>v2.37</summary>
public partial class PublishWindow : Window
{
    /// <summary>
    /// One row of the plan grid, copied from a plan item. The action and size are turned into
    /// display labels.
    /// </summary>
    public sealed class PlanRow
    {
        public PublishAction Action { get; init; }
        public string Rel { get; init; } = "";
        public long Size { get; init; }
        public string ActionLabel => Action switch
        {
            PublishAction.Add => L10n.T("＋ Yeni"),
            PublishAction.Change => L10n.T("✎ Değişen"),
            _ => L10n.T("− Kaldırılacak"),
        };
        /// <summary>
        /// Deletions show no size, because nothing is uploaded for them.
        /// </summary>
        public string SizeLabel => Action == PublishAction.Delete ? "" : Format.Size(Size);
    }

    /// <summary>
    /// Wraps a publish manifest for the history grid. Every label is computed from it each time it
    /// is read.
    /// </summary>
    public sealed class HistoryRow
    {
        public required PublishManifest M { get; init; }
        public string Id => M.Id;
        public string TimeLabel => DateFmt.CultureDateTime(M.TimeUtc.ToLocalTime());
        /// <summary>
        /// For a manifest with RollbackOf set, a rollback prefix naming the reverted id comes
        /// before the per-action counts.
        /// </summary>
        public string CountsLabel =>
            (M.RollbackOf != null ? string.Format(L10n.T("↩ {0} geri alındı · "), M.RollbackOf) : "") +
            string.Format(L10n.T("{0} yeni, {1} değişen, {2} kaldırılan"),
                M.Items.Count(i => i.Action == PublishAction.Add),
                M.Items.Count(i => i.Action == PublishAction.Change),
                M.Items.Count(i => i.Action == PublishAction.Delete));
        /// <summary>
        /// Shows the first seven characters of the commit, with " *" when the tree was dirty. A
        /// commit that is null or shorter than seven characters gives an empty label.
        /// </summary>
        public string GitLabel => M.GitCommit is { Length: >= 7 } c
            ? c[..7] + (M.GitDirty ? " *" : "")
            : "";
    }

    private readonly Session _session;
    private readonly System.Action<LogLevel, string> _log;
    /// <summary>
    /// This is null whenever the inputs changed since the last successful Plan. Publish refuses to
    /// run without it.
    /// </summary>
    private PublishPlan? _plan;
    /// <summary>
    /// Exists only while WithClientAsync runs, so Closing can cancel the operation in progress.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// True from the start of WithClientAsync until its finally block.
    /// </summary>
    private bool _busy;

    public PublishWindow(Session session, string localPath, string remotePath, System.Action<LogLevel, string> log)
    {
        InitializeComponent();
        L10n.Apply(this);
        _session = session;
        _log = log;

        var site = session.Site;
        // The saved project folder wins only if it still exists on disk. Otherwise the path passed
        // in by the caller is used.
        LocalBox.Text = !string.IsNullOrEmpty(site.PublishLocal) && Directory.Exists(site.PublishLocal)
            ? site.PublishLocal
            : localPath;
        RemoteBox.Text = !string.IsNullOrEmpty(site.PublishRemote) ? site.PublishRemote : remotePath;
        DeleteBox.IsChecked = site.PublishDeleteExtraneous;
        // A saved Keep of 0 shows as 1, and 80 shows as 50.
        KeepBox.Text = Math.Clamp(site.PublishKeep, 1, 50).ToString();

        // Any change to a setting that shapes the plan drops the current plan.
        LocalBox.TextChanged += (_, _) => Invalidate();
        RemoteBox.TextChanged += (_, _) => Invalidate();
        DeleteBox.Click += (_, _) => Invalidate();
        CompareBox.SelectionChanged += (_, _) => Invalidate();

        // While an operation runs, closing is always refused. Answering Yes only requests
        // cancellation, and the user has to close again once the operation ends.
        Closing += (_, e) =>
        {
            if (!_busy) return;
            if (GalnozoMessage.Show(this, L10n.T("Yayın sürüyor. İptal edilsin mi? (Hazırlık aşamasındaysa canlı site değişmez; yer değiştirme başladıysa geri alınır.)"),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                _cts?.Cancel();
            e.Cancel = true;
        };
    }

    /// <summary>
    /// Clears the plan and its grid and disables Publish. It does nothing while busy, so the UI
    /// changes WithClientAsync makes during an operation cannot discard a plan.
    /// </summary>
    private void Invalidate()
    {
        if (_busy)
            return;
        _plan = null;
        PublishBtn.IsEnabled = false;
        PlanGrid.ItemsSource = null;
    }

    /// <summary>
    /// Reads the current controls into options for planning and publishing.
    /// </summary>
    private PublishOptions Options() => new()
    {
        Compare = CompareBox.SelectedIndex switch { 0 => CompareMode.Size, 2 => CompareMode.Hash, _ => CompareMode.SizeAndTime },
        DeleteExtraneous = DeleteBox.IsChecked == true,
        Keep = int.TryParse(KeepBox.Text, out var keep) ? Math.Clamp(keep, 1, 50) : 5,
        // Geri dönüşüm kutusu asla yayın hedefi değildir (kendimizi silmeyelim).
        ExcludedRemotePaths = [RecycleBin.TrashRootFor(_session.Site)],
    };

    private void PickLocal_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = L10n.T("Yayınlanacak proje klasörü") };
        if (Directory.Exists(LocalBox.Text))
            dialog.InitialDirectory = LocalBox.Text;
        if (dialog.ShowDialog(this) == true)
            LocalBox.Text = dialog.FolderName;
    }

    // ------------------------------------------------------------- planla

    private async Task<T> WithClientAsync<T>(Func<IRemoteClient, CancellationToken, Task<T>> work)
    {
        // Every call builds, connects and disposes its own client, so no connection outlives one
        // operation. The finally block restores the UI even when connecting or the work throws.
        _busy = true;
        _cts = new CancellationTokenSource();
        SetEnabled(false);
        Progress.Visibility = Visibility.Visible;
        try
        {
            await using var client = RemoteClientFactory.Create(_session.Site, _session.Password);
            // Only warnings and errors from the client reach the window's log.
            client.Log += (l, m) => { if (l is LogLevel.Error or LogLevel.Warn) _log(l, m); };
            await client.ConnectAsync(_cts.Token);
            return await work(client, _cts.Token);
        }
        finally
        {
            _busy = false;
            // The source is nulled after disposal, so the Closing handler's _cts?.Cancel cannot
            // reach a disposed source.
            _cts.Dispose();
            _cts = null;
            SetEnabled(true);
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    private void SetEnabled(bool on)
    {
        PlanBtn.IsEnabled = on;
        HistoryBtn.IsEnabled = on;
        LocalBox.IsEnabled = on;
        RemoteBox.IsEnabled = on;
        DeleteBox.IsEnabled = on;
        CompareBox.IsEnabled = on;
        KeepBox.IsEnabled = on;
        // Publish is re-enabled only for an existing, non-empty plan. Rollback is re-enabled only
        // when a history row is selected.
        PublishBtn.IsEnabled = on && _plan is { IsEmpty: false };
        RollbackBtn.IsEnabled = on && HistoryGrid.SelectedItem != null;
    }

    private async void Plan_Click(object sender, RoutedEventArgs e)
    {
        // The local folder is checked before any connection is opened.
        var local = LocalBox.Text.Trim();
        if (!Directory.Exists(local))
        {
            StatusText.Text = L10n.T("Proje klasörü bulunamadı.");
            return;
        }
        var remote = PublishPaths.Norm(RemoteBox.Text.Trim());
        StatusText.Text = L10n.T("Karşılaştırılıyor…");
        Progress.IsIndeterminate = true;
        try
        {
            var opt = Options();
            // The assignment happens only after WithClientAsync's finally block, which ran
            // SetEnabled with the previous plan. The button is therefore set again further down.
            _plan = await WithClientAsync((c, ct) =>
                PublishPlanner.BuildAsync(c, local, remote, GalnozoIgnore.Load(local), opt, ct, _log));

            PlanGrid.ItemsSource = _plan.Items.Select(i => new PlanRow
            {
                Action = i.Action, Rel = i.Rel, Size = i.Size,
            }).ToList();

            var git = GitInfo.Read(local);
            // Because + binds tighter than ?:, the git, empty-source, missing-target and binary
            // notes are appended only in the non-empty branch. An empty plan gets just one of the
            // two "no changes" lines, chosen by whether anything was blocked.
            SummaryText.Text = _plan.IsEmpty
                ? _plan.Blocked > 0
                    ? string.Format(L10n.T("Yayınlanacak değişiklik yok ({0} dosya aynı), ancak bazı öğeler engellendi:"), _plan.Unchanged)
                    : string.Format(L10n.T("Site güncel: yayınlanacak değişiklik yok ({0} dosya aynı)."), _plan.Unchanged)
                : string.Format(L10n.T("{0} yeni, {1} değişen, {2} kaldırılacak · {3} aynı · {4} yok sayıldı · yüklenecek: {5}"),
                    _plan.Adds, _plan.Changes, _plan.Deletes, _plan.Unchanged, _plan.Ignored,
                    Format.Size(_plan.UploadBytes))
                  + (git is { } g ? " · git " + g.Commit[..7] + (g.Dirty ? L10n.T(" (kaydedilmemiş değişiklik var)") : "") : "")
                  + (_plan.SourceEmpty ? "\n" + L10n.T("Proje klasörü boş: güvenlik için hiçbir dosya kaldırılmayacak.") : "")
                  + (_plan.RemoteMissing ? "\n" + L10n.T("Hedef klasör yok; ilk yayında oluşturulacak.") : "")
                  + PlanNote(_plan);
            // Block notes are appended for empty and non-empty plans alike.
            foreach (var note in _plan.BlockNotes())
                SummaryText.Text += "\n" + note;
            StatusText.Text = L10n.T("Plan hazır. Sitede henüz hiçbir şey değişmedi.");
            PublishBtn.IsEnabled = !_plan.IsEmpty;
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = L10n.T("İptal edildi.");
        }
        catch (Exception ex)
        {
            // The message is passed through SessionSecretMask before it is shown and logged.
            StatusText.Text = L10n.T("Plan çıkarılamadı:") + " " + SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Error, StatusText.Text);
        }
        finally
        {
            Progress.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// A non-empty plan gets the binary note on its own line. An empty plan gets nothing.
    /// </summary>
    internal static string PlanNote(PublishPlan plan) =>
        plan.IsEmpty ? "" : "\n" + SafePublisher.BinaryNote;

    internal static string ConfirmMessage(PublishPlan plan) =>
        string.Format(L10n.T("{0} yeni, {1} değişen, {2} kaldırılacak dosya yayınlansın mı?\n\nÖnce her şey yüklenir, sonra tek hamlede yer değiştirilir. Eski sürümler yedeklenir; 'Geçmiş ve geri al'dan geri dönebilirsiniz."),
            plan.Adds, plan.Changes, plan.Deletes)
        + "\n\n" + SafePublisher.BinaryNote;

    private async void Publish_Click(object sender, RoutedEventArgs e)
    {
        // Copies the plan into a local, so the later Invalidate cannot pull it out from under the
        // running publish.
        if (_plan is not { IsEmpty: false } plan)
            return;
        if (GalnozoMessage.Show(this, ConfirmMessage(plan),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Choices are saved once the user confirms, whether or not the publish then succeeds.
        SaveSiteChoices();
        Progress.IsIndeterminate = false;
        Progress.Minimum = 0;
        // Progress is counted in plan items. Math.Max keeps the range above zero.
        Progress.Maximum = Math.Max(1, plan.Items.Count);
        Progress.Value = 0;
        // Progress is built on the UI thread, so reports from the publisher update the controls on
        // that thread. Each report is the number done, the total and the current name.
        var progress = new Progress<(int, int, string)>(p =>
        {
            Progress.Value = p.Item1;
            StatusText.Text = string.Format(L10n.T("Hazırlanıyor {0}/{1}: {2}"), p.Item1, p.Item2, p.Item3);
        });

        try
        {
            var opt = Options();
            var manifest = await WithClientAsync((c, ct) =>
                new SafePublisher(c, _log).PublishAsync(plan, opt, ct, progress));
            StatusText.Text = string.Format(L10n.T("Yayın {0} tamam: {1} yeni, {2} değişen, {3} kaldırılan."),
                manifest.Id, plan.Adds, plan.Changes, plan.Deletes);
            _log(LogLevel.Info, StatusText.Text);
            // The site now differs from what was compared, so the old plan is dropped and Plan has
            // to be run again.
            Invalidate();
            SummaryText.Text = L10n.T("Yayınlandı. Yeniden karşılaştırmak için 'Planla'ya basın.");
        }
        catch (PublishException ex)
        {
            StatusText.Text = SessionSecretMask.UserMessage(ex);
            // A failure with the site unchanged is logged and shown as a warning. Anything else is
            // logged and shown as an error.
            _log(ex.SiteUnchanged ? LogLevel.Warn : LogLevel.Error, SessionSecretMask.UserMessage(ex));
            GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), Title, MessageBoxButton.OK,
                ex.SiteUnchanged ? MessageBoxImage.Warning : MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            // Other failures, including cancellation, only set the status and the log, with no
            // dialog.
            StatusText.Text = SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Error, SessionSecretMask.UserMessage(ex));
        }
    }

    // ------------------------------------------------------------ geçmiş

    private async void History_Click(object sender, RoutedEventArgs e)
    {
        // The history is read for whatever remote path is currently in the box. Errors only reach
        // the status line.
        var remote = PublishPaths.Norm(RemoteBox.Text.Trim());
        StatusText.Text = L10n.T("Yayın geçmişi okunuyor…");
        Progress.IsIndeterminate = true;
        try
        {
            var list = await WithClientAsync((c, ct) => new SafePublisher(c, _log).HistoryAsync(remote, ct));
            HistoryGrid.ItemsSource = list.Select(m => new HistoryRow { M = m }).ToList();
            StatusText.Text = list.Count == 0
                ? L10n.T("Bu hedef için yayın geçmişi yok.")
                : string.Format(L10n.T("{0} yayın bulundu (en yeni üstte)."), list.Count);
        }
        catch (Exception ex)
        {
            StatusText.Text = SessionSecretMask.UserMessage(ex);
        }
        finally
        {
            Progress.IsIndeterminate = false;
        }
    }

    private void HistoryGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The busy check stops a selection made during an operation from enabling Rollback.
        RollbackBtn.IsEnabled = !_busy && HistoryGrid.SelectedItem != null;
    }

    private async void Rollback_Click(object sender, RoutedEventArgs e)
    {
        // The row is captured before the confirmation dialog, so changing the selection afterwards
        // does not change which publish is reverted.
        if (HistoryGrid.SelectedItem is not HistoryRow row)
            return;
        var remote = PublishPaths.Norm(RemoteBox.Text.Trim());
        if (GalnozoMessage.Show(this, string.Format(
                L10n.T("{0} yayını geri alınsın mı? Bu yayının değiştirdiği dosyalar önceki hallerine döner. Geri alma da kaydedilir; gerekirse o da geri alınabilir."), row.Id),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        Progress.IsIndeterminate = true;
        try
        {
            var manifest = await WithClientAsync((c, ct) =>
                new SafePublisher(c, _log).RollbackAsync(remote, row.Id, ct));
            StatusText.Text = string.Format(L10n.T("Yayın {0} geri alındı ({1} dosya)."), row.Id, manifest.Items.Count);
            _log(LogLevel.Info, StatusText.Text);
            // The plan is dropped before the history reload marks the window busy, which would
            // make Invalidate a no-op. The reload runs after WithClientAsync has finished, so it
            // opens its own connection.
            Invalidate();
            // History_Click is async void and catches its own exceptions, so it is not awaited
            // here.
            History_Click(sender, e);
        }
        catch (PublishException ex)
        {
            StatusText.Text = SessionSecretMask.UserMessage(ex);
            GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), Title, MessageBoxButton.OK,
                ex.SiteUnchanged ? MessageBoxImage.Warning : MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            StatusText.Text = SessionSecretMask.UserMessage(ex);
        }
        finally
        {
            Progress.IsIndeterminate = false;
        }
    }

    /// <summary>
    /// Writes the current inputs into the site model and persists it. Keep goes through Options so
    /// it gets the same 1 to 50 clamp and default of 5.
    /// </summary>
    private void SaveSiteChoices()
    {
        var site = _session.Site;
        site.PublishLocal = LocalBox.Text.Trim();
        site.PublishRemote = PublishPaths.Norm(RemoteBox.Text.Trim());
        site.PublishDeleteExtraneous = DeleteBox.IsChecked == true;
        site.PublishKeep = Options().Keep;
        try
        {
            // A failed save is swallowed so that publishing still goes ahead.
            App.Sites.Save();
        }
        catch
        {
            // kalıcılık sorunu bırakmayı engellemesin
        }
    }
}
