/*
 * Runs the main window: commands built from the shortcut table feed the menus, context menus and
 * key bindings, and each tab pairs a local pane with a remote pane and an optional Session. Wire
 * routes every pane event to a handler bound to that tab, which lists folders, walks history or
 * runs a file action. Remote listings go through LoadRemoteAsync, which cancels the tab's earlier
 * listing and drops stale results. Transfers become TransferItem lists for App.Queue, whose items
 * worker threads also change under SyncRoot. Closing runs twice: the first pass is held while
 * editors flush and sessions close, then Close repeats with _closing set.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Importers;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// The main window: the eight top menus, session tabs (a local and a remote pane each), the
/// sites sidebar, quick connect, the bottom panel (log and transfer queue), the function-key
/// strip and the status bar. It opens the windows nothing else opens and runs the scheduled
/// tasks of App.Tasks.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>One session tab: its panes, its connection (null = not connected) and the
    /// visit history of each side.</summary>
    private sealed class SessionTab
    {
        public required TabItem Item { get; init; }
        public required PaneControl Local { get; init; }
        public required PaneControl Remote { get; init; }
        /// <summary>
        /// Null while the tab is not connected. DisconnectAsync clears it before it awaits
        /// anything, so code that resumes after an await checks it again; LoadRemoteAsync compares
        /// it with the session it started with.
        /// </summary>
        public Session? Session { get; set; }
        /// <summary>
        /// The folder that LoadLocal last listed without error; a failed listing leaves it
        /// unchanged.
        /// </summary>
        public string LocalPath { get; set; } = "";
        /// <summary>The remote folder the connection started in (Home).</summary>
        public string RemoteHome { get; set; } = "/";
        /// <summary>
        /// Each side has its own back/forward history. RemoteHistory is cleared on connect and on
        /// disconnect because its paths belong to one server.
        /// </summary>
        public NavHistory LocalHistory { get; } = new();
        public NavHistory RemoteHistory { get; } = new();
        /// <summary>When the tab last used its connection (the keep-alive watches it).</summary>
        public DateTime LastUse { get; set; }
        /// <summary>The remote listing in flight; a newer one cancels it.</summary>
        public CancellationTokenSource? Listing { get; set; }
    }

    /// <summary>One line of the transfer log.</summary>
    public sealed record LogLine(string Text, Brush Brush);

    /// <summary>
    /// Holds the same tabs as the Tabs control, in the order they were added. Current falls back to
    /// _tabs[0], so the list is never left empty: CloseTabAsync opens a fresh tab when the last one
    /// goes.
    /// </summary>
    private readonly List<SessionTab> _tabs = new();
    /// <summary>
    /// Keyed by Shortcuts id. BuildCommands fills it once, and Cmd, PaneMenu and ApplyShortcuts
    /// read it, so BuildCommands has to run before BuildMenus.
    /// </summary>
    private readonly Dictionary<string, RoutedUICommand> _commands = new();
    /// <summary>
    /// The menu items made by Cmd, kept so ApplyShortcuts can reset their gesture texts when the
    /// shortcut table changes.
    /// </summary>
    private readonly List<MenuItem> _commandItems = new();
    /// <summary>
    /// Bound to LogList and changed only on the UI thread, because Log posts itself there first.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LogLine> _log = new();
    /// <summary>
    /// Text brushes per log level, rebuilt by ApplyWindowSettings. A level with no entry here is
    /// drawn in the window's Foreground.
    /// </summary>
    private readonly Dictionary<LogLevel, Brush> _logBrushes = new();
    private readonly EditorService _editor;
    /// <summary>
    /// The pane that last got a selection change or keyboard focus. It may belong to a tab that is
    /// no longer current, so ActivePane checks it before use.
    /// </summary>
    private PaneControl? _active;
    /// <summary>
    /// The pending cut: source tab, side and rows. PasteAsync uses it up once, whether or not the
    /// move then succeeds.
    /// </summary>
    private (SessionTab Tab, bool Remote, List<FileRow> Rows)? _cut;
    /// <summary>
    /// Hides the bottom panel for this run only. Unlike the sidebar flag, it is never written to
    /// settings.
    /// </summary>
    private bool _logHidden;
    /// <summary>
    /// Set just before the second Close call so that OnClosing lets that close through.
    /// </summary>
    private bool _closing;

    public MainWindow()
    {
        // InitializeComponent runs first so the named XAML elements exist before L10n.Apply and
        // the code below touch them.
        InitializeComponent();
        L10n.Apply(this);
        HisarChrome.Track(this);
        // The editor service gets Log, so its uploads report into the same transfer log.
        _editor = new EditorService(this, Log);

        // Only the size and the maximized flag are restored here; the constructor sets no window
        // position.
        var s = App.Settings;
        Width = s.WindowWidth;
        Height = s.WindowHeight;
        if (s.WindowMaximized) WindowState = WindowState.Maximized;

        // Commands come first because BuildMenus looks each one up in _commands.
        BuildCommands();
        BuildMenus();
        LogList.ItemsSource = _log;
        // The queue changes its items from worker threads under its own lock.
        BindingOperations.EnableCollectionSynchronization(App.Queue.Items, App.Queue.SyncRoot);
        // The grid binds to the queue's own collection, so the cross-thread synchronisation above
        // must be enabled before this binding.
        QueueGrid.ItemsSource = App.Queue.Items;
        QueueGrid.ContextMenu = QueueMenu();
        // Queue events can arrive on worker threads, so the status update is posted to the
        // dispatcher instead of running inline.
        App.Queue.Items.CollectionChanged += (_, _) => Dispatcher.BeginInvoke(() => UpdateQueueStatus());
        // Log marshals itself to the UI thread, so it can be subscribed to directly.
        App.Queue.Log += Log;
        App.Queue.Drained += (action, summary) => Dispatcher.BeginInvoke(() => QueueDrained(action, summary));
        QuickUrl.ItemsSource = s.QuickConnectHistory;
        // Fire-and-forget: ConnectAsync reports its own failures through Fail.
        Sidebar.ConnectRequested += site => _ = ConnectAsync(site);
        Sidebar.ManageRequested += OpenSiteManager;
        // The strip asks for panes through delegates because the current tab can change after it
        // is built.
        FKeys.ActivePane = () => ActivePane;
        // FocusedListPane returns null when neither list has focus, and the strip receives that
        // null through the null-forgiving operator.
        FKeys.FocusedListPane = () => FocusedListPane()!;

        // Applied before the first tab exists, so the log brushes and the layout are ready for any
        // line NewTab writes.
        ApplyWindowSettings();
        ApplyShortcuts();
        // The window starts with one disconnected tab, which ConnectAsync reuses because it has no
        // session.
        NewTab();
        UpdateQueueStatus();

        // Scheduled tasks start with the window; OnClosing stops them before sessions are
        // disposed.
        Scheduler.Start(Log);
        // Start-up actions wait for Loaded, so the window is already shown before any dialog or
        // connection they start.
        Loaded += async (_, _) => await StartAsync();
    }

    // ───────────────────────────── start-up ─────────────────────────────

    /// <summary>What App handed on: the site manager at start, a link to open (--open-url) or
    /// files to send (--upload-site).</summary>
    private async Task StartAsync()
    {
        if (App.StartSend is { } send)
        {
            // ConnectAsync selects the tab it connected before returning true, so Current is the
            // tab that was just connected.
            if (await ConnectAsync(send.Site) && Current.Session is { } session)
            {
                // send.Target takes priority over the session's start folder. No remote-name check
                // is passed, so BuildUploads treats every folder name as free.
                var items = BuildUploads(session, send.Paths, send.Target ?? session.CurrentPath).Select(x => x.Item).ToList();
                Enqueue(items);
            }
        }
        else if (App.StartUrl is { } url)
        {
            // A saved site with the same address is used when one exists, so its stored settings
            // apply; otherwise a temporary site is built from the link.
            var site = SafeUrl.FindSite(App.Sites.Root.AllSites(), url) ?? SafeUrl.QuickSite(url);
            await ConnectAsync(site, url.Path);
        }
        else if (App.Settings.Startup == StartupAction.ShowSiteManager)
            OpenSiteManager(null);
    }

    // ───────────────────────────── members other windows call ─────────────────────────────

    /// <summary>The Shortcuts id of a window command (FKeyStrip labels its keys with it).</summary>
    public static string IdFor(ICommand cmd) => (cmd as RoutedCommand)?.Name ?? "";

    /// <summary>
    /// Reads a FileZilla sitemanager.xml into an import batch for ImportPreviewWindow, marked
    /// against the sites already in <paramref name="root"/>.
    /// </summary>
    public static ImportBatch PrepareFileZillaImport(string file, SiteFolder root)
    {
        // Parsing, duplicate marking and trust resolution run in this order, and the last two
        // compare against root as it stands at call time.
        var batch = FileZillaImporter.ParseFile(file);
        ExternalImport.MarkDuplicates(batch, root);
        ExternalImport.ResolveTrust(batch, root, App.Settings);
        return batch;
    }

    /// <summary>The open connections as a named workspace (WorkspaceWindow).</summary>
    public Workspace CaptureWorkspace(string name)
    {
        // Only connected tabs are saved. ActiveIndex is the current tab's position among them;
        // when the current tab is not connected, IndexOf gives -1 and Math.Max turns it into 0.
        var open = _tabs.Where(t => t.Session != null).ToList();
        return new Workspace
        {
            Name = name,
            Tabs = open.Select(t => new WorkspaceTab
            {
                SiteId = t.Session!.Site.Id,
                SiteName = t.Session.DisplayName,
                RemotePath = t.Session.CurrentPath,
                LocalPath = t.LocalPath,
            }).ToList(),
            ActiveIndex = Math.Max(0, open.IndexOf(Current)),
        };
    }

    /// <summary>Opens a tab for each saved tab whose site still exists.</summary>
    public async Task<(int opened, int missing, int failed)> RestoreWorkspaceAsync(Workspace ws)
    {
        int opened = 0, missing = 0, failed = 0;
        var sites = App.Sites.Root.AllSites().ToList();
        // Collects, in ws.Tabs order, only the tabs that connected. ActiveIndex is then looked up
        // in this list.
        var tabs = new List<SessionTab>();
        foreach (var wt in ws.Tabs)
        {
            var site = sites.FirstOrDefault(s => s.Id == wt.SiteId);
            if (site == null) { missing++; continue; }
            // ConnectAsync opens a new tab when the current one is connected and leaves it
            // selected, so Current here is the tab just opened.
            if (await ConnectAsync(site, wt.RemotePath, wt.LocalPath)) { opened++; tabs.Add(Current); }
            else failed++;
        }
        // When the index is out of range, the last tab opened stays selected.
        if (ws.ActiveIndex >= 0 && ws.ActiveIndex < tabs.Count) Tabs.SelectedItem = tabs[ws.ActiveIndex].Item;
        return (opened, missing, failed);
    }

    /// <summary>Runs a scheduled task now ("Şimdi çalıştır").</summary>
    public void RunTaskNow(ScheduledTask t) => _ = Scheduler.RunNowAsync(t);

    /// <summary>After Options: panes, sidebar and the window's own settings follow the new
    /// settings and theme.</summary>
    public void RefreshPanesForTheme()
    {
        // Local folders are listed again so hidden-file and appearance settings take effect; push:
        // false leaves the history untouched. Remote panes are not listed again.
        foreach (var t in _tabs)
        {
            t.Local.ApplyAppearance();
            t.Remote.ApplyAppearance();
            // Only connected tabs have their remote filter read again from the site.
            if (t.Session != null) t.Remote.SavedFilter = PaneFilter.SavedSpecFor(t.Session.Site);
            LoadLocal(t, t.LocalPath, push: false);
        }
        Sidebar.Reload();
        ApplyWindowSettings();
    }

    /// <summary>Rebuilds the window key bindings from the shortcut table (scheme + overrides),
    /// the gesture texts of the menus and the function-key strip.</summary>
    public void ApplyShortcuts()
    {
        // The current table is the scheme with the user's overrides, as the summary says, and it
        // is read afresh on each call.
        var table = Shortcuts.CurrentTable();
        // Removes every window binding, then binds only the commands whose table entry parses. A
        // command with no key or with an unreadable gesture ends up unbound.
        InputBindings.Clear();
        foreach (var (id, cmd) in _commands)
            if (table.TryGetValue(id, out var g) && Gesture.TryParse(g, out var ge))
                InputBindings.Add(new KeyBinding(cmd, ge.Key, ge.Modifiers));
        // A menu item whose command has no table entry shows an empty gesture text.
        foreach (var mi in _commandItems)
            mi.InputGestureText = table.GetValueOrDefault(IdFor(mi.Command), "");
        FKeys.Rebuild();
    }

    // ───────────────────────────── commands and menus ─────────────────────────────

    /// <summary>One routed command per window-scoped shortcut; its Name is the Shortcuts id.</summary>
    private void BuildCommands()
    {
        // Only window-scoped shortcuts become commands. Pane-scoped ones are run through
        // PaneControl.RunPaneAction instead, as PaneMenu does.
        foreach (var d in Shortcuts.All.Where(Shortcuts.IsWindow))
        {
            // The command's Name is the shortcut id, which IdFor reads back for menus and the
            // function-key strip.
            var cmd = new RoutedUICommand(L10n.T(d.Title), d.Id, typeof(MainWindow));
            _commands[d.Id] = cmd;
            // Guard turns any exception from the command into a logged failure instead of letting
            // it propagate.
            CommandBindings.Add(new CommandBinding(cmd, (_, _) => Guard(() => RunCommand(d.Id))));
        }
    }

    private void RunCommand(string id)
    {
        // Read once, so every case acts on the tab that was current when the command fired.
        var t = Current;
        switch (id)
        {
            case Shortcuts.SiteManager: OpenSiteManager(null); break;
            case Shortcuts.QuickConnect: QuickUrl.Focus(); break;
            case Shortcuts.Disconnect: _ = DisconnectAsync(t); break;
            // Wraps around: with 3 tabs, index 2 goes to (2 + 1) % 3 = 0.
            case Shortcuts.NextTab: Tabs.SelectedIndex = (Tabs.SelectedIndex + 1) % Tabs.Items.Count; break;
            // Count is added before the modulo so the result never goes negative: with 3 tabs,
            // index 0 gives (0 + 3 - 1) % 3 = 2.
            case Shortcuts.PrevTab: Tabs.SelectedIndex = (Tabs.SelectedIndex + Tabs.Items.Count - 1) % Tabs.Items.Count; break;
            case Shortcuts.CloseTab: _ = CloseTabAsync(t); break;
            case Shortcuts.Exit: Close(); break;
            // Refresh and history act on whichever side of the current tab the active pane is.
            case Shortcuts.Refresh: Refresh(t, ActivePane.IsRemote); break;
            case Shortcuts.NavBack: GoHistory(t, ActivePane.IsRemote, back: true); break;
            case Shortcuts.NavForward: GoHistory(t, ActivePane.IsRemote, back: false); break;
            case Shortcuts.Properties: ShowProperties(t); break;
            case Shortcuts.Mask: SelectByMask(); break;
            case Shortcuts.Compare: ComparePanes(t); break;
            case Shortcuts.Find: FindFiles(t); break;
            case Shortcuts.Sync: SyncFolders(t); break;
            case Shortcuts.Scripts: Open(new ScriptWindow()); break;
            case Shortcuts.ToggleSites:
                // The sidebar flag is saved right away, unlike the log toggle below, which holds
                // only for this run.
                App.Settings.ShowSitesSidebar = !App.Settings.ShowSitesSidebar;
                ApplyWindowSettings();
                App.Settings.Save();
                break;
            case Shortcuts.ToggleLog:
                _logHidden = !_logHidden;
                ApplyWindowSettings();
                break;
            case Shortcuts.ShortcutsHelp: ShowShortcutHelp(); break;
        }
    }

    /// <summary>
    /// The eight top menus. Each item opens a window that nothing else opens, or runs one of the
    /// shortcut commands (header and key from the shortcut table).
    /// </summary>
    private void BuildMenus()
    {
        // MenuRooms.Menus supplies the top-menu keys in order, and indexes 0 to 7 are used below.
        var m = MenuRooms.Menus;
        // A null entry becomes a separator (see TopMenu). The share and panel-import windows are
        // modal, so Sidebar.Reload runs after they close and picks up any sites they added.
        TopMenu(m[0],
            Cmd(Shortcuts.SiteManager),
            Item("Bağlantı _sihirbazı…", ConnectionWizard),
            Cmd(Shortcuts.QuickConnect),
            Cmd(Shortcuts.Disconnect),
            Cmd(Shortcuts.CloseTab),
            null,
            Item("Çalışma _alanları…", () => Modal(new WorkspaceWindow(this))),
            Item("Siteleri _paylaş…", () => { Modal(new ShareWindow(Current.Session?.Site, Log)); Sidebar.Reload(); }),
            Item("Panelden siteleri al…", () => { Modal(new PanelImportWindow(Log)); Sidebar.Reload(); }),
            Item("FileZilla'dan içe aktar…", () => SiteManagerWindow.RunFileZillaImportDialog(this, () => Sidebar.Reload())),
            null,
            Cmd(Shortcuts.Exit));
        // Every entry here is a shortcut command, so these items show their keys from the table.
        TopMenu(m[1],
            Cmd(Shortcuts.Mask),
            Cmd(Shortcuts.Compare),
            Cmd(Shortcuts.Find),
            null,
            Cmd(Shortcuts.Properties));
        // The two toggles flip settings through RunCommand and then relayout through
        // ApplyWindowSettings.
        TopMenu(m[2],
            Cmd(Shortcuts.Refresh),
            Cmd(Shortcuts.NavBack),
            Cmd(Shortcuts.NavForward),
            null,
            Cmd(Shortcuts.ToggleSites),
            Cmd(Shortcuts.ToggleLog),
            null,
            Cmd(Shortcuts.NextTab),
            Cmd(Shortcuts.PrevTab));
        // Tools that need a connection go through WithSession, which shows a notice when the
        // current tab has none. The recycle-bin and publish windows are modal so the remote pane
        // can be refreshed after them.
        TopMenu(m[3],
            Cmd(Shortcuts.Sync),
            Item("_Disk kullanımı…", () => WithSession(s => Open(new DiskUsageWindow(s, s.CurrentPath)))),
            Item("_Yinelenen dosyalar…", () => WithSession(s => Open(new DuplicateWindow(s, s.CurrentPath)))),
            Item("Sunucu _çöp kutusu…", () => WithSession(s => { Modal(new RecycleBinWindow(s)); Refresh(Current, true); })),
            Item("Sağlık ve güvenlik _taraması…", () => WithSession(s => Open(new ScanWindow(s, s.CurrentPath, Log)))),
            Item("Güvenli _yayın…", () => WithSession(s => { Modal(new PublishWindow(s, Current.LocalPath, s.CurrentPath, Log)); Refresh(Current, true); })),
            Item("_Farkları göster…", () => _ = DiffAsync(Current)),
            null,
            Item("_Taşıma…", () => Open(new MigrateWindow(Current.Session?.Site, Current.Session?.CurrentPath ?? "/", Log))),
            Item("_Kasa…", () => Open(new VaultWindow(Current.Session?.Site, Current.LocalPath, Log))));
        // These windows open without a connection. The verify window gets the local selection and
        // the remote folder, or '/' when not connected.
        TopMenu(m[4],
            Item("_Bağlantı testi…", () => Open(new ConnectionTestWindow())),
            Item("_Dağıt…", Distribute),
            Item("Sitelerde _doğrula…", () => Open(new FleetVerifyWindow(Current.Local.SelectedRows.Select(r => r.FullPath).ToList(), Current.Session?.CurrentPath ?? "/"))),
            Item("Filo _sağlık raporu…", () => Open(new FleetHealthWindow())),
            Item("Çok sitede _bul/değiştir…", () => Open(new FindReplaceWindow())),
            Item("Sunucu _kokpiti…", () => Open(new CockpitWindow(Log))));
        // The scheduled-task window is modal; the history window is modeless and can stay open.
        TopMenu(m[5],
            Item("Aktarım _geçmişi…", () => Open(new HistoryWindow())),
            Item("_Zamanlanmış görevler…", () => Modal(new ScheduledTasksWindow())),
            null,
            Item("Kuyruğu _içe aktar…", ImportQueue),
            Item("Kuyruğu _dışa aktar…", ExportQueue));
        // Options is modal. Its changes reach this window through RefreshPanesForTheme and
        // ApplyShortcuts, which are called from outside this class.
        TopMenu(m[6],
            Cmd(Shortcuts.Scripts),
            Item("_OpenPGP…", () => Open(new PgpWindow())),
            null,
            Item("_Seçenekler…", () => Modal(new GlobalOptionsWindow())));
        // The help command uses ShowShortcutHelp, so its text follows the user's key table.
        TopMenu(m[7],
            Cmd(Shortcuts.ShortcutsHelp),
            Item("_Hakkında…", () => Modal(new AboutWindow())));
        // Attached once, after all top menus exist.
        MenuLayout.Attach(MainMenu);
    }

    /// <summary>
    /// The key is translated for the header and also passed to MenuLayout unchanged.
    /// </summary>
    private void TopMenu(string key, params MenuItem?[] items)
    {
        var top = new MenuItem { Header = L10n.T(key) };
        foreach (var i in items) top.Items.Add(i is null ? new Separator() : i);
        MainMenu.Items.Add(top);
        MenuLayout.AttachTop(top, key);
    }

    /// <summary>
    /// Shortcuts.Get has to know every id passed in; an unknown id throws at the null-forgiving
    /// access during BuildMenus. The item is recorded so ApplyShortcuts can set its gesture text
    /// later.
    /// </summary>
    private MenuItem Cmd(string id)
    {
        var mi = new MenuItem { Header = L10n.T(Shortcuts.Get(id)!.LongLabel), Command = _commands[id] };
        _commandItems.Add(mi);
        return mi;
    }

    /// <summary>
    /// Plain items have no command and so no gesture text; their actions run under Guard.
    /// </summary>
    private MenuItem Item(string header, Action run)
    {
        var mi = new MenuItem { Header = L10n.T(header) };
        mi.Click += (_, _) => Guard(run);
        return mi;
    }

    /// <summary>The pane actions of the shortcut table as the file list's context menu.</summary>
    private ContextMenu PaneMenu(PaneControl pane)
    {
        // Built per pane, so each side's menu keeps its own close over that pane.
        var cm = new ContextMenu();
        foreach (var d in Shortcuts.All.Where(Shortcuts.IsPane))
        {
            // Compress-upload works on local files only.
            if (d.Id == Shortcuts.CompressUpload && pane.IsRemote) continue;
            // Tag holds the id so the Opened handler below can look up its current gesture.
            var mi = new MenuItem { Header = L10n.T(d.LongLabel), Tag = d.Id };
            // Pane actions go straight to the pane instead of through a routed command.
            mi.Click += (_, _) => pane.RunPaneAction(d.Id);
            cm.Items.Add(mi);
        }
        cm.Items.Add(new Separator());
        // Properties is a window command, so it is added with its routed command and runs through
        // RunCommand on the active pane.
        cm.Items.Add(new MenuItem { Header = L10n.T(Shortcuts.Get(Shortcuts.Properties)!.LongLabel), Command = _commands[Shortcuts.Properties], Tag = Shortcuts.Properties });
        // Gestures are read each time the menu opens, so a changed shortcut table shows without
        // rebuilding the menu.
        cm.Opened += (_, _) =>
        {
            var table = Shortcuts.CurrentTable();
            foreach (var mi in cm.Items.OfType<MenuItem>())
                if (mi.Tag is string id) mi.InputGestureText = table.GetValueOrDefault(id, "");
        };
        // Attached after all items are added.
        MenuLayout.Attach(cm);
        return cm;
    }

    /// <summary>A window-level function key that belongs to a pane goes to the active pane
    /// when focus is outside the file lists (inside, the list handles it).</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // With Alt held, WPF reports the real key in SystemKey; F10 also arrives as Key.System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // All four must hold: no modifier, a pane function key, focus outside both file lists, and
        // no window binding claiming the bare key. Only then does the active pane get the key, and
        // it is marked handled only if the pane ran something.
        if (Keyboard.Modifiers == ModifierKeys.None && PaneControl.FunctionKeys.Contains(key)
            && FocusedListPane() == null
            && !InputBindings.OfType<KeyBinding>().Any(b => b.Key == key && b.Modifiers == ModifierKeys.None)
            && ActivePane.RunFunctionKey(key))
        {
            // Stops the key here so it does not also reach the window's own bindings.
            e.Handled = true;
            return;
        }
        // Any other key follows normal WPF routing.
        base.OnPreviewKeyDown(e);
    }

    // ───────────────────────────── windows ─────────────────────────────

    private void Open(Window w)
    {
        // The owner keeps the window above the main window, and WPF closes owned windows when
        // their owner closes.
        w.Owner = this;
        w.Show();
    }

    private bool? Modal(Window w)
    {
        w.Owner = this;
        // Returns the dialog result. Callers compare it with true, so null counts as cancel.
        return w.ShowDialog();
    }

    private void OpenSiteManager(Site? preselect)
    {
        var w = new SiteManagerWindow(preselect);
        // The sidebar is reloaded after the dialog whether or not anything changed. A site picked
        // for connection is connected only once the dialog has closed.
        Modal(w);
        Sidebar.Reload();
        if (w.SiteToConnect is { } site) _ = ConnectAsync(site);
    }

    private void ConnectionWizard()
    {
        var w = new ConnectionWizardWindow();
        Modal(w);
        // Nothing was saved, so there is no reload and no connection.
        if (w.SavedSite is not { } site) return;
        Sidebar.Reload();
        // Connects only when the wizard asked for it; a saved site is shown in the sidebar either
        // way.
        if (w.ConnectRequested) _ = ConnectAsync(site);
    }

    private void WithSession(Action<Session> run)
    {
        // Acts on the current tab's session at call time.
        if (Current.Session is { } s) run(s);
        else NotConnected();
    }

    private void NotConnected() =>
        GalnozoMessage.Show(this, L10n.T("Önce bir siteye bağlanın."), "obnoTra", MessageBoxButton.OK, MessageBoxImage.Information);

    private void Distribute()
    {
        // Only files count: selected folders are ignored. The selection comes from the current
        // tab's local pane, whichever pane is active.
        var files = Current.Local.SelectedRows.Where(r => !r.IsDirectory).Select(r => r.FullPath).ToList();
        if (files.Count == 0)
        {
            GalnozoMessage.Show(this, L10n.T("Yerel panelde dağıtılacak dosyaları seçin."), L10n.T("Dağıt"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Modal(new DistributeWindow(files));
    }

    private void FindFiles(SessionTab t)
    {
        // t.Session may be null. The navigation callbacks stay bound to this tab, not to whatever
        // tab is current when they fire.
        var w = new FindFilesWindow(t.Session, t.LocalPath);
        w.NavigateLocal += p => LoadLocal(t, p);
        w.NavigateRemote += p => _ = LoadRemoteAsync(t, p);
        Open(w);
    }

    private void SyncFolders(SessionTab t) => WithSession(s =>
    {
        // Both sides are refreshed after the modal closes because a sync can change either one.
        Modal(new SyncWindow(s, t.LocalPath, s.CurrentPath));
        Refresh(t, false);
        Refresh(t, true);
    });

    private void ShowProperties(SessionTab t)
    {
        var pane = ActivePane;
        // The '..' row and an empty selection do nothing.
        if (pane.SelectedRow is not { IsParent: false } row) return;
        // A local row gets no session.
        Modal(new PropertiesWindow(row, pane.IsRemote ? t.Session : null));
        // Refreshed even when the dialog is cancelled.
        Refresh(t, pane.IsRemote);
    }

    private void SelectByMask()
    {
        // Cancelling or blank input selects nothing and leaves the status text alone.
        var mask = InputDialog.Ask(this, L10n.T("Maskeyle seç"), L10n.T("Maske:"), "*.*");
        if (string.IsNullOrWhiteSpace(mask)) return;
        var n = ActivePane.SelectByMask(mask);
        StatusText.Text = string.Format(L10n.T("{0} öğe seçildi."), n);
    }

    /// <summary>
    /// Marks each row against the other pane (the panel compare rule, Settings.PanelCompareMode)
    /// and selects what differs: missing, different or newer on that side.
    /// </summary>
    private void ComparePanes(SessionTab t)
    {
        // The panel compare mode is resolved once and shared by both passes.
        var mode = SyncCompare.ForPanel(App.Settings.PanelCompareMode);
        // Each side is marked against the other, so a file present only in the remote pane is
        // OnlyHere on the remote side and absent from the local rows.
        Mark(t.Local.Rows, t.Remote.Rows);
        Mark(t.Remote.Rows, t.Local.Rows);
        // Rows in any of these three states are selected; identical rows, and rows older than
        // their partner, stay unselected.
        var states = new[] { CompareState.OnlyHere, CompareState.Different, CompareState.NewerHere };
        // The count in the status bar adds both panes' selections.
        var n = t.Local.SelectByCompare(states) + t.Remote.SelectByCompare(states);
        StatusText.Text = string.Format(L10n.T("{0} farklı öğe seçildi."), n);

        void Mark(IEnumerable<FileRow> here, IEnumerable<FileRow> there)
        {
            // Names match without regard to case, and TryAdd keeps the first of two names that
            // differ only in case.
            var other = new Dictionary<string, FileRow>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in there) if (!r.IsParent) other.TryAdd(r.Name, r);
            foreach (var r in here)
            {
                if (r.IsParent) continue;
                other.TryGetValue(r.Name, out var o);
                // A pair counts as folders when either side is a folder. A missing partner passes
                // size -1 and a null date.
                r.Compare = SyncCompare.PanelState(mode, o != null, r.IsDirectory || o?.IsDirectory == true,
                    r.Size, r.Modified, o?.Size ?? -1, o?.Modified);
            }
        }
    }

    /// <summary>The selected local file against the selected remote file, line by line.</summary>
    private async Task DiffAsync(SessionTab t)
    {
        if (t.Session is not { } s) { NotConnected(); return; }
        // Both a local file and a remote file have to be selected, and the remote row also needs
        // its RemoteEntry.
        if (t.Local.SelectedRow is not { IsDirectory: false, IsParent: false } left
            || t.Remote.SelectedRow is not { IsDirectory: false, IsParent: false, Remote: { } entry })
        {
            GalnozoMessage.Show(this, L10n.T("Karşılaştırmak için yerel ve uzak panelde birer dosya seçin."), L10n.T("Karşılaştır"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Reads at most 4 * 1024 * 1024 = 4,194,304 bytes; the code below treats a null result as
        // a file over that limit.
        var bytes = await RemoteRead.AllBytesAsync(s.Client, entry.FullPath, 4 * 1024 * 1024, s.Cts.Token);
        if (bytes == null)
        {
            GalnozoMessage.Show(this, L10n.T("Uzak dosya karşılaştırmak için çok büyük."), L10n.T("Karşılaştır"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // Both sides are turned to '\n' endings before splitting so CRLF and LF files line up. The
        // remote bytes are decoded as UTF-8, while ReadAllTextAsync detects a byte-order mark on
        // the local file.
        var right = System.Text.Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Split('\n');
        // A trailing newline leaves an empty last line, on each side alike.
        var leftLines = (await File.ReadAllTextAsync(left.FullPath)).Replace("\r\n", "\n").Split('\n');
        // The right-hand title is site:path so the two sides can be told apart.
        Open(new DiffWindow(left.FullPath, leftLines, s.DisplayName + ":" + entry.FullPath, right));
    }

    /// <summary>F1: the shortcut list, in the keys the user's table really assigns.</summary>
    private void ShowShortcutHelp()
    {
        // Builds a list of default keys, leaving out shortcuts without one. RewriteHelpText then
        // rewrites it against the user's current table.
        var help = string.Join("\n", Shortcuts.All.Where(d => d.Default != "").Select(d => d.Default + "\t" + L10n.T(d.Title)));
        // L10n.T is passed in so the rewrite can translate the texts it adds.
        var text = Shortcuts.RewriteHelpText(help, L10n.T("Diğer kısayollar"), L10n.T, Shortcuts.CurrentTable());
        GalnozoMessage.Show(this, text, L10n.T("Klavye kısayolları"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ───────────────────────────── transfer queue ─────────────────────────────

    private void Enqueue(List<TransferItem> items)
    {
        // An empty list neither touches the queue nor writes a log line.
        if (items.Count == 0) return;
        App.Queue.EnqueueRange(items);
        // Logs how many were handed to the queue, not how many later succeed.
        Log(LogLevel.Info, string.Format(L10n.T("{0} aktarım kuyruğa eklendi."), items.Count));
    }

    private void UpdateQueueStatus()
    {
        int count, waiting;
        // Counted under the queue's lock because workers change the items; the waiting count
        // includes items already transferring.
        lock (App.Queue.SyncRoot)
        {
            count = App.Queue.Items.Count;
            waiting = App.Queue.Items.Count(i => i.Status is TransferStatus.Bekliyor or TransferStatus.Aktarılıyor);
        }
        // Status reads waiting first, then the total, including finished items.
        QueueStatus.Text = string.Format(L10n.T("Kuyruk: {0} bekliyor, {1} toplam"), waiting, count);
    }

    /// <summary>The queue grid's menu: cancel (asked first with ConfirmQueueCancel), clear the
    /// finished items, pause and resume.</summary>
    private ContextMenu QueueMenu()
    {
        // The pause item's header depends on the queue state, so it is built separately and reset
        // every time the menu opens.
        var pause = new MenuItem();
        var cm = new ContextMenu
        {
            Items =
            {
                Item("Seçilenleri _iptal et", () =>
                {
                    var sel = QueueGrid.SelectedItems.OfType<TransferItem>().ToList();
                    // Confirmation is asked only when something is selected.
                    if (sel.Count > 0 && ConfirmCancel()) foreach (var i in sel) App.Queue.Cancel(i);
                }),
                Item("_Tümünü iptal et", () => { if (ConfirmCancel()) App.Queue.CancelAll(); }),
                Item("Tamamlananları _temizle", App.Queue.ClearFinished),
                new Separator(),
                pause,
            },
        };
        // The one item toggles: it resumes a paused queue and pauses a running one.
        pause.Click += (_, _) => Guard(() => { if (App.Queue.Paused) App.Queue.Resume(); else App.Queue.Pause(); });
        cm.Opened += (_, _) => pause.Header = L10n.T(App.Queue.Paused ? "Kuyruğu _sürdür" : "Kuyruğu _duraklat");
        MenuLayout.Attach(cm);
        return cm;

        // With ConfirmQueueCancel off, this returns true without asking.
        bool ConfirmCancel() => !App.Settings.ConfirmQueueCancel
            || GalnozoMessage.Show(this, L10n.T("Aktarımlar iptal edilsin mi?"), L10n.T("Kuyruk"),
                   MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>The queue ran dry: a notice, or the countdown before sleep, shutdown or exit.</summary>
    private void QueueDrained(AfterTransfersAction action, string summary)
    {
        // The summary is always logged, whatever the after-transfers action.
        Log(LogLevel.Info, summary);
        UpdateQueueStatus();
        if (action == AfterTransfersAction.Notify)
            GalnozoMessage.Show(this, summary, L10n.T("Aktarımlar tamamlandı"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Only actions that need a countdown go on, and only when the countdown window returns
        // true.
        if (!AfterTransfers.NeedsCountdown(action) || Modal(new CountdownWindow(action, summary)) != true) return;
        // Exit goes through Close, so OnClosing still asks and flushes before the window goes.
        if (action == AfterTransfersAction.ExitApp) { Close(); return; }
        // Failures of the sleep or shutdown step are reported, not thrown.
        try { AfterTransfers.Execute(action); }
        catch (Exception ex) { Fail(AfterTransfers.Label(action), ex); }
    }

    /// <summary>Kuyruk → Kuyruğu içe aktar: a queue-exchange file; sites are matched by id or
    /// unique name, and every problem is logged.</summary>
    private void ImportQueue()
    {
        var dlg = new OpenFileDialog { Filter = L10n.T("Kuyruk dosyası|*.json|Tümü|*.*") };
        if (dlg.ShowDialog(this) != true) return;
        // The size is checked before reading, so a file over the limit is never loaded.
        if (new FileInfo(dlg.FileName).Length > QueueExchange.MaxFileBytes)
        {
            GalnozoMessage.Show(this, L10n.T("Dosya çok büyük: ") + dlg.FileName, L10n.T("Kuyruğu içe aktar"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A parse failure propagates to Guard, which wraps this menu action.
        var result = QueueExchangeApp.BuildImport(QueueExchange.Parse(File.ReadAllText(dlg.FileName)), App.Sites);
        // Each warning gets its own log line; the message box shows only how many there were.
        foreach (var w in result.Warnings) Log(LogLevel.Warn, w);
        Enqueue(result.Items);
        GalnozoMessage.Show(this, string.Format(L10n.T("{0} iş kuyruğa eklendi, {1} uyarı (günlükte)."), result.Items.Count, result.Warnings.Count),
            L10n.T("Kuyruğu içe aktar"), MessageBoxButton.OK, result.Warnings.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>Kuyruk → Kuyruğu dışa aktar: waiting, cancelled and failed items.</summary>
    private void ExportQueue()
    {
        List<QueueExchange.Job> jobs;
        // Jobs are copied under the lock before the save dialog opens, so the file holds the queue
        // as it was when the command ran.
        lock (App.Queue.SyncRoot) jobs = QueueExchangeApp.ExportJobs(App.Queue.Items);
        var dlg = new SaveFileDialog { Filter = L10n.T("Kuyruk dosyası|*.json"), FileName = "obnotra-kuyruk.json" };
        if (dlg.ShowDialog(this) != true) return;
        // The current overwrite setting is written along with the jobs.
        File.WriteAllText(dlg.FileName, QueueExchange.Serialize(jobs, QueueExchange.OverwriteToken(App.Settings.Overwrite)));
        StatusText.Text = string.Format(L10n.T("{0} iş dışa aktarıldı: {1}"), jobs.Count, dlg.FileName);
    }

    // ───────────────────────────── log ─────────────────────────────

    /// <summary>The transfer log: any thread may write; lines go to the bottom panel (and to the
    /// day's log file when LogToFile is on).</summary>
    private void Log(LogLevel level, string text)
    {
        // From another thread the call is re-posted to the dispatcher and returns at once, so
        // lines keep their posting order but show up later.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(() => Log(level, text)); return; }
        var s = App.Settings;
        if (s.LogToFile)
        {
            // An unusable log folder is reported once; the lines then go to the default folder.
            var problem = LogFiles.DirProblem(s);
            // The file line always carries a full date and time, whatever LogTimestamps says.
            LogFiles.Append(s, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {text}");
            if (problem != null) Log(LogLevel.Warn, problem);
        }
        // Errors also reach the status bar, even while the log panel is hidden.
        if (level == LogLevel.Error) StatusText.Text = text;
        // Command and response lines are hidden only from the panel; they were already written to
        // the file above.
        if (!s.LogShowCommands && level is LogLevel.Command or LogLevel.Response) return;
        // Levels without a colour use the window foreground. The trim below keeps at least 100
        // lines: with LogMaxLines = 50, Math.Max(100, 50) keeps 100, and the oldest lines go
        // first.
        _log.Add(new LogLine((s.LogTimestamps ? DateTime.Now.ToString("HH:mm:ss ") : "") + text,
            _logBrushes.GetValueOrDefault(level) ?? Foreground));
        while (_log.Count > Math.Max(100, s.LogMaxLines)) _log.RemoveAt(0);
        // Scrolls to the newest line each time one is added.
        LogList.ScrollIntoView(_log[^1]);
    }

    private void Fail(string what, Exception ex)
    {
        // Both the log and the dialog show the text from SessionSecretMask.UserMessage, not
        // ex.Message.
        var msg = SessionSecretMask.UserMessage(ex);
        Log(LogLevel.Error, what + ": " + msg);
        // The dialog depends on a setting; the log line is written either way.
        if (App.Settings.ShowErrorDialogs)
            GalnozoMessage.Show(this, msg, what, MessageBoxButton.OK, MessageBoxImage.Error);
    }

    /// <summary>Menu and command handlers report what they throw instead of ending the program.</summary>
    private void Guard(Action run)
    {
        // Only synchronous work is covered: an async method started inside returns a task whose
        // exception Guard does not see.
        try { run(); }
        catch (Exception ex) { Fail(L10n.T("İşlem başarısız"), ex); }
    }

    // ───────────────────────────── window settings ─────────────────────────────

    /// <summary>The main-window settings the Options window writes.</summary>
    private void ApplyWindowSettings()
    {
        var s = App.Settings;
        QuickBar.Visibility = s.ShowQuickBar ? Visibility.Visible : Visibility.Collapsed;
        SiteManagerBtn.Visibility = s.ToolbarSiteManagerButton ? Visibility.Visible : Visibility.Collapsed;
        DisconnectBtn.Visibility = s.ToolbarDisconnectButton ? Visibility.Visible : Visibility.Collapsed;
        Sidebar.Visibility = SidebarSplitter.Visibility = s.ShowSitesSidebar ? Visibility.Visible : Visibility.Collapsed;
        // A shown sidebar is at least 80 pixels wide. Hiding sets both columns to 0 so the
        // splitter leaves no gap.
        SidebarColumn.Width = new GridLength(s.ShowSitesSidebar ? Math.Max(80, s.SitesSidebarWidth) : 0);
        SidebarSplitColumn.Width = new GridLength(s.ShowSitesSidebar ? 4 : 0);
        BottomPanel.Visibility = BottomSplitter.Visibility = _logHidden ? Visibility.Collapsed : Visibility.Visible;
        // A shown bottom panel is at least 60 pixels tall.
        BottomRow.Height = new GridLength(_logHidden ? 0 : Math.Max(60, s.BottomPanelHeight));
        BottomSplitRow.Height = new GridLength(_logHidden ? 0 : 4);
        // Applied on every call, so a change in Options shows without a restart.
        QueueGrid.GridLinesVisibility = s.QueueGridLines ? DataGridGridLinesVisibility.All : DataGridGridLinesVisibility.None;

        // The font size is clamped to 8 to 28, so a stored 40 shows as 28.
        LogList.FontSize = Math.Clamp(s.LogFontSize, 8, 28);
        // An empty family follows the MonoFont resource so it changes with the theme; a named
        // family gets monospaced fallbacks appended.
        if (string.IsNullOrWhiteSpace(s.LogFontFamily)) LogList.SetResourceReference(FontFamilyProperty, "MonoFont");
        else LogList.FontFamily = new FontFamily(s.LogFontFamily + ", Cascadia Mono, Consolas");
        // Cleared first, so a colour removed in Options falls back to the theme colour.
        _logBrushes.Clear();
        foreach (var (level, hex) in new[] { (LogLevel.Command, s.LogColorCommand), (LogLevel.Response, s.LogColorResponse),
                                             (LogLevel.Warn, s.LogColorWarn), (LogLevel.Error, s.LogColorError), (LogLevel.Info, s.LogColorInfo) })
            // Blank or unreadable keeps the theme's text colour.
            if (LogAppearance.TryParseColor(hex, out var c)) _logBrushes[level] = new SolidColorBrush(c);
    }

    private void Splitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
        var s = App.Settings;
        // Sizes are saved only for parts that are shown, because a hidden column or row measures
        // 0.
        if (s.ShowSitesSidebar) s.SitesSidebarWidth = SidebarColumn.ActualWidth;
        if (!_logHidden) s.BottomPanelHeight = BottomRow.ActualHeight;
        s.Save();
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        // Second pass, started by the Close call at the end: the window closes.
        if (_closing) { base.OnClosing(e); return; }
        // Asked and flushed asynchronously: the first close is held, the second goes through.
        e.Cancel = true;
        // base sees Cancel already set, so the close stays held while the async work below runs.
        base.OnClosing(e);
        // Declining leaves the window open, since e.Cancel is already true.
        if (App.Settings.ConfirmExitWhileTransferring && App.Queue.Busy
            && GalnozoMessage.Show(this, L10n.T("Aktarımlar sürüyor. Yine de çıkılsın mı?"), "obnoTra",
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Waits up to 30 seconds for the editor to upload pending changes.
        var flushed = await _editor.CloseAndFlushAsync(TimeSpan.FromSeconds(30));
        // A user cancel always keeps the window open; any other incomplete result asks first.
        if (flushed == EditorService.CloseResult.CancelledByUser
            || flushed != EditorService.CloseResult.Completed
               && GalnozoMessage.Show(this, L10n.T("Düzenleyicideki bazı değişiklikler sunucuya yüklenmedi. Yine de çıkılsın mı?"), "obnoTra",
                      MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            // The window stays open, so the editor resumes watching the files it had paused.
            _editor.ResumeExternalWatches();
            return;
        }

        var s = App.Settings;
        s.WindowMaximized = WindowState == WindowState.Maximized;
        // When maximized or minimized, RestoreBounds gives the normal-state size, so a maximized
        // window does not save the screen size.
        var bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
        s.WindowWidth = bounds.Width;
        s.WindowHeight = bounds.Height;
        s.Save();
        // The scheduler stops before sessions are closed.
        Scheduler.Stop();
        foreach (var t in _tabs)
            if (t.Session is { } session) await session.DisposeAsync();
        _editor.Dispose();
        // Set only now, so a close request during the awaits above runs the whole sequence again.
        _closing = true;
        Close();
    }

    // ───────────────────────────── tabs ─────────────────────────────

    private SessionTab Current => (Tabs.SelectedItem as TabItem)?.Tag as SessionTab ?? _tabs[0];

    /// <summary>The pane the user last worked in (of the current tab).</summary>
    private PaneControl ActivePane => _active is { } p && (p == Current.Local || p == Current.Remote) ? p : Current.Local;

    /// <summary>
    /// Null when neither list has keyboard focus; OnPreviewKeyDown uses that to decide whether to
    /// route a function key.
    /// </summary>
    private PaneControl? FocusedListPane() =>
        Current.Local.ListHasKeyboardFocus ? Current.Local : Current.Remote.ListHasKeyboardFocus ? Current.Remote : null;

    private SessionTab NewTab()
    {
        var local = new PaneControl { Title = L10n.T("Yerel"), FrameLabel = L10n.T("Yerel dosyalar") };
        var remote = new PaneControl { Title = L10n.T("Uzak"), FrameLabel = L10n.T("Uzak dosyalar"), IsRemote = true };
        // Three columns: local pane, a 4-pixel splitter, remote pane.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var splitter = new GridSplitter { Width = 4, HorizontalAlignment = HorizontalAlignment.Stretch };
        Grid.SetColumn(splitter, 1);
        Grid.SetColumn(remote, 2);
        grid.Children.Add(local);
        grid.Children.Add(splitter);
        grid.Children.Add(remote);
        var t = new SessionTab { Item = new TabItem { Content = grid }, Local = local, Remote = remote };
        // The TabItem's Tag points back to its SessionTab, which is how Current finds it.
        t.Item.Tag = t;
        Wire(t, local, false);
        Wire(t, remote, true);
        var manage = new Button { Content = L10n.T("Site Yöneticisi…"), Padding = new Thickness(10, 3, 10, 3) };
        manage.Click += (_, _) => OpenSiteManager(null);
        // The remote pane's empty state offers a button that opens the site manager.
        remote.EmptyActions.Children.Add(manage);
        remote.SetDisconnected();
        // Added to both lists before the tab is selected, so Current resolves to it.
        _tabs.Add(t);
        Tabs.Items.Add(t.Item);
        // A new tab becomes current at once, which ConnectAsync relies on when it reads Current.
        Tabs.SelectedItem = t.Item;
        UpdateHeader(t);
        var start = App.Settings.DefaultLocalPath;
        // Falls back to the user profile folder when the default path is empty or missing.
        LoadLocal(t, Directory.Exists(start) ? start : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        return t;
    }

    private static void UpdateHeader(SessionTab t) =>
        t.Item.Header = t.Session?.DisplayName ?? L10n.T("Bağlı değil");

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from lists and combo boxes inside the tabs, so only the tab
        // control's own event is handled.
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;
        FKeys.Rebuild();
        // The status bar shows site:path for a connected tab and is cleared otherwise.
        StatusText.Text = Current.Session is { } s ? s.DisplayName + ":" + s.CurrentPath : "";
    }

    private void Wire(SessionTab t, PaneControl pane, bool remote)
    {
        // Every handler captures this tab and side, not Current, so events act on the tab the pane
        // belongs to.
        pane.NavigateRequested += p => Navigate(t, remote, p);
        pane.RefreshRequested += () => Refresh(t, remote);
        pane.UpRequested += () => _ = UpAsync(t, remote);
        pane.BackRequested += () => GoHistory(t, remote, back: true);
        pane.ForwardRequested += () => GoHistory(t, remote, back: false);
        pane.SwitchPaneRequested += () => (remote ? t.Local : t.Remote).FocusList();
        // Home goes to the remote start folder or to the default local path, not to the last
        // folder visited.
        pane.HomeRequested += () => Navigate(t, remote, remote ? t.RemoteHome : App.Settings.DefaultLocalPath);
        pane.NewFolderRequested += () => _ = NewFolderAsync(t, remote);
        pane.ItemActivated += row => Guard(() => Activate(t, remote, row));
        pane.DeleteRequested += () => _ = DeleteAsync(t, remote);
        pane.RenameRequested += () => _ = RenameAsync(t, remote);
        // Cut only records the rows; nothing moves until PasteAsync.
        pane.CutRequested += () => _cut = (t, remote, pane.SelectedRows.ToList());
        pane.PasteRequested += () => _ = PasteAsync(t, remote);
        pane.TransferRequested += () => _ = TransferAsync(t, remote, pane.SelectedRows);
        pane.ViewRequested += () => Guard(() => View(t, remote));
        pane.EditRequested += () => Guard(() => Edit(t, remote));
        // Compress-upload is wired on the local side only; the advanced filter and drag-out on the
        // remote side only.
        if (!remote) pane.CompressUploadRequested += () => _ = CompressUploadAsync(t);
        pane.DropReceived += e => _ = DropAsync(t, remote, e);
        // Either a selection change or keyboard focus makes this pane the active one.
        pane.SelectionChanged += () => _active = pane;
        pane.GotKeyboardFocus += (_, _) => _active = pane;
        if (remote) pane.AdvancedFilterRequested += () => AdvancedFilter(t);
        // Returning false leaves the drag to the pane. DragOut is tried only when the setting is
        // on and the tab is connected.
        if (remote) pane.ExternalDrag = rows => App.Settings.DragOutToExplorer && t.Session is { } s && DragOut(s, pane, rows);
        // Each pane gets its own context menu, built for its side.
        pane.List.ContextMenu = PaneMenu(pane);
    }

    private async Task CloseTabAsync(SessionTab t)
    {
        // Asks only when a session is open, the setting is on, and the queue has waiting or
        // running items for this site.
        if (t.Session is { } s && App.Settings.ConfirmCloseTabWhileTransferring
            && SiteBusy(s.Site.Id)
            && GalnozoMessage.Show(this, L10n.T("Bu sitenin aktarımları sürüyor. Sekme kapatılsın mı?"), s.DisplayName,
                   MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Disconnecting first cancels the tab's listing and disposes its session before the tab
        // goes.
        await DisconnectAsync(t);
        _tabs.Remove(t);
        Tabs.Items.Remove(t.Item);
        // At least one tab always remains, since Current falls back to _tabs[0].
        if (_tabs.Count == 0) NewTab();
    }

    private static bool SiteBusy(Guid siteId)
    {
        // 'is A or B' is one pattern on i.Status, so the test is a site match and a status of
        // either value. Items are matched by site id, so transfers started from another tab on the
        // same site also count.
        lock (App.Queue.SyncRoot)
            return App.Queue.Items.Any(i => i.Site.Id == siteId && i.Status is TransferStatus.Bekliyor or TransferStatus.Aktarılıyor);
    }

    // ───────────────────────────── connect ─────────────────────────────

    private void SiteManager_Click(object sender, RoutedEventArgs e) => OpenSiteManager(null);

    /// <summary>
    /// Always acts on the current tab.
    /// </summary>
    private void Disconnect_Click(object sender, RoutedEventArgs e) => _ = DisconnectAsync(Current);

    /// <summary>Quick connect: an ftp://, ftps:// or sftp:// link; a saved site with the same
    /// address is used when there is one.</summary>
    private void QuickConnect_Click(object sender, RoutedEventArgs e)
    {
        var text = QuickUrl.Text.Trim();
        // An invalid link is explained, and nothing goes into the history.
        if (!SafeUrl.TryParse(text, out var url, out var why))
        {
            GalnozoMessage.Show(this, SafeUrl.Explain(why), L10n.T("Hızlı bağlan"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The link moves to the front of the history with any duplicate removed, and entries from
        // the 21st onward are cut.
        var history = App.Settings.QuickConnectHistory;
        history.Remove(text);
        history.Insert(0, text);
        if (history.Count > 20) history.RemoveRange(20, history.Count - 20);
        // ItemsSource is set to null first so the combo box reads the same list instance again.
        QuickUrl.ItemsSource = null;
        QuickUrl.ItemsSource = history;
        QuickUrl.Text = text;
        App.Settings.Save();

        var site = SafeUrl.FindSite(App.Sites.Root.AllSites(), url!) ?? SafeUrl.QuickSite(url!);
        // The password box is cleared right after reading. An empty box passes null, so
        // ConnectAsync looks up or asks for a password itself.
        var pass = QuickPass.Password;
        QuickPass.Clear();
        _ = ConnectAsync(site, url!.Path, password: pass.Length > 0 ? pass : null);
    }

    /// <summary>
    /// Opens a session to the site in the current tab (a new tab when the current one is
    /// connected) and lists its start folder. False when it did not connect.
    /// </summary>
    private async Task<bool> ConnectAsync(Site site, string? remotePath = null, string? localPath = null, string? password = null)
    {
        // An explicit password comes first, then one stored for the site, and only then a prompt.
        // Cancelling the prompt gives null and returns false before any tab is touched.
        password ??= FleetSelect.ResolvePassword(site)
            ?? InputDialog.AskPassword(this, L10n.T("Parola"), string.Format(L10n.T("{0} için parola:"), site.Name));
        if (password == null) return false;
        // A connected current tab is left alone and a new tab is used instead.
        var t = Current.Session == null ? Current : NewTab();
        Tabs.SelectedItem = t.Item;
        // The remote pane shows busy while the connection is made.
        t.Remote.SetBusy(true, "Bağlanıyor...");
        Session? session = null;
        try
        {
            session = new Session(site, password);
            session.Client.Log += Log;
            Log(LogLevel.Info, string.Format(L10n.T("{0} sitesine bağlanılıyor..."), session.DisplayName));
            // The server is connected with the session's own token.
            await session.Client.ConnectAsync(session.Cts.Token);
            // Start folder, in order: the caller's path, then the site's, then the server's
            // working directory when StartWithPwd is on, else '/'.
            var start = !string.IsNullOrWhiteSpace(remotePath) ? remotePath
                : !string.IsNullOrWhiteSpace(site.RemotePath) ? site.RemotePath
                : App.Settings.StartWithPwd ? await session.Client.GetWorkingDirectoryAsync(session.Cts.Token) : "/";
            // The session is attached only after the connect and the start folder succeed, so a
            // failure leaves the tab disconnected.
            t.Session = session;
            t.RemoteHome = RemotePath.Normalize(start);
        }
        catch (Exception ex)
        {
            // A half-opened session is disposed. A tab newly opened for this connection stays
            // open, disconnected.
            if (session != null) await session.DisposeAsync();
            t.Remote.SetBusy(false);
            t.Remote.SetDisconnected();
            Fail(string.Format(L10n.T("{0} sitesine bağlanılamadı"), site.Name), ex);
            return false;
        }
        t.Remote.SetBusy(false);
        Sounds.Play(App.Settings, Sounds.Event.Connected);
        UpdateHeader(t);
        // From here the remote pane's title and chip show the site's display name.
        t.Remote.Title = session.DisplayName;
        t.Remote.ChipShowsName = true;
        t.Remote.SavedFilter = PaneFilter.SavedSpecFor(site);
        // History from an earlier connection in this tab does not carry over.
        t.RemoteHistory.Clear();
        // The keep-alive reads LastUse through a closure, so each later listing that updates it
        // counts as use.
        t.LastUse = DateTime.Now;
        // Ends with the session's token.
        _ = KeepAlive.RunAsync(session, () => t.LastUse, Log);
        if (App.Settings.ShowWelcomeMessage && session.Client.ServerBanner is { Length: > 0 } banner)
            GalnozoMessage.Show(this, banner, session.DisplayName, MessageBoxButton.OK, MessageBoxImage.Information);
        // Local folder: the caller's, else the site's. A missing folder keeps the tab's current
        // local folder.
        var local = !string.IsNullOrWhiteSpace(localPath) ? localPath : site.LocalPath;
        if (!string.IsNullOrWhiteSpace(local) && Directory.Exists(local)) LoadLocal(t, local);
        // LoadRemoteAsync reports its own failure, so a failed first listing still ends with true.
        await LoadRemoteAsync(t, t.RemoteHome);
        // Saved sites remember when they were last used; a quick-connect site is not saved.
        if (App.Sites.Root.AllSites().Contains(site))
        {
            // The saved site in the tree gets the date; FindSite returns entries from that tree,
            // so a site found by address counts as saved.
            site.LastConnected = DateTime.Now;
            App.Sites.Save();
        }
        return true;
    }

    private async Task DisconnectAsync(SessionTab t)
    {
        if (t.Session is not { } s) return;
        // The tab is marked disconnected before anything is awaited. Listings in flight see the
        // change through t.Session, and a second call returns early.
        t.Session = null;
        t.Listing?.Cancel();
        t.RemoteHistory.Clear();
        t.Remote.Title = L10n.T("Uzak");
        t.Remote.ChipShowsName = false;
        t.Remote.SavedFilter = null;
        t.Remote.SetDisconnected();
        UpdateHeader(t);
        Log(LogLevel.Info, string.Format(L10n.T("{0} bağlantısı kesildi."), s.DisplayName));
        Sounds.Play(App.Settings, Sounds.Event.Disconnected);
        // Disposed last, after the UI already shows the tab as disconnected.
        await s.DisposeAsync();
    }

    // ───────────────────────────── listing and navigation ─────────────────────────────

    private void Navigate(SessionTab t, bool remote, string path)
    {
        if (remote) _ = LoadRemoteAsync(t, path);
        else LoadLocal(t, path);
    }

    private void Refresh(SessionTab t, bool remote)
    {
        // A remote refresh skips the navigation cache and leaves history as is; without a session
        // it does nothing.
        if (remote) { if (t.Session != null) _ = LoadRemoteAsync(t, t.Session.CurrentPath, useCache: false, push: false); }
        else LoadLocal(t, t.LocalPath, push: false);
    }

    private void GoHistory(SessionTab t, bool remote, bool back)
    {
        var h = remote ? t.RemoteHistory : t.LocalHistory;
        // A null from Back or Forward ends the call without listing anything.
        if ((back ? h.Back() : h.Forward()) is not { } path) return;
        if (remote) _ = LoadRemoteAsync(t, path, push: false);
        else LoadLocal(t, path, push: false);
    }

    private async Task UpAsync(SessionTab t, bool remote)
    {
        if (!remote)
        {
            // At a drive root GetParent gives null and nothing happens.
            if (Directory.GetParent(t.LocalPath) is { } parent) LoadLocal(t, parent.FullName);
            return;
        }
        if (t.Session is not { } s) return;
        // The parent comes from RemoteParent, given the site and current path, not from cutting
        // the path text. A cancelled session is ignored without a message.
        try { await LoadRemoteAsync(t, await RemoteParent.ResolveAsync(s.Client, s.Site, s.CurrentPath, Log, s.Cts.Token)); }
        catch (OperationCanceledException) { }
    }

    private void UpdateNav(SessionTab t)
    {
        // Both panes' back and forward buttons are set, whichever side changed.
        t.Local.SetNavState(t.LocalHistory.CanGoBack, t.LocalHistory.CanGoForward);
        t.Remote.SetNavState(t.RemoteHistory.CanGoBack, t.RemoteHistory.CanGoForward);
    }

    /// <summary>Lists a local folder (hidden files only with ShowHiddenLocal).</summary>
    private void LoadLocal(SessionTab t, string path, bool push = true)
    {
        try
        {
            // GetFullPath makes a relative path absolute against the process's current directory.
            var dir = new DirectoryInfo(Path.GetFullPath(path));
            var rows = new List<FileRow>();
            // A '..' row is added except at a root.
            if (dir.Parent is { } parent)
                rows.Add(new FileRow { Name = "..", FullPath = parent.FullName, IsDirectory = true, IsParent = true });
            foreach (var fi in dir.EnumerateFileSystemInfos())
            {
                // Hidden entries are skipped unless ShowHiddenLocal is on.
                if (!App.Settings.ShowHiddenLocal && fi.Attributes.HasFlag(FileAttributes.Hidden)) continue;
                // Folders get size -1; LinkTarget marks symbolic links and junctions.
                rows.Add(new FileRow
                {
                    Name = fi.Name, FullPath = fi.FullName, IsDirectory = fi is DirectoryInfo,
                    IsLink = fi.LinkTarget != null, Size = fi is FileInfo f ? f.Length : -1, Modified = fi.LastWriteTime,
                });
            }
            // State changes only after the enumeration has finished, so a folder that fails keeps
            // the previous listing and path.
            t.LocalPath = dir.FullName;
            // The session remembers the local folder last used with it.
            if (t.Session != null) t.Session.LocalPathMemory = dir.FullName;
            if (push) t.LocalHistory.Push(dir.FullName);
            t.Local.SetRows(rows, dir.FullName);
            UpdateNav(t);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
        {
            // Only file-system and path errors are caught here; anything else propagates to the
            // caller.
            Fail(L10n.T("Klasör açılamadı"), ex);
        }
    }

    /// <summary>Lists a remote folder, from the session's navigation cache when allowed.</summary>
    private async Task LoadRemoteAsync(SessionTab t, string path, bool useCache = true, bool push = true)
    {
        if (t.Session is not { } s) return;
        // Cancels the listing still running in this tab, so only the newest request fills the
        // pane.
        t.Listing?.Cancel();
        // Linked to the session's token, so disposing the session cancels it too.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(s.Cts.Token);
        t.Listing = cts;
        t.LastUse = DateTime.Now;
        t.Remote.SetBusy(true, "Listeleniyor...");
        try
        {
            var norm = RemotePath.Normalize(path);
            // age is set when the rows came from the cache, and the pane shows it.
            var (list, age) = await NavCacheRegistry.ListForPanelAsync(s.Client, s.NavCache, norm, useCache, cts.Token);
            // The result is dropped when the tab has disconnected or reconnected since, or a newer
            // listing took over.
            if (t.Session != s || cts.IsCancellationRequested) return;
            var rows = new List<FileRow>();
            // The root '/' gets no '..' row.
            if (norm != "/")
                rows.Add(new FileRow { Name = "..", FullPath = RemotePath.Parent(norm), IsDirectory = true, IsParent = true });
            foreach (var e in list)
            {
                // Entries hidden by the site's or the global visibility rules are skipped.
                if (!RemotePanelVisibility.Visible(e, s.Site, App.Settings)) continue;
                // A link counts as a folder when the LinkResolve setting says so for its name.
                rows.Add(new FileRow
                {
                    Name = e.Name, FullPath = e.FullPath, IsLink = e.IsLink,
                    IsDirectory = e.IsDirectory || e.IsLink && Navigation.LinkIsDirectory(App.Settings.LinkResolve, e.Name),
                    Size = e.Size, Modified = e.Modified, Permissions = e.Permissions, Owner = e.Owner, Group = e.Group,
                    Mode = e.Mode, Remote = e,
                });
            }
            // CurrentPath changes only after a successful listing.
            s.CurrentPath = norm;
            if (push) t.RemoteHistory.Push(norm);
            t.Remote.SetRows(rows, norm, age is { } a ? NavCacheRegistry.Describe(a) : null);
            UpdateNav(t);
            // The status bar is updated only when this tab is current.
            if (t == Current) StatusText.Text = s.DisplayName + ":" + norm;
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Fail(string.Format(L10n.T("{0} listelenemedi"), path), ex); }
        finally
        {
            // Only a listing that is still the tab's own clears the busy state; a superseded one
            // leaves that to the newer listing.
            if (t.Listing == cts) { t.Listing = null; t.Remote.SetBusy(false); }
            // Each listing disposes its own source, whether it finished, failed or was superseded.
            cts.Dispose();
        }
    }

    // ───────────────────────────── pane actions ─────────────────────────────

    /// <summary>Double-click / Enter: folders open; files follow Settings.DoubleClick.</summary>
    private void Activate(SessionTab t, bool remote, FileRow row)
    {
        // The '..' row goes up by the same path as the up button.
        if (row.IsParent) { _ = UpAsync(t, remote); return; }
        if (row.IsDirectory) { Navigate(t, remote, row.FullPath); return; }
        // Files follow the double-click setting. The default opens remote files in the editor and
        // local ones with the shell's associated program.
        switch (App.Settings.DoubleClick)
        {
            case DoubleClickAction.Transfer: _ = TransferAsync(t, remote, [row]); break;
            case DoubleClickAction.Preview: View(t, remote); break;
            default:
                if (remote) Edit(t, remote);
                else Process.Start(new ProcessStartInfo(row.FullPath) { UseShellExecute = true });
                break;
        }
    }

    /// <summary>
    /// Null for folders, for '..', and when nothing is selected.
    /// </summary>
    private FileRow? SelectedFile(SessionTab t, bool remote) =>
        (remote ? t.Remote : t.Local).SelectedRow is { IsParent: false, IsDirectory: false } r ? r : null;

    /// <summary>View: remote files in PreviewWindow, local ones in the chosen viewer (or the
    /// system's program).</summary>
    private void View(SessionTab t, bool remote)
    {
        if (SelectedFile(t, remote) is not { } row) return;
        // A remote file needs a session and its RemoteEntry; the preview can pass the file on to
        // the internal editor.
        if (remote && t.Session is { } s && row.Remote is { } entry)
            Open(new PreviewWindow(s, entry, e => _ = _editor.OpenAsync(s, e, external: false)));
        else if (!remote)
        {
            // With no viewer set, the shell opens the file; otherwise the viewer gets the path as
            // one argument.
            var viewer = App.Settings.LocalViewerPath;
            Process.Start(string.IsNullOrWhiteSpace(viewer)
                ? new ProcessStartInfo(row.FullPath) { UseShellExecute = true }
                : new ProcessStartInfo(viewer) { ArgumentList = { row.FullPath } });
        }
    }

    /// <summary>Edit: remote files through EditorService (internal or external editor, saved
    /// back on save); local files in the chosen editor.</summary>
    private void Edit(SessionTab t, bool remote)
    {
        if (SelectedFile(t, remote) is not { } row) return;
        // Local files fall back to the internal editor when External is chosen but no path is set;
        // that editor's save callback just reports success.
        var external = App.Settings.Editor == EditorChoice.External;
        // A remote edit is started without awaiting; EditorService handles the download and the
        // upload on save.
        if (remote && t.Session is { } s && row.Remote is { } entry)
            _ = _editor.OpenAsync(s, entry, external);
        else if (!remote && external && !string.IsNullOrWhiteSpace(App.Settings.ExternalEditorPath))
            Process.Start(new ProcessStartInfo(App.Settings.ExternalEditorPath) { ArgumentList = { row.FullPath } });
        else if (!remote)
            new EditorWindow(row.FullPath, row.FullPath, L10n.T("Yerel"), false, () => Task.FromResult(true)).Show();
    }

    private async Task NewFolderAsync(SessionTab t, bool remote)
    {
        var pane = remote ? t.Remote : t.Local;
        // A remote folder needs a session; a local one does not.
        if (remote && t.Session == null) return;
        // Names in the pane are compared without regard to case, and a taken default name is
        // swapped for a unique one from FolderRules.
        var taken = pane.Rows.Select(r => r.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var initial = L10n.T("Yeni klasör");
        if (taken.Contains(initial)) initial = FolderRules.UniqueName(initial, taken.Contains);
        var name = InputDialog.Ask(this, L10n.T("Yeni klasör"), L10n.T("Klasör adı:"), initial)?.Trim();
        // Cancelling or blank input creates nothing.
        if (string.IsNullOrEmpty(name)) return;
        try
        {
            if (remote)
            {
                var s = t.Session!;
                await s.Client.CreateDirectoryAsync(RemotePath.Combine(s.CurrentPath, name), s.Cts.Token);
                // Relisted without the cache so the new folder shows up.
                await LoadRemoteAsync(t, s.CurrentPath, useCache: false, push: false);
            }
            else
            {
                Directory.CreateDirectory(Path.Combine(t.LocalPath, name));
                LoadLocal(t, t.LocalPath, push: false);
            }
            // The new folder is selected once the listing has finished.
            pane.SelectByName(name);
        }
        catch (Exception ex) { Fail(L10n.T("Klasör oluşturulamadı"), ex); }
    }

    /// <summary>Delete, after the confirmation the settings ask for; remote deletions go to the
    /// site's recycle folder when it has one.</summary>
    private async Task DeleteAsync(SessionTab t, bool remote)
    {
        var rows = (remote ? t.Remote : t.Local).SelectedRows;
        // '&&' binds tighter than '||': the call returns on an empty selection, or on a remote
        // delete without a session.
        if (rows.Count == 0 || remote && t.Session == null) return;
        // Local and remote deletes have separate confirmation settings.
        var confirm = remote ? App.Settings.ConfirmDelete : App.Settings.ConfirmDeleteLocal;
        // A single row is named; several are counted.
        var what = rows.Count == 1 ? rows[0].Name : string.Format(L10n.T("{0} öğe"), rows.Count);
        if (confirm && GalnozoMessage.Show(this, string.Format(L10n.T("{0} silinsin mi?"), what), L10n.T("Sil"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Any failure lists the side again so the pane shows what was removed before the error.
        try
        {
            if (!remote)
            {
                foreach (var r in rows)
                    if (r.IsDirectory) Directory.Delete(r.FullPath, recursive: true);
                    else File.Delete(r.FullPath);
                LoadLocal(t, t.LocalPath, push: false);
                return;
            }
            var s = t.Session!;
            // With the site's recycle folder on, items are moved there instead of deleted.
            if (RecycleConfig.For(s.Site).Enabled)
            {
                // Recycling reports each path; a failure is logged and the other paths still move.
                foreach (var o in await RemoteRecycler.For(s.Client, s.Site, Log).RecycleAsync(rows.Select(r => r.FullPath), s.Cts.Token))
                    if (!o.Moved) Log(LogLevel.Error, o.Path + ": " + o.Error);
            }
            else
            {
                foreach (var r in rows)
                    if (r.IsDirectory) await s.Client.DeleteDirectoryAsync(r.FullPath, s.Cts.Token);
                    else await s.Client.DeleteFileAsync(r.FullPath, s.Cts.Token);
            }
            // Relisted without the cache so removed entries disappear.
            await LoadRemoteAsync(t, s.CurrentPath, useCache: false, push: false);
        }
        catch (Exception ex) { Fail(L10n.T("Silinemedi"), ex); Refresh(t, remote); }
    }

    /// <summary>Rename one item, or several through BatchRenameWindow.</summary>
    private async Task RenameAsync(SessionTab t, bool remote)
    {
        var pane = remote ? t.Remote : t.Local;
        var rows = pane.SelectedRows;
        if (rows.Count == 0 || remote && t.Session == null) return;
        List<(FileRow src, string newName)> renames;
        if (rows.Count == 1)
        {
            var r = rows[0];
            // For files, the name without its extension goes to the dialog as an extra argument;
            // folders pass null.
            var name = InputDialog.Ask(this, L10n.T("Yeniden adlandır"), L10n.T("Yeni ad:"), r.Name,
                r.IsDirectory ? null : Path.GetFileNameWithoutExtension(r.Name))?.Trim();
            // A blank or unchanged name cancels.
            if (string.IsNullOrEmpty(name) || name == r.Name) return;
            renames = [(r, name)];
        }
        else
        {
            var w = new BatchRenameWindow(this, rows, pane.Rows);
            if (w.ShowDialog() != true) return;
            // The batch window returns the full list of old rows and new names.
            renames = w.Renames;
        }
        try
        {
            // Renames run in order and stop at the first failure; those already done stay done.
            foreach (var (src, newName) in renames)
            {
                if (remote)
                    await t.Session!.Client.RenameAsync(src.FullPath, RemotePath.Combine(RemotePath.Parent(src.FullPath), newName), t.Session.Cts.Token);
                else if (src.IsDirectory)
                    Directory.Move(src.FullPath, Path.Combine(Path.GetDirectoryName(src.FullPath)!, newName));
                else
                    File.Move(src.FullPath, Path.Combine(Path.GetDirectoryName(src.FullPath)!, newName));
            }
        }
        catch (Exception ex) { Fail(L10n.T("Yeniden adlandırılamadı"), ex); }
        // Refreshed even after a failure, so the pane matches the disk or server.
        Refresh(t, remote);
        // Reselects the renamed item only for a single rename.
        if (renames.Count == 1) pane.SelectByName(renames[0].newName);
    }

    /// <summary>Paste after cut: moves the cut items into this pane's folder (same side, same
    /// connection).</summary>
    private async Task PasteAsync(SessionTab t, bool remote)
    {
        // Pastes only onto the side it was cut from. For remote rows, both tabs must hold the same
        // Session object.
        if (_cut is not { } cut || cut.Remote != remote || remote && cut.Tab.Session != t.Session) return;
        // The cut is used up before the move, so a failed paste cannot be retried from it.
        _cut = null;
        try
        {
            foreach (var r in cut.Rows)
            {
                if (remote)
                {
                    var s = t.Session!;
                    // A remote move is a rename into the current folder, keeping the name.
                    await s.Client.RenameAsync(r.FullPath, RemotePath.Combine(s.CurrentPath, r.Name), s.Cts.Token);
                }
                else if (r.IsDirectory) Directory.Move(r.FullPath, Path.Combine(t.LocalPath, r.Name));
                else File.Move(r.FullPath, Path.Combine(t.LocalPath, r.Name));
            }
        }
        catch (Exception ex) { Fail(L10n.T("Taşınamadı"), ex); }
        // The source tab is refreshed, and the target tab too when it differs.
        Refresh(cut.Tab, remote);
        if (cut.Tab != t) Refresh(t, remote);
    }

    /// <summary>Transfer to the other side: local rows are uploaded into the remote folder,
    /// remote rows downloaded into the local folder, through App.Queue.</summary>
    private async Task TransferAsync(SessionTab t, bool fromRemote, IReadOnlyList<FileRow> rows)
    {
        // Does nothing without a session or with no rows.
        if (t.Session is not { } s || rows.Count == 0) return;
        try
        {
            // Downloads are planned against the tab's local folder; uploads check names in the
            // remote pane so the folder rule can apply.
            var items = fromRemote
                ? await BuildDownloadsAsync(s, rows, t.LocalPath)
                : BuildUploads(s, rows.Select(r => r.FullPath), s.CurrentPath, RemoteTaken(t)).Select(x => x.Item).ToList();
            Enqueue(items);
        }
        catch (Exception ex) { Fail(L10n.T("Aktarım hazırlanamadı"), ex); }
    }

    /// <summary>Upload items for local files and folders (folders with their whole tree); each
    /// with the local root it was picked from.</summary>
    private static List<(TransferItem Item, string Root)> BuildUploads(Session s, IEnumerable<string> paths, string remoteDir,
        Func<string, bool>? taken = null)
    {
        var list = new List<(TransferItem, string)>();
        foreach (var path in paths)
        {
            // root is the parent of each picked path, so a picked folder keeps its own name in
            // rel: for C:\a\site, root is C:\a and C:\a\site\x.html gives site/x.html.
            var root = Path.GetDirectoryName(Path.GetFullPath(path)) ?? path;
            // A folder adds every file in its tree, and an empty folder adds no items.
            var files = Directory.Exists(path)
                ? Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                : [path];
            foreach (var f in files)
            {
                var fi = new FileInfo(f);
                // Backslashes become '/' because remote paths use '/'.
                var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                // A folder whose name is taken in the remote folder follows Options' folder rule.
                if (FolderRules.TargetRel(rel, App.Settings.OverwriteFolders, taken ?? (_ => false)) is not { } to) continue;
                // A null target from FolderRules skips the file. Each item carries the session's
                // site and password, plus both roots.
                list.Add((new TransferItem
                {
                    Site = s.Site, Password = s.Password, Direction = TransferDirection.Upload,
                    LocalPath = fi.FullName, RemotePath = RemotePath.Combine(remoteDir, to),
                    Size = fi.Length, Modified = fi.LastWriteTime,
                    LocalRoot = root, RemoteRoot = remoteDir, RejectLinksInPath = true,
                }, root));
            }
        }
        // Each pair keeps the local root it came from, and callers that need only the items select
        // them out.
        return list;
    }

    /// <summary>Download items for remote rows; folders are walked by DragPlan, whose guards
    /// refuse unsafe names, links and hostile trees.</summary>
    private async Task<List<TransferItem>> BuildDownloadsAsync(Session s, IReadOnlyList<FileRow> rows, string localDir)
    {
        // Rows without a RemoteEntry are dropped before planning.
        var plan = await DragPlan.BuildAsync(s.Client, rows.Select(r => r.Remote).OfType<RemoteEntry>(), null, null, s.Cts.Token);
        // Each entry the plan skipped is logged as a warning.
        foreach (var skipped in plan.Skipped) Log(LogLevel.Warn, skipped);
        // The local root is pinned once and shared by every item in this batch.
        var pin = LocalRootPin.Capture(localDir, out _);
        var items = new List<TransferItem>();
        // Only files become items; folders come into being through their files' paths.
        foreach (var e in plan.Entries.Where(e => !e.IsDirectory))
        {
            // A folder whose name is taken in the local folder follows Options' folder rule.
            if (FolderRules.TargetRel(e.RelativePath, App.Settings.OverwriteFolders, n => Path.Exists(Path.Combine(localDir, n))) is not { } rel) continue;
            // Each target path is checked against localDir, and a refused one is logged and
            // skipped.
            var local = LocalPathSafety.ValidateDownload(localDir, Path.Combine(localDir, rel), out var why);
            if (local == null) { Log(LogLevel.Warn, e.RemotePath + ": " + why); continue; }
            items.Add(new TransferItem
            {
                Site = s.Site, Password = s.Password, Direction = TransferDirection.Download,
                LocalPath = local, RemotePath = e.RemotePath, Size = e.Size, Modified = e.Modified,
                LocalRoot = localDir, LocalRootPin = pin,
            });
        }
        // Returns an empty list when every entry was skipped, and Enqueue then does nothing.
        return items;
    }

    /// <summary>Compress-upload of the local selection: the plan in CompressUploadWindow; what it
    /// does not send as an archive goes to the normal queue.</summary>
    private async Task CompressUploadAsync(SessionTab t)
    {
        if (t.Session is not { } s || t.Local.SelectedRows.Count == 0) return;
        try
        {
            // No remote-name check is passed here; the plan receives the remote names separately.
            var items = BuildUploads(s, t.Local.SelectedRows.Select(r => r.FullPath), s.CurrentPath);
            var names = t.Remote.Rows.Where(r => !r.IsParent).Select(r => r.Name).ToList();
            var plan = CompressedUpload.CreatePlan(s.Site, App.Settings, s.CurrentPath, items, names, Log);
            var w = new CompressUploadWindow(this, plan, s.Password, Log);
            // Modal; the outcome is read once the window has closed.
            w.ShowDialog();
            switch (w.Outcome)
            {
                // Normal sends everything through the queue. Compressed enqueues only what the
                // archive did not cover, or everything when the result says so.
                case CompressUploadWindow.Choice.Normal:
                    Enqueue(plan.AllItems.ToList());
                    break;
                case CompressUploadWindow.Choice.Compressed when w.Result is { } r:
                    if (!r.Ok && r.Error.Length > 0) Log(LogLevel.Error, r.Error);
                    // LateFallback adds items the archive step gave back after planning.
                    Enqueue(r.FallbackAll ? plan.AllItems.ToList() : plan.Fallback.Concat(r.LateFallback).ToList());
                    break;
            }
            // Relisted whatever the choice, including when the window was just closed.
            await LoadRemoteAsync(t, s.CurrentPath, useCache: false, push: false);
        }
        catch (Exception ex) { Fail(L10n.T("Sıkıştırıp yükleme yapılamadı"), ex); }
    }

    /// <summary>A drop on a pane: rows dragged from the other pane, or files from Explorer onto
    /// the remote pane, are transferred into this pane's folder.</summary>
    private async Task DropAsync(SessionTab t, bool remote, DragEventArgs e)
    {
        if (t.Session is not { } s) return;
        // Rows dragged from a pane come first. Files from the shell count only on the remote pane.
        var payload = DragPayload.From(e.Data);
        var files = payload == null && remote ? e.Data.GetData(DataFormats.FileDrop) as string[] : null;
        // Unknown drag data is ignored.
        if (payload == null && files == null) return;
        if (App.Settings.ConfirmDragDrop && GalnozoMessage.Show(this, L10n.T("Sürüklenen öğeler aktarılsın mı?"), L10n.T("Sürükle bırak"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The direction comes from the payload, not from the pane dropped on.
        if (payload != null) await TransferAsync(t, payload.FromRemote, payload.Rows);
        else Enqueue(BuildUploads(s, files!, s.CurrentPath, RemoteTaken(t)).Select(x => x.Item).ToList());
    }

    /// <summary>Whether a name stands in the remote pane's folder.</summary>
    private static Func<string, bool> RemoteTaken(SessionTab t) => n => t.Remote.Rows.Any(r => !r.IsParent && r.Name == n);

    /// <summary>
    /// Drag of remote rows out to Explorer (Settings.DragOutToExplorer): the tree is staged in the
    /// drag cache under a cancellable busy dialog while the button is held, then dragged as files;
    /// the rows ride along so a drop on the local pane still works. True: the drag is handled.
    /// </summary>
    private bool DragOut(Session s, PaneControl pane, IReadOnlyList<FileRow> rows)
    {
        // Each drag stages into its own folder, named with 12 hex characters from a new GUID.
        var root = Path.Combine(AppPaths.DragTempDir, Guid.NewGuid().ToString("N")[..12]);
        // BusyWindow runs the download with a progress line, and failures go through Fail.
        var staged = BusyWindow.Run<List<string>?>(this, L10n.T("Sürükleme için indiriliyor…"), async (w, ct) =>
        {
            var plan = await DragPlan.BuildAsync(s.Client, rows.Select(r => r.Remote).OfType<RemoteEntry>(), null, null, ct);
            foreach (var skipped in plan.Skipped) Log(LogLevel.Warn, skipped);
            return (await DragPlan.MaterializeAllAsync(s.Client, plan.Entries, root, s.Site,
                (e, i, n) => w.Detail($"{i}/{n}  {e.RelativePath}"), null, ct)).Roots;
        }, null, ex => Fail(L10n.T("Sürüklenemedi"), ex));
        // Returns true even when nothing was staged, so the pane does not start a drag of its own.
        if (staged is not { Count: > 0 }) return true;
        var data = new DataObject(DataFormats.FileDrop, staged.ToArray());
        // The rows ride along in a private format, and DropAsync checks for them before shell
        // files, so a drop on a pane becomes a normal pane transfer.
        data.SetData("obnoTra/rows", new DragPayload { FromRemote = true, Rows = [.. rows] });
        // DoDragDrop blocks until the drop ends, and only copy is offered.
        DragDrop.DoDragDrop(pane, data, DragDropEffects.Copy);
        return true;
    }

    /// <summary>The remote pane's advanced filter: the site's own filter, edited in FilterWindow
    /// and saved with the site.</summary>
    private void AdvancedFilter(SessionTab t)
    {
        if (t.Session is not { } s) return;
        var site = s.Site;
        // Edits a clone of the site's filter, or one built from the global settings when the site
        // has none; the second argument tells the window which case applies.
        var w = new FilterWindow(site.Options?.Filter?.Clone() ?? SiteFilter.FromGlobal(App.Settings), site.Options?.Filter == null, site.Protocol);
        if (Modal(w) != true) return;
        // The filter is applied to the site and saved only when the dialog returns true.
        FilterForm.Apply(site, w.Result);
        App.Sites.Save();
        // The pane reads the saved filter again so it shows at once.
        t.Remote.SavedFilter = PaneFilter.SavedSpecFor(site);
    }
}
