/*
 * Drives an encrypted backup vault stored on a remote site: the user connects to a site, opens,
 * creates or recovers a vault at a folder path there, and then backs up a local folder or a site
 * folder into it, restores a snapshot to a local folder, checks it, deletes old snapshots by a
 * retention rule, or changes the password, recovery key or lock. Every long operation goes through
 * RunAsync, which lets only one run at a time through the shared _cts and disables the controls
 * while it runs. The connected client, the open vault, the verified password and the opened (site,
 * path) pair are shared state; ConnectAsync and CloseVault keep them consistent, dropping the
 * vault whenever the connection changes.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Vault;

namespace ObnoTra.Views;

public partial class VaultWindow : Window
{
    /// <summary>
    /// Every site from the app's site tree, sorted by name; it feeds both the vault-site list and
    /// the backup-source list.
    /// </summary>
    private readonly List<Site> _sites;
    /// <summary>
    /// Holds the password that opened the vault together with its site and path, so a scheduled
    /// task can get a protected copy; it is cleared on every reopen and disposed when the window
    /// closes.
    /// </summary>
    private readonly VerifiedVaultPassword _verified = new();

    private readonly Action<LogLevel, string> _log;
    /// <summary>
    /// Cached connection to the vault's site, reused by ConnectAsync while it is still connected to
    /// the same site.
    /// </summary>
    private IRemoteClient? _client;
    private Site? _clientSite;
    private Vault? _vault;
    /// <summary>
    /// Non-null only while a RunAsync job is in progress; it doubles as the "busy" flag that
    /// refuses a second job.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Kasanın açık olduğu (site, klasör) — klasör ya da siteyi değiştirince yeniden açılması gerekir.</summary>
    private (Guid Site, string Path)? _opened;

    /// <summary>
    /// defaultSite preselects a site as the backup source with a sensible remote folder; otherwise
    /// the local-folder choice is used with localPath.
    /// </summary>
    public VaultWindow(Site? defaultSite, string? localPath, Action<LogLevel, string> log)
    {
        InitializeComponent();
        L10n.Apply(this);
        _log = log;

        // Sorting ignores case, so "beta" and "Alpha" list as Alpha, beta.
        _sites = [.. App.Sites.Root.AllSites().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)];
        VaultSiteBox.ItemsSource = _sites;
        // If the remembered site no longer exists, nothing is selected and the user must choose
        // one before opening.
        VaultSiteBox.SelectedItem = _sites.FirstOrDefault(s => s.Id == App.Settings.LastVaultSiteId);
        if (!string.IsNullOrWhiteSpace(App.Settings.LastVaultPath))
            VaultPathBox.Text = App.Settings.LastVaultPath;

        // A SourceChoice with no Site stands for the local folder and is always the first entry,
        // which is why index 0 is used below.
        var sources = new List<SourceChoice> { new() };                 // yerel klasör
        sources.AddRange(_sites.Select(s => new SourceChoice { Site = s }));
        SourceBox.ItemsSource = sources;

        if (defaultSite is not null)
        {
            SourceBox.SelectedItem = sources.FirstOrDefault(c => c.Site?.Id == defaultSite.Id);
            // The scan folder is preferred, then the publish folder, then "/public_html" when both
            // are empty.
            SourcePathBox.Text = !string.IsNullOrEmpty(defaultSite.ScanRemote) ? defaultSite.ScanRemote
                               : !string.IsNullOrEmpty(defaultSite.PublishRemote) ? defaultSite.PublishRemote
                               : "/public_html";
        }
        else
        {
            SourceBox.SelectedIndex = 0;
            SourcePathBox.Text = localPath ?? "";
        }

        CloseBtn.Click += (_, _) => Close(); // IsCancel closes only a dialog; this window opens modeless
        // While a job runs, closing only cancels it and keeps the window open; once RunAsync has
        // cleared _cts, a second close goes through and releases the vault, connection and
        // password.
        Closing += (_, e) =>
        {
            if (_cts is not null) { _cts.Cancel(); e.Cancel = true; return; }
            CloseVault();
            _verified.Dispose();      // pencerenin parolası da gitsin
            PassBox.Clear();
        };
    }

    /// <summary>Uzun işi çalıştırır; bitince eski eylemin kilidini bırakır, iptal/hatayı durum satırına yazar.</summary>
    private async Task<bool> RunAsync(string start, Func<CancellationToken, IProgress<string>, Task> work)
    {
        // A second job started while one is running returns false at once without touching the
        // status line.
        if (_cts is not null) return false;
        _cts = new CancellationTokenSource();
        SetBusy(true);
        StatusText.Text = start;
        // Progress is created here on the UI thread, so reports from background work update
        // StatusText on that thread.
        var progress = new Progress<string>(m => StatusText.Text = m);
        try
        {
            await work(_cts.Token, progress);
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, including a cancelled password prompt, ends as a plain "stopped"
            // status and is not logged.
            StatusText.Text = L10n.T("Durduruldu.");
            return false;
        }
        catch (Exception ex)
        {
            StatusText.Text = SessionSecretMask.UserMessage(ex);
            // Wrong-password and vault-busy failures are logged as warnings, anything else as an
            // error; both log and status use the masked message.
            _log(ex is VaultAuthException or VaultBusyException ? LogLevel.Warn : LogLevel.Error,
                 L10n.T("Şifreli kasa:") + " " + SessionSecretMask.UserMessage(ex));
            return false;
        }
        finally
        {
            // Runs on success, cancel and failure alike, so the busy state can never stay on after
            // a job ends.
            _cts.Dispose();
            _cts = null;
            SetBusy(false);
        }
    }

    private void SetBusy(bool busy)
    {
        Progress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        StopBtn.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        VaultSiteBox.IsEnabled = VaultPathBox.IsEnabled = OpenBtn.IsEnabled = CreateBtn.IsEnabled =
            RecoverBtn.IsEnabled = !busy;
        // The main panel comes back only when a vault is open, so after a failed open it stays
        // disabled.
        MainPanel.IsEnabled = !busy && _vault is not null;
    }

    private void Stop_Click(object s, RoutedEventArgs e) => _cts?.Cancel();

    /// <summary>Sitede parola kayıtlı değilse bir kez sorulur.</summary>
    private string PasswordFor(Site s) =>
        FleetSelect.ResolvePassword(s) ?? InputDialog.AskPassword(this, L10n.T("Parola"), string.Format(L10n.T("{0} için parola:"), s.Name))
        ?? throw new OperationCanceledException();

    /// <summary>
    /// Backslashes become slashes and the result has exactly one leading slash. For example "
    /// \obnotra-vault\ " gives "/obnotra-vault", and an empty box gives "/".
    /// </summary>
    private string VaultPath => '/' + VaultPathBox.Text.Trim().Replace('\\', '/').Trim('/');

    private async Task<IRemoteClient> ConnectAsync(Site site, CancellationToken ct)
    {
        // The cached client is kept only if it belongs to the same site and is still connected;
        // otherwise the old vault and client are dropped first.
        if (_client is not null && _clientSite == site && _client.IsConnected) return _client;
        CloseVault();
        // May show a password dialog; cancelling it throws OperationCanceledException, which
        // RunAsync reports as stopped.
        var pw = PasswordFor(site);
        var c = RemoteClientFactory.Create(site, pw);
        // A client that fails to connect is disposed before the error propagates, so _client never
        // points at a half-open connection.
        try { await c.ConnectAsync(ct); }
        catch { await c.DisposeAsync(); throw; }
        _client = c; _clientSite = site;
        return c;
    }

    private void CloseVault()
    {
        // Resets all vault state together so the grid, summary and verified password can never
        // refer to a vault that is no longer open.
        _vault?.Dispose();
        _vault = null;
        _verified.Clear();
        _opened = null;
        var c = _client;
        _client = null;
        _clientSite = null;
        // The client's async dispose is started and not awaited, so this method stays synchronous
        // and can run from the Closing handler.
        _ = c?.DisposeAsync().AsTask();
        Grid.ItemsSource = null;
        SummaryText.Text = "";
        MainPanel.IsEnabled = false;
    }

    private Site? SelectedVaultSite()
    {
        if (VaultSiteBox.SelectedItem is Site s) return s;
        StatusText.Text = L10n.T("Kasanın bulunduğu siteyi seçin.");
        return null;
    }

    /// <summary>
    /// Only called after a vault opened or was created, so the remembered site and path are ones
    /// that worked; a failing settings save is ignored.
    /// </summary>
    private void Remember(Site s)
    {
        App.Settings.LastVaultSiteId = s.Id;
        App.Settings.LastVaultPath = VaultPath;
        try { App.Settings.Save(); } catch { }
    }

    private async Task RefreshAsync(CancellationToken ct)
    {
        if (_vault is null) return;
        // force: true makes both the index and the snapshot list reload from the remote, so
        // results of the job just finished are shown.
        await _vault.LoadIndexAsync(ct, force: true);
        var snaps = await _vault.SnapshotsAsync(ct, force: true);
        // Snapshots are wrapped in Row objects for the grid, and the first row is preselected so
        // Restore has a target straight away.
        Grid.ItemsSource = snaps.Select(s => new Row { S = s }).ToList();
        if (snaps.Count > 0) Grid.SelectedIndex = 0;
        // The summary size is the sum of all pack sizes, e.g. packs of 4 MB and 6 MB show 10 MB
        // however many snapshots share them.
        long bytes = _vault.Packs.Values.Sum(p => p.Size);
        SummaryText.Text = string.Format(L10n.T("{0} yedek · kasada {1} (şifreli, parçalar paylaşılır)"), snaps.Count, Format.Size(bytes));

        // A lock found here is shown in the status line with host, operation and local time
        // instead of "open".
        var busy = await _vault.ReadLockAsync(ct);
        StatusText.Text = busy is null ? L10n.T("Kasa açık.")
            : string.Format(L10n.T("Kasa şu an kilitli: {0}, {1}, {2:g}."), busy.Host, busy.Op, busy.TimeUtc.ToLocalTime());
    }

    /// <summary>Yeni kasa parolasını iki kez sorar; en az 10 karakter olmalı.</summary>
    private static string? AskNewPassword(Window owner)
    {
        // Loops until a valid, confirmed password is given; a too-short password or a mismatch
        // starts over from the first prompt, and cancelling either prompt returns null.
        while (true)
        {
            var pw = InputDialog.AskPassword(owner, L10n.T("Kasa parolası"), L10n.T("Yeni kasa parolası (en az 10 karakter; uzun bir cümle en iyisidir):"));
            if (pw is null) return null;
            if (pw.Length < 10) { GalnozoMessage.Show(owner, L10n.T("Parola en az 10 karakter olmalı."), L10n.T("Kasa parolası"), MessageBoxButton.OK, MessageBoxImage.Warning); continue; }
            var again = InputDialog.AskPassword(owner, L10n.T("Kasa parolası"), L10n.T("Parolayı yeniden yazın:"));
            if (again is null) return null;
            if (pw == again) return pw;
            GalnozoMessage.Show(owner, L10n.T("Parolalar aynı değil."), L10n.T("Kasa parolası"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void PassBox_KeyDown(object s, KeyEventArgs e)
    {
        // Enter in the password box acts like the Open button.
        if (e.Key == Key.Enter) Open_Click(s, e);
    }

    // ---------- kasa aç / oluştur / kurtar ----------

    private async void Open_Click(object s, RoutedEventArgs e)
    {
        var site = SelectedVaultSite();
        if (site is null) return;
        // An empty password is refused before any connection is made.
        if (PassBox.Password.Length == 0) { StatusText.Text = L10n.T("Kasa parolasını yazın."); PassBox.Focus(); return; }
        var pw = PassBox.Password;
        await RunAsync(L10n.T("Kasa açılıyor…"), async (ct, _) =>
        {
            var c = await ConnectAsync(site, ct);
            // The old vault is discarded before opening, so if OpenAsync throws no earlier vault
            // stays open under the new path.
            _vault?.Dispose(); _vault = null; _verified.Clear(); _opened = null;
            _vault = await Vault.OpenAsync(c, VaultPath, pw, _log, ct);
            // _opened and the verified password are set only after OpenAsync succeeded, so they
            // always describe a vault that really opened with this password.
            _opened = (site.Id, VaultPath);
            _verified.Set(pw, site.Id, VaultPath);
            Remember(site);
            await RefreshAsync(ct);
        });
    }

    /// <summary>
    /// Creates a vault with a recovery key, opens it and then shows the key once in its own dialog.
    /// </summary>
    private async void Create_Click(object s, RoutedEventArgs e)
    {
        var site = SelectedVaultSite();
        if (site is null) return;
        var pw = AskNewPassword(this);
        if (pw is null) return;
        // Filled inside the job; read only after RunAsync reported success.
        string? rk = null;
        var ok = await RunAsync(L10n.T("Kasa oluşturuluyor…"), async (ct, _) =>
        {
            var c = await ConnectAsync(site, ct);
            _vault?.Dispose(); _vault = null; _verified.Clear(); _opened = null;
            (_vault, rk) = await Vault.CreateAsync(c, VaultPath, pw, withRecovery: true, _log, ct);
            _opened = (site.Id, VaultPath);
            _verified.Set(pw, site.Id, VaultPath);
            Remember(site);
            await RefreshAsync(ct);
        });
        // The key dialog appears only after the job finished successfully, so a failed or
        // cancelled create shows nothing.
        if (!ok || rk is null) return;
        // Puts the new password in the box so the vault can be reopened without typing it again.
        PassBox.Password = pw;
        new RecoveryKeyWindow(rk, site.Name + ": " + VaultPath) { Owner = this }.ShowDialog();
        StatusText.Text = L10n.T("Kasa hazır. Şimdi bir kaynak seçip yedekleyebilirsiniz.");
    }

    /// <summary>
    /// Opens the vault with a recovery key instead of the password, then offers to set a new
    /// password.
    /// </summary>
    private async void Recover_Click(object s, RoutedEventArgs e)
    {
        var site = SelectedVaultSite();
        if (site is null) return;
        var key = InputDialog.Ask(this, L10n.T("Kurtarma anahtarı"), L10n.T("Kurtarma anahtarını yazın (8 grup, 4'er karakter):"));
        // A blank or cancelled key entry stops before any connection is made.
        if (string.IsNullOrWhiteSpace(key)) return;
        var ok = await RunAsync(L10n.T("Kasa açılıyor…"), async (ct, _) =>
        {
            var c = await ConnectAsync(site, ct);
            _vault?.Dispose(); _vault = null; _verified.Clear(); _opened = null;
            _vault = await Vault.OpenWithRecoveryAsync(c, VaultPath, key, _log, ct);
            _opened = (site.Id, VaultPath);
            // No password is known on this path, so _verified stays cleared; choosing a new
            // password afterwards sets it through ChangePassword_Click.
            Remember(site);
            await RefreshAsync(ct);
        });
        if (ok && GalnozoMessage.Show(this, L10n.T("Kasa kurtarma anahtarıyla açıldı. Şimdi yeni bir parola belirlemek ister misiniz?"), Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            ChangePassword_Click(s, e);
    }

    // ---------- yedekleme ----------

    private void Source_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The folder browser is only offered for the local-folder source.
        var isLocalFolder = (SourceBox.SelectedItem as SourceChoice)?.Site is null;
        BrowseBtn.Visibility = isLocalFolder ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        var d = new OpenFolderDialog { Title = L10n.T("Yedeklenecek klasör") };
        // The dialog starts in the typed folder only when it exists.
        if (Directory.Exists(SourcePathBox.Text)) d.InitialDirectory = SourcePathBox.Text;
        if (d.ShowDialog(this) == true) SourcePathBox.Text = d.FolderName;
    }

    // ---------- hariç tutma şablonu ----------

    private string ExcludesText => string.Join("\n",
        ExcludesBox.Text.Split([',', '\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

    /// <summary>
    /// Backs up the selected source into the open vault and reports file counts and upload size.
    /// </summary>
    private async void Backup_Click(object s, RoutedEventArgs e)
    {
        if (_vault is null) return;
        var choice = SourceBox.SelectedItem as SourceChoice;
        var path = SourcePathBox.Text.Trim();
        // A local source must exist before anything starts; an empty remote path means the site's
        // root "/".
        if (choice?.Site is null && !Directory.Exists(path)) { StatusText.Text = L10n.T("Yedeklenecek yerel klasör bulunamadı."); return; }
        if (choice?.Site is not null && path.Length == 0) path = "/";

        // An empty exclude box means no filter at all; otherwise the lines built by ExcludesText
        // are parsed as ignore patterns.
        var exclude = ExcludesText.Length == 0 ? null : GalnozoIgnore.Parse(ExcludesText);

        SnapshotDoc? snap = null;
        await RunAsync(L10n.T("Yedekleniyor…"), async (ct, p) =>
        {
            IVaultSource source;
            IRemoteClient? src = null;
            try
            {
                if (choice?.Site is { } ss)
                {
                    // The spec is built only to get its SourceLabel, which names the remote source
                    // in the snapshot.
                    var spec = new VaultJobSpec { VaultSite = ss, VaultPassword = "", SourceSite = ss, SourcePath = path };
                    // The source site gets its own connection, separate from the vault's cached
                    // client, and it is always disposed in the finally block.
                    src = RemoteClientFactory.Create(ss, PasswordFor(ss));
                    await src.ConnectAsync(ct);
                    source = new RemoteFolderSource(src, path, spec.SourceLabel, exclude);
                }
                else source = new LocalFolderSource(path, exclude);
                snap = await _vault.BackupAsync(source, new BackupOptions(), p, ct);
            }
            finally { if (src is not null) await src.DisposeAsync(); }
            // Reached only when the backup succeeded; a failing backup skips the refresh and
            // RunAsync shows the error.
            await RefreshAsync(ct);
        });
        // snap stays null on cancel or error, in which case RunAsync has already written the
        // status.
        if (snap is not null)
            StatusText.Text = string.Format(
                L10n.T(snap.Stats.Failed > 0 ? "Yedek EKSİK: {0} dosya ({1}), {2} yeni, {3} değişmiş, {4} gönderildi." : "Yedek alındı: {0} dosya ({1}), {2} yeni, {3} değişmiş, {4} gönderildi."),
                snap.Stats.Files, Format.Size(snap.Stats.Bytes), snap.Stats.NewFiles, snap.Stats.ChangedFiles, Format.Size(snap.Stats.UploadedBytes))
                + (snap.Stats.Failed > 0 ? " " + string.Format(L10n.T("{0} öğe okunamadı veya atlandı"), snap.Stats.Failed) + ": " + string.Join(", ", snap.Stats.FailedPaths.Take(5)) : "");
    }

    /// <summary>
    /// Prepares a scheduled vault-backup task from the current choices and hands it to the task
    /// editor before saving.
    /// </summary>
    private void Schedule_Click(object s, RoutedEventArgs e)
    {
        var site = SelectedVaultSite();
        if (site is null) return;
        // The protected password is requested for exactly this site and path; what comes back is
        // decided by _verified and stored in the task as given.
        var wrapped = _verified.ProtectedForTask(site.Id, VaultPath);
        var choice = SourceBox.SelectedItem as SourceChoice;
        var task = new ScheduledTask
        {
            Kind = TaskKind.VaultBackup,
            Name = string.Format(L10n.T("Şifreli yedek: {0}"), choice?.Site?.Name ?? Path.GetFileName(SourcePathBox.Text.TrimEnd('\\', '/'))),
            VaultSiteId = site.Id,
            VaultPath = VaultPath,
            SourceIsSite = choice?.Site is not null,
            SiteId = choice?.Site?.Id ?? Guid.Empty,
            RemotePath = choice?.Site is not null ? SourcePathBox.Text.Trim() : "/",
            LocalPath = choice?.Site is null ? SourcePathBox.Text.Trim() : "",
            Excludes = ExcludesText,
            VaultPasswordProtected = wrapped,
        };
        // Only keep counts that parse as integers are copied; anything else leaves the task's own
        // defaults.
        if (int.TryParse(KeepDailyBox.Text, out var d)) task.KeepDaily = d;
        if (int.TryParse(KeepWeeklyBox.Text, out var w)) task.KeepWeekly = w;
        if (int.TryParse(KeepMonthlyBox.Text, out var m)) task.KeepMonthly = m;
        var edit = new TaskEditWindow(task) { Owner = this };
        // Nothing is added unless the editor is confirmed, and the edited Result is what gets
        // saved.
        if (edit.ShowDialog() != true) return;
        App.Tasks.Tasks.Add(edit.Result);
        if (App.Tasks.SaveOrWarn(this))
            StatusText.Text = string.Format(L10n.T("Zamanlanmış görev eklendi: {0} ({1})."), edit.Result.Name, edit.Result.ScheduleLabel);
    }

    // ---------- geri yükleme ----------

    private async void Restore_Click(object s, RoutedEventArgs e)
    {
        if (_vault is null) return;
        // Restore needs a selected snapshot row and a local target folder.
        if (Grid.SelectedItem is not Row row) { StatusText.Text = L10n.T("Geri yüklenecek yedeği seçin."); return; }
        var d = new OpenFolderDialog { Title = L10n.T("Geri yüklenecek klasör (yerel)") };
        if (d.ShowDialog(this) != true) return;
        var target = d.FolderName;
        var overwrite = true;
        // An empty target needs no question and overwrites by default; for a non-empty one No is
        // the default and means existing files are skipped.
        if (Directory.EnumerateFileSystemEntries(target).Any())
        {
            var ans = GalnozoMessage.Show(this,
                L10n.T("Klasör boş değil. Aynı adlı dosyaların üzerine yazılsın mı?\n\nEvet: üzerine yaz · Hayır: var olanları atla"), Title,
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
            if (ans == MessageBoxResult.Cancel) return;
            overwrite = ans == MessageBoxResult.Yes;
        }
        var only = InputDialog.Ask(this, L10n.T("Geri yükle"), L10n.T("Yalnız şu klasör ya da dosya (boş = tüm yedek; birden çoksa virgülle ayırın):"));
        // Cancelling the prompt stops, while an empty answer gives an empty include list, which
        // the prompt describes as the whole snapshot.
        if (only is null) return;
        // Each entry is normalised, e.g. "\site\img\, a.txt" gives "site/img" and "a.txt".
        var include = only.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                          .Select(x => x.Replace('\\', '/').Trim('/')).ToList();

        RestoreResult? res = null;
        await RunAsync(L10n.T("Geri yükleniyor…"), async (ct, p) =>
            res = await _vault.RestoreAsync(row.S.Id, target, new RestoreOptions { Include = include, Overwrite = overwrite }, p, ct));
        if (res is null) return;
        var msg = string.Format(L10n.T("Geri yükleme bitti: {0} dosya ({1}), {2} atlandı, {3} hata."),
            res.Files, Format.Size(res.Bytes), res.Skipped, res.Failed);
        StatusText.Text = msg;
        // Up to 15 error lines are added to the dialog, but not to the status line.
        if (res.Failed > 0) msg += "\n\n" + string.Join("\n", res.Errors.Take(15));
        if (GalnozoMessage.Show(this, msg + "\n\n" + L10n.T("Klasör açılsın mı?"), Title,
                MessageBoxButton.YesNo, res.Failed > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information) == MessageBoxResult.Yes)
        {
            // Opening the folder is best effort; a failure to start it is ignored.
            try { Process.Start(new ProcessStartInfo(AppPaths.ExplorerExe, $"\"{target}\"") { UseShellExecute = true }); }
            catch { }
        }
    }

    // ---------- SIKMA: denetim + budama ----------

    private void Check_Click(object s, RoutedEventArgs e) => CheckAsync(false);
    /// <summary>
    /// Both buttons run the same check: the quick one test-restores a sample of 30 files, the full
    /// one also reads all data.
    /// </summary>
    private void FullCheck_Click(object s, RoutedEventArgs e) => CheckAsync(true);

    /// <summary>
    /// Runs a vault check and shows a summary with up to 20 errors and 5 warnings.
    /// </summary>
    private async Task CheckAsync(bool full)
    {
        if (_vault is null) return;
        CheckResult? r = null;
        await RunAsync(L10n.T("Kasa denetleniyor…"), async (ct, p) =>
            r = await _vault.CheckAsync(new CheckOptions { SampleFiles = 30, ReadAllData = full }, progress: p, ct: ct));
        if (r is null) return;
        var msg = r.Ok
            ? string.Format(L10n.T("Kasa denetimi temiz: {0} yedek, {1} paket ({2}), {3} dosya geri yükleme denemesinden geçti."), r.Snapshots, r.Packs, Format.Size(r.RepoBytes), r.FilesTested)
            : string.Format(L10n.T("Kasa denetiminde {0} sorun bulundu:"), r.Errors.Count);
        StatusText.Text = msg;
        var detail = string.Join("\n", r.Errors.Take(20).Concat(r.Warnings.Take(5)));
        GalnozoMessage.Show(this, msg + (detail.Length > 0 ? "\n\n" + detail : ""), Title,
            MessageBoxButton.OK, r.Ok ? MessageBoxImage.Information : MessageBoxImage.Error);
    }

    /// <summary>Saklama kuralı metin alanlarından; geçersiz/negatifse uyarı verip dur.</summary>
    private async void Forget_Click(object s, RoutedEventArgs e)
    {
        if (_vault is null) return;
        // Any box that does not parse or holds a negative number stops with a status message
        // before the vault is touched.
        if (!int.TryParse(KeepDailyBox.Text, out var daily) || !int.TryParse(KeepWeeklyBox.Text, out var weekly) || !int.TryParse(KeepMonthlyBox.Text, out var monthly)
            || daily < 0 || weekly < 0 || monthly < 0)
        {
            StatusText.Text = L10n.T("Saklama sayıları 0–999 arası olmalı (hepsi 0 = hiç silme).");
            return;
        }
        var policy = new RetentionPolicy { Daily = daily, Weekly = weekly, Monthly = monthly };
        // An all-zero policy would delete nothing, so it stops here.
        if (policy.IsEmpty) { StatusText.Text = L10n.T("Saklama kuralı boş: hiçbir yedek silinmez."); return; }

        // The list shown for confirmation is computed locally with SelectForget before any
        // deletion, and its count is reused in the final status.
        var all = await _vault.SnapshotsAsync(CancellationToken.None);
        var remove = Vault.SelectForget(all, policy, DateTime.UtcNow);
        if (remove.Count == 0) { StatusText.Text = L10n.T("Kurala göre silinecek eski yedek yok."); return; }

        if (GalnozoMessage.Show(this,
                string.Format(L10n.T("{0} eski yedek silinecek ve yalnız onlara ait veri kasadan kaldırılacak. Bu geri alınamaz. Devam edilsin mi?"), remove.Count) + "\n\n"
                + string.Join("\n", remove.Take(12).Select(x => $"{x.TimeUtc.ToLocalTime():g}  {x.Source}")),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;

        PruneResult? pr = null;
        VaultMissingSnapshotsException? missing = null;
        VaultLocalStateMissingException? localMissing = null;
        await RunAsync(L10n.T("Eski yedekler siliniyor…"), async (ct, p) =>
        {
            try
            {
                // Forget runs first and prune only after it, so the space freed is that of the
                // snapshots just removed.
                await _vault.ForgetAsync(policy, dryRun: false, ct);
                pr = await _vault.PruneAsync(p, ct);
            }
            catch (VaultMissingSnapshotsException ex) { missing = ex; }
            catch (VaultLocalStateMissingException ex) { localMissing = ex; }
            // The grid is refreshed even when one of the two exceptions was caught.
            await RefreshAsync(ct);
        });
        if (localMissing is not null)
        {
            if (GalnozoMessage.Show(this,
                    localMissing.Message + "\n\n" +
                    L10n.T("Yalnız uzakta şu anda görünen yedekler başlangıç kaydı yapılacak. Eksik yedek varsa verileri sonraki budamada kalıcı olarak silinebilir. Emin değilseniz 'Hayır' deyip önce kasayı denetleyin."),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // Each retry step is a separate RunAsync; they run one after another because each
            // previous job has already cleared _cts.
            var adopted = await RunAsync(L10n.T("Görünen yedekler kaydediliyor…"), async (ct, _) => await _vault.AdoptCurrentSnapshotsAsync(ct));
            // If adopting failed or was cancelled, forget is not retried.
            if (!adopted) return;
            await RunAsync(L10n.T("Eski yedekler siliniyor…"), async (ct, p) =>
            {
                await _vault.ForgetAsync(policy, dryRun: false, ct);
                pr = await _vault.PruneAsync(p, ct);
                await RefreshAsync(ct);
            });
        }
        // The missing snapshots are acknowledged and then forget and prune are repeated: the first
        // forget stopped at the missing snapshots before deleting any.
        if (missing is not null)
        {
            if (GalnozoMessage.Show(this,
                    missing.Message + "\n\n" + string.Join("\n", missing.Ids.Take(10)) + "\n\n" +
                    L10n.T("Bu yedekler bilerek silindiyse (ör. başka bir bilgisayarın saklama kuralı) 'Evet' deyin; boşalan yer temizlenir. Emin değilseniz 'Hayır' deyip önce denetleyin."),
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // Acknowledging is synchronous, but it still goes through RunAsync so an exception in
            // it is shown and logged like any other failure.
            var ok = await RunAsync(L10n.T("Eksik yedekler kabul ediliyor…"), (ct, _) => { _vault.AcknowledgeMissingSnapshots(); return Task.CompletedTask; });
            if (!ok) return;
            await RunAsync(L10n.T("Eski yedekler siliniyor…"), async (ct, p) => { await _vault.ForgetAsync(policy, dryRun: false, ct); pr = await _vault.PruneAsync(p, ct); await RefreshAsync(ct); });
        }
        // pr is set only when a prune really ran, so a declined retry leaves the status from the
        // last job.
        if (pr is not null)
            StatusText.Text = string.Format(L10n.T("{0} eski yedek silindi, {1} boşaldı"), remove.Count, Format.Size(pr.BytesFreed)) + ".";
    }

    // ---------- parola / kurtarma anahtarı / kilit ----------

    private async void ChangePassword_Click(object s, RoutedEventArgs e)
    {
        // Asks for and confirms a new password, then changes it in the open vault.
        if (_vault is null) return;
        var pw = AskNewPassword(this);
        if (pw is null) return;
        var ok = await RunAsync(L10n.T("Parola değiştiriliyor…"), async (ct, _) => await _vault.ChangePasswordAsync(pw, ct));
        if (!ok) return;
        // Keeps the password box in step with the new password so a reopen uses it.
        PassBox.Password = pw;
        // Only when the vault was opened through this window is the verified password updated for
        // that same site and path.
        if (_opened is { } o) _verified.Set(pw, o.Site, o.Path);   // zamanlayıcının otomatik parolasını da güncelle
        GalnozoMessage.Show(this,
            L10n.T("Parola değiştirildi. Bu kasayı kullanan zamanlanmış görevlerde de yeni parolayı girin.\n\nNot: Eski parola sızdıysa yalnız değiştirmek yetmez — eski kasa kaydının bir kopyası eski parolayla açılabilir. O durumda yeni bir kasa oluşturup yeniden yedekleyin."),
            Title, MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>Kurtarma anahtarı sızdıysa/yitirildiyse eskisini iptal edip yenisini verir — kasa verisi ve parolası değişmez.</summary>
    private async void NewRecovery_Click(object s, RoutedEventArgs e)
    {
        // Issues a new recovery key for the open vault after confirmation and shows it once.
        if (_vault is null) return;
        if (GalnozoMessage.Show(this,
                L10n.T("Yeni kurtarma anahtarı üretilecek; eskisi obnoTra'nin kasa kaydından silinir. (Sağlayıcı eski bir kopyayı saklamışsa eski anahtar o kopyayla hâlâ çalışabilir; anahtar sızdıysa yeni kasa açın.) Devam edilsin mi?"),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        string? rk = null;
        await RunAsync(L10n.T("Kurtarma anahtarı üretiliyor…"), async (ct, _) => rk = await _vault.NewRecoveryKeyAsync(ct));
        // rk stays null when the job failed or was cancelled, and then no key dialog is shown.
        if (rk is not null)
            new RecoveryKeyWindow(rk, _clientSite?.Name + ": " + VaultPath) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Removes the vault lock after showing who holds it and asking for confirmation.
    /// </summary>
    private async void BreakLock_Click(object s, RoutedEventArgs e)
    {
        if (_vault is null) return;
        // The lock is read outside RunAsync with no cancellation, just to describe it in the
        // question.
        var lk = await _vault.ReadLockAsync(CancellationToken.None);
        // No lock means there is nothing to break, so no confirmation is shown.
        if (lk is null) { StatusText.Text = L10n.T("Kasa kilitli değil."); return; }
        if (GalnozoMessage.Show(this,
                string.Format(L10n.T("Kilit: {0}, işlem '{1}', {2:g}.\n\nBu işlem hâlâ sürüyorsa kilidi kaldırmak kasayı bozabilir. Takılı kaldığından eminseniz devam edin."), lk.Host, lk.Op, lk.TimeUtc.ToLocalTime()),
                Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // The refresh after breaking updates the status line, which then reports the vault as open
        // again.
        await RunAsync(L10n.T("Kilit kaldırılıyor…"), async (ct, _) => { await _vault.BreakLockAsync(ct); await RefreshAsync(ct); });
    }

    /// <summary>Yedek tablosunun satırı.</summary>
    public sealed class Row
    {
        /// <summary>
        /// The snapshot shown by this row; every other property reads from it for display.
        /// </summary>
        public required SnapshotDoc S { get; init; }
        public string Time => DateFmt.CultureDateTime(S.TimeUtc.ToLocalTime());
        public string Source => S.Source;
        public int Files => S.Stats.Files;
        public string Size => Format.Size(S.Stats.Bytes);
        /// <summary>
        /// New and changed file counts, e.g. 3 new and 5 changed show "3 / 5".
        /// </summary>
        public string Changes => $"{S.Stats.NewFiles} / {S.Stats.ChangedFiles}";
        public string Uploaded => Format.Size(S.Stats.UploadedBytes);
        /// <summary>
        /// Empty when nothing failed, so only incomplete snapshots show a warning in the grid.
        /// </summary>
        public string Warning => S.Stats.Failed > 0 ? string.Format(L10n.T("{0} öğe okunamadı veya atlandı"), S.Stats.Failed) : "";
    }

    /// <summary>Kaynak seçenekleri: yerel klasör + siteler.</summary>
    private sealed class SourceChoice
    {
        /// <summary>
        /// Null stands for the local-folder choice; ToString gives the text shown in the source
        /// list.
        /// </summary>
        public Site? Site { get; init; }
        public override string ToString() => Site?.Name ?? L10n.T("Yerel klasör");
    }
}
