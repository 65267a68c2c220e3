using System.Windows;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;
using ObnoTra.Views;

namespace ObnoTra;

/// <summary>The WPF part of App (Windows target only); the static state is in App.cs.</summary>
public partial class App : Application
{
    /// <summary>What Explorer started this instance for, handed on to the main window: a link to
    /// open (--open-url), or confirmed files to send into a site's folder (--upload-site; a null
    /// Target means the site's own remote folder).</summary>
    internal static SafeUrl.Parsed? StartUrl { get; private set; }
    internal static (Site Site, IReadOnlyList<string> Paths, string? Target)? StartSend { get; private set; }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var args = e.Args;
        // ssh-keygen runs this exe as its SSH_ASKPASS (SshKeyGen.GenerateAsync): print the
        // passphrase and end before anything else loads.
        if (SshKeyGen.TryRunAskpass()) { Shutdown(0); return; }
        // Start-up dialogs (unlock, send confirmation, messages) come before the main window; the
        // first of them closing must not end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The headless switches run to their exit code; no window opens. --publish/--rollback
        // read their own settings and sites (PublishCli, portable --data-dir).
        if (await RunSwitchAsync(args) is int code) { Shutdown(code); return; }

        Settings = Settings.Load();
        Sites.Load();
        Tasks.Load();
        L10n.Load(Settings.Language);
        ApplyTheme(Settings.Theme);
        Unlock();
        // The engine asks from worker threads; each question is a dialog on the UI thread.
        CertTrust.Prompt = info => Dispatcher.Invoke(() => CertificateWindow.Ask(info));
        HostKeyTrust.Prompt = info => Dispatcher.Invoke(() => HostKeyWindow.Ask(info));
        AuthPrompt.KeyboardInteractive = r => Dispatcher.Invoke(() => InputDialog.AskAuth(ActiveOwner(), r));
        Queue.AskConflict = (it, f, why) => Dispatcher.Invoke(() =>
            ConflictDialog.Ask(ActiveOwner(), it.FileName, it.DirectionLabel, f.SrcSize, f.DstSize, f.SrcTime, f.DstTime, why));

        if (StartupArgs.IsUpload(args) && await TakeUploadAsync(args) is int sendCode) { Shutdown(sendCode); return; }
        if (StartupArgs.IsOpenUrl(args))
        {
            if (!StartupArgs.TryParseOpenUrl(args, out var url, out var why)) { Shutdown(Fail(why)); return; }
            StartUrl = url;
        }

        StartupChecks();
        RestoreQueue();
        // The main window takes StartUrl/StartSend, and with Settings.Startup ==
        // StartupAction.ShowSiteManager it opens its site manager.
        MainWindow = new Views.MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
        _mainShown = true;
        LockWhenIdle();
    }

    /// <summary>
    /// Options → Güvenlik: with the master password open, the secrets lock after
    /// MasterLockIdleMinutes without user input (0 never locks); Options' MasterPasswordWindow
    /// opens them again.
    /// </summary>
    void LockWhenIdle()
    {
        var lastInput = DateTime.UtcNow;
        System.Windows.Input.InputManager.Current.PreProcessInput += (_, _) => lastInput = DateTime.UtcNow;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        timer.Tick += (_, _) =>
        {
            var minutes = Settings.MasterLockIdleMinutes;
            if (minutes > 0 && Secrets.MasterActive && DateTime.UtcNow - lastInput >= TimeSpan.FromMinutes(minutes))
                Secrets.Lock();
        };
        timer.Start();
    }

    // Set once the main window is shown; Application.MainWindow is no proof of it at exit.
    private bool _mainShown;

    /// <summary>
    /// The exe switches that end the process: --publish/--rollback (PublishCli), --test and
    /// --panel-test (SelfTest), --release-keygen/--release-sign (ReleaseSigning) and --shell-cleanup
    /// (the uninstaller removes this exe's Explorer entries). Null when none is given.
    /// </summary>
    static async Task<int?> RunSwitchAsync(string[] args)
    {
        if (PublishCli.Wants(args)) return await PublishCli.RunAsync(args);
        var first = args.Length > 0 ? args[0] : "";
        if (first == "--test") return await SelfTest.RunAsync(args);
        if (first == "--panel-test") return await SelfTest.RunPanelAsync(args);
        if (first is "--release-keygen" or "--release-sign") return ReleaseSigning.RunCli(args);
        if (StartupArgs.IsCleanup(args))
        {
            ShellIntegration.CleanupAll(ShellRegistry.CurrentUser, ShellIntegration.ExePath);
            return 0;
        }
        return null;
    }

    /// <summary>
    /// Asks for the master password until it opens the secrets. A cancel goes on locked: saved
    /// passwords stay unreadable until Options unlocks them (MasterPasswordWindow).
    /// </summary>
    static void Unlock()
    {
        for (bool retry = false; Secrets.MasterLocked; retry = true)
        {
            var pass = VaultLockWindow.Ask(retry);
            if (pass == null) return;
            Secrets.Unlock(pass, Settings.MasterPasswordSalt ?? "", Settings.MasterPasswordVerifier);
        }
    }

    /// <summary>
    /// --upload-site: Explorer starts one process per selected item, so the first one collects
    /// the others' paths (SendHandoff) and they end with 0. The collector asks for the target
    /// folder; a confirmed send goes on to the main window (StartSend), a cancel ends with 0.
    /// Null means go on starting.
    /// </summary>
    async Task<int?> TakeUploadAsync(string[] args)
    {
        if (!StartupArgs.TryParseUpload(args, out var req, out var why)) return Fail(why);
        var (forwarded, collector) = SendHandoff.Join(SendHandoff.PipeName(req!.SiteId), req.Paths);
        if (forwarded) return 0;
        if (collector == null) return Fail(L10n.T("Gönderim isteği toplanamadı; yeniden deneyin."));
        var paths = req.Paths.ToList();
        using (collector)
        {
            var (more, _) = await collector.CollectAsync();
            foreach (var p in more)
                if (paths.Count < StartupArgs.MaxPaths && !paths.Contains(p, StringComparer.OrdinalIgnoreCase)) paths.Add(p);
        }
        // Only a site whose send menu is on is accepted, the same set ShellSendMenu registers.
        var site = ShellSendMenu.Wanted(Sites.Root.AllSites(), Settings).FirstOrDefault(s => s.Id == req.SiteId);
        if (site == null) return Fail(L10n.T("Site bulunamadı ya da bu sitenin gönderme menüsü kapalı."));
        var w = new ShellSendWindow(site, paths);
        if (w.ShowDialog() != true) return 0;
        StartSend = (site, paths, w.Target);
        return null;
    }

    /// <summary>
    /// The queue left by the last run (queue.json) comes back paused when the user wants it;
    /// otherwise the snapshot is removed.
    /// </summary>
    static void RestoreQueue()
    {
        if (QueueStore.Load() is not { } saved) return;
        if (GalnozoMessage.Show(string.Format(L10n.T("Önceki oturumdan {0} aktarım kuyrukta kaldı. Geri yüklensin mi? (Kuyruk duraklatılmış gelir.)"), saved.Items.Count),
                "obnoTra", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            Queue.Restore(saved, Sites);
        else QueueStore.Delete();
    }

    static int Fail(string why)
    {
        GalnozoMessage.Show(why, "obnoTra", MessageBoxButton.OK, MessageBoxImage.Warning);
        return 1;
    }

    /// <summary>
    /// Repairs this install's own Explorer entries (a moved exe) and sweeps what earlier runs left
    /// behind. None of it may stop the start.
    /// </summary>
    static void StartupChecks()
    {
        var exe = ShellIntegration.ExePath;
        try { UrlProtocol.StartupCheck(ShellRegistry.CurrentUser, exe); } catch { }
        try { ShellSendMenu.StartupCheck(ShellRegistry.CurrentUser, Sites.Root.AllSites(), Settings, exe); } catch { }
        _ = Task.Run(() =>
        {
            // A vault temp folder untouched for a day belongs to no running backup.
            VaultTemp.PurgeStale(Path.GetTempPath(), DateTime.UtcNow, TimeSpan.FromDays(1));
            try { LogFiles.Cleanup(LogFiles.Dir(Settings), Settings.LogKeepDays); } catch { }
        });
    }

    /// <summary>The owner WPF accepts for a dialog: the active window, else the shown main window.</summary>
    Window? ActiveOwner() =>
        Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? (MainWindow is { IsLoaded: true } m ? m : null);

    /// <summary>
    /// Applies a theme code (Settings.Theme): the palette and ThemeMode (Themes.Apply), then the
    /// icon set, where "Auto" takes the palette's.
    /// </summary>
    public static void ApplyTheme(string code)
    {
        var palette = Themes.Apply(code);
        Icons.Apply(Settings.IconSet == "Auto" ? palette.IconSet : Settings.IconSet);
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Windows is logging off: nobody is there to answer an editor's "save changes?" question.
        EditorWindow.SilentShutdown = true;
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // What waits or runs now is offered again at the next start. A run that never showed the
        // main window (a switch, askpass, a forwarded send) has no queue and must not delete the saved one.
        if (_mainShown) Queue.Save();
        // The day's log is buffered; write out what is left.
        LogFiles.Close();
        base.OnExit(e);
    }
}
