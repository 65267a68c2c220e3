/*
 * Shows a dashboard of the panel-imported sites for each server, filled by querying a small agent
 * on that server by host and port. Choosing a server or pressing refresh rebuilds the Row list and
 * asks the agent for its info. It then polls each site's status in turn and applies the result to
 * that Row. The grid and the card list share the same Row objects, and the grid selection is the
 * single source: picking a card only moves the grid selection, and grid selection changes drive
 * the database list and the error log tail. A newer refresh supersedes an older one through _cts,
 * and a five-second timer reloads the log while live mode is on.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Panels;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Sunucu kokpiti — paneldeki tüm sitelerin tek bakışta durumu: uygulama, SSL, hata günlüğü,
/// veritabanları. Her şey sunucudaki küçük ajandan gelir.
/// </summary>
public partial class CockpitWindow : Window
{
    /// <summary>
    /// Caller-supplied log sink, passed to agent calls and used for the warnings written here.
    /// </summary>
    private readonly Action<LogLevel, string> _log;
    /// <summary>
    /// Drives live log tailing; only the live checkbox starts and stops it, and closing the window
    /// stops it.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Token source of the refresh that currently owns the UI; it is replaced on every refresh so
    /// the older loop is cancelled.
    /// </summary>
    private CancellationTokenSource? _cts;
    private List<Row> _rows = [];
    /// <summary>
    /// Guards LoadLogAsync so a timer tick cannot start a second log fetch while one is still
    /// running.
    /// </summary>
    private bool _logBusy;
    /// <summary>
    /// Set while this code itself changes Cards.SelectedItem, so that Cards_SelectionChanged
    /// ignores the echo instead of pushing it back to the grid.
    /// </summary>
    private bool _syncing;

    // Liste / pano ayrımı: kart tıklanınca tablo görünümünün detay paneli de dolar
    // (tek seçim kaynağı tablo).
    private bool CardsView => !HisarChrome.IsStandard(HisarChrome.GetChrome(this));

    public CockpitWindow(Action<LogLevel, string> log)
    {
        InitializeComponent();
        L10n.Apply(this);
        _log = log;

        // Tablo ve kart başlık etiketleri.
        foreach (var (key, text) in new[]
        {
            ("kSsl", "SSL"), ("kDisk", "Disk"), ("kFree", "Boş alan"),
            ("kPhp", "PHP"), ("kFiles", "Dosya"), ("kDbs", "Veritabanı")
        })
        {
            // The translated header labels go into window resources under these keys so the XAML
            // can look them up.
            Resources[key] = L10n.T(text);
        }

        HisarChrome.Track(this);
        ApplyChromeView();

        // The server list is built from every site in the site tree.
        var servers = Cockpit.Servers(App.Sites.Root.AllSites());
        ServerBox.ItemsSource = servers;
        // With no panel-imported sites the refresh button is disabled, so nothing can load.
        if (servers.Count == 0)
        {
            StatusText.Text = L10n.T("Panelden alınmış site yok. Önce Dosya → Panelden siteleri al (SSH ajanı) ile sunucudaki siteleri ekleyin.");
            RefreshBtn.IsEnabled = false;
        }
        else
        {
            ServerBox.SelectedIndex = 0;
        }

        // Timer ticks reload the log quietly, with no logging and no error text on failure.
        _timer.Tick += async (_, _) => await LoadLogAsync(quiet: true);
        // Closing cancels any running refresh; the log and dump calls use CancellationToken.None
        // and are not cancelled here.
        Closing += (_, _) => { _timer.Stop(); _cts?.Cancel(); };
    }

    /// <summary>Pencerenin karakteri değişince görünüm yeniden uygulanır.</summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only chrome changes matter, and only after initialization, when the named elements that
        // ApplyChromeView touches exist.
        if (ReferenceEquals(e.Property, HisarChrome.ChromeProperty) && IsInitialized)
        {
            ApplyChromeView();
        }
    }

    private void ApplyChromeView()
    {
        var cards = CardsView;
        HisarHead.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
        GridCard.Visibility = cards ? Visibility.Collapsed : Visibility.Visible;
        Cards.Visibility = cards ? Visibility.Visible : Visibility.Collapsed;
        if (!cards)
        {
            return; // standart görünümde yalnız tablo
        }

        // The Terminal chrome gets a smaller title and a different lore key.
        var terminal = HisarChrome.GetChrome(this) == "Terminal";
        HeadTitle.Text = Title;
        HeadTitle.FontSize = terminal ? 26 : 34;
        // The display font is used only when MenuRooms.DisplayFits accepts the title at 16;
        // otherwise the UI font is used.
        HeadTitle.SetResourceReference(TextBlock.FontFamilyProperty,
            MenuRooms.DisplayFits(Title, 16) ? "DisplayFont" : "UiFont");
        var lore = HisarChrome.Lore(terminal ? "Gözlemevi" : "Krallık Raporu");
        HeadRoom.Text = lore ?? "";
        // When Lore returns null, the subtitle line is hidden rather than left empty.
        HeadRoom.Visibility = lore == null ? Visibility.Collapsed : Visibility.Visible;
        ShowCards();
    }

    /// <summary>Kartlar güncel satırlardan: sorunlular önde (stabil), seçim korunur.</summary>
    private void ShowCards()
    {
        if (!CardsView)
        {
            return;
        }

        // The current grid selection is captured before ItemsSource is replaced, because replacing
        // it drops the card selection.
        var previous = Selected;
        _syncing = true;
        try
        {
            // Sorts by Weight descending, and the original index breaks ties so equal rows keep
            // their order. Example: weights A=0, B=4, C=2, D=0 give B, C, A, D.
            Cards.ItemsSource = _rows.Select((r, i) => (r, i)).OrderByDescending(x => x.r.Weight)
                .ThenBy(x => x.i).Select(x => x.r).ToList();
            Cards.SelectedItem = previous;
        }
        finally
        {
            _syncing = false;
        }
    }

    /// <summary>
    /// Kart panelinde ok tuşlarıyla gezinme: sonraki kartı sanal panel hesaplar; seçim, kaydırma
    /// ve odak buradan yürür. Panel bulunamazsa ListBox'un kendi işleyişi geçerli kalır.
    /// </summary>
    private void Cards_PreviewKeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        // Only plain arrow keys are handled here; with a modifier, another key, or no panel found,
        // the ListBox default handling runs.
        if (e.Key is not (System.Windows.Input.Key.Left or System.Windows.Input.Key.Right
            or System.Windows.Input.Key.Up or System.Windows.Input.Key.Down)
            || System.Windows.Input.Keyboard.Modifiers != 0 || FindPanel() is not { } panel)
        {
            return;
        }

        // NextIndex returns a negative index when there is no card in that direction, and the key
        // is then left unhandled.
        var i = panel.NextIndex(Cards.SelectedIndex, e.Key, Cards.FlowDirection);
        if (i < 0)
        {
            return;
        }

        e.Handled = true;
        Cards.SelectedIndex = i;
        Cards.ScrollIntoView(Cards.Items[i]);
        // Layout is forced after scrolling so that the container for index i exists before it is
        // focused; otherwise ContainerFromIndex can return null and focus stays where it was.
        Cards.UpdateLayout();
        (Cards.ItemContainerGenerator.ContainerFromIndex(i) as System.Windows.Controls.ListBoxItem)?.Focus();
    }

    private VirtualizingWrapPanel? FindPanel()
    {
        // Şablon henüz uygulanmadıysa görsel ağaç boş döner; alt ağacı zorla kur, bul.
        Cards.ApplyTemplate();
        return FindDescendant<VirtualizingWrapPanel>(Cards);
    }

    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        // Depth-first search in child order; it returns the first match found, or null when the
        // subtree has none.
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            if (System.Windows.Media.VisualTreeHelper.GetChild(root, i) is not { } child)
            {
                continue;
            }

            if (child is T hit)
            {
                return hit;
            }

            if (FindDescendant<T>(child) is { } deep)
            {
                return deep;
            }
        }

        return null;
    }

    private void Cards_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Kart seçildi → tablo da o satıra atlar; asıl detay yolu (Grid_SelectionChanged) çalışır.
        if (_syncing || ReferenceEquals(Grid.SelectedItem, Cards.SelectedItem))
        {
            return;
        }

        if (Cards.SelectedItem is not Row row)
        {
            // Deselecting a card clears the grid selection too.
            Grid.SelectedItem = null;
            return;
        }

        Grid.SelectedItem = row;
    }

    private Cockpit.Server? Server => ServerBox.SelectedItem as Cockpit.Server;
    private Row? Selected => Grid.SelectedItem as Row;

    /// <summary>
    /// Any change of server is treated as a refresh request.
    /// </summary>
    private void Server_Changed(object s, SelectionChangedEventArgs e) => Refresh_Click(s, e);

    private async void Refresh_Click(object s, RoutedEventArgs e)
    {
        var srv = Server;
        if (srv is null)
        {
            return;
        }

        // Cancels the previous refresh before starting a new one; that loop stops at its next
        // cancellation check.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();
        var ct = cts.Token;

        // Fresh rows start unmeasured and are shown at once, so the lists reflect the chosen
        // server while the queries run.
        _rows = srv.Sites.Select(x => new Row { Site = x }).ToList();
        Grid.ItemsSource = _rows;
        ShowCards();
        UpdatePanel.Visibility = Visibility.Collapsed;
        Progress.Visibility = Visibility.Visible;
        RefreshBtn.IsEnabled = false;

        try
        {
            StatusText.Text = L10n.T("Ajana bağlanılıyor…");
            var info = await PanelAgent.InfoAsync(srv.Host, srv.Port, ct, _log);
            InfoText.Text = string.Format(L10n.T("Panel: {0} {1} · ajan {2} · {3} site"),
                info.Panel, info.Version, info.Agent, srv.Sites.Count);

            // An agent too old for the cockpit gets the update panel, and no status queries are
            // made.
            if (!PanelAgent.SupportsCockpit(info.Agent))
            {
                UpdateText.Text = string.Format(L10n.T("Sunucudaki ajan {0}; kokpit için {1} gerekir. Kurulum satırını sunucuda root olarak yeniden çalıştırın (siteler ve erişimler korunur)."), info.Agent, "1.3");
                UpdatePanel.Visibility = Visibility.Visible;
                StatusText.Text = "";
                return;
            }

            // Siteler sırayla sorgulanır.
            var done = 0;
            foreach (var row in _rows)
            {
                // Checked before each site so that a superseding refresh or closing the window
                // ends the loop between queries.
                ct.ThrowIfCancellationRequested();
                StatusText.Text = string.Format(L10n.T("Durum alınıyor: {0} ({1}/{2})"), row.Domain, ++done, _rows.Count);
                PanelAgent.Status? status = null;
                string? error = null;
                try
                {
                    // A failure for one site is stored on that row as its error and the loop
                    // continues; only cancellation escapes to the outer handler.
                    status = await PanelAgent.StatusAsync(srv.Host, srv.Port, row.Domain, ct, _log);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    error = SessionSecretMask.UserMessage(ex);
                }
                // The time stamp is local time; CheckedLabel shows it as a short time.
                row.Apply(status, error, DateTime.Now);
            }

            // Counts the rows whose SSL severity is above zero, meaning either a warning or a
            // serious problem.
            var warn = _rows.Count(r => r.S is { } x && Cockpit.SslLabel(x, DateTime.UtcNow).Item2 > 0);
            StatusText.Text = string.Format(DateFmt.Provider, L10n.T("{0} site güncellendi · {1:t}"), _rows.Count, DateTime.Now)
                + (warn > 0 ? " · " + string.Format(L10n.T("{0} sitede SSL uyarısı"), warn) : "");
            // Kart sırası güncel durumlara göre yenilenir; ilk satır yalnızca seçim yokken seçilir,
            // kullanıcının tur sırasında tıkladığı satır ezilmez.
            ShowCards();
            if (Grid.SelectedItem is null && _rows.Count > 0)
            {
                // In card view the first card, which is the highest-weighted row, is selected
                // rather than grid index 0.
                if (CardsView && Cards.Items.Count > 0)
                {
                    Grid.SelectedItem = Cards.Items[0];
                }
                else
                {
                    Grid.SelectedIndex = 0;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Reached when the info call fails; errors for single sites are handled inside the
            // loop.
            StatusText.Text = L10n.T("Ajana ulaşılamadı:") + " " + SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Warn, StatusText.Text);
        }
        finally
        {
            // Only the refresh that still owns _cts restores the progress bar and the button; a
            // superseded refresh leaves them to the newer one.
            if (ReferenceEquals(_cts, cts))
            {
                Progress.Visibility = Visibility.Collapsed;
                RefreshBtn.IsEnabled = true;
            }
        }
    }

    private void CopyInstall_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // Clipboard failures are ignored without a message.
            Clipboard.SetText(PanelAgent.InstallCommand());
            StatusText.Text = L10n.T("Kurulum satırı panoya kopyalandı.");
        }
        catch
        {
        }
    }

    private async void Grid_SelectionChanged(object s, SelectionChangedEventArgs e)
    {
        // Tablodaki seçim kart görünümüne de yansıtılır.
        if (CardsView && !ReferenceEquals(Cards.SelectedItem, Grid.SelectedItem))
        {
            // With _syncing set, Cards_SelectionChanged does not bounce this change back to the
            // grid.
            _syncing = true;
            try
            {
                Cards.SelectedItem = Grid.SelectedItem;
            }
            finally
            {
                _syncing = false;
            }
        }

        // The database list follows the selected row; it is null when there is no selected row or
        // no status for it.
        DbList.ItemsSource = Selected?.S?.Databases.Select(d => new DbRow { Db = d }).ToList();
        if (DbList.Items.Count > 0)
        {
            DbList.SelectedIndex = 0;
        }

        // The old site's log is cleared first, and the new one loads non-quietly so that errors
        // are shown.
        LogBox.Text = "";
        LogTitle.Text = L10n.T("Hata günlüğü");
        await LoadLogAsync(quiet: false);
    }

    private void Live_Changed(object s, RoutedEventArgs e)
    {
        if (LiveBox.IsChecked == true)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>Seçilen sitenin hata günlüğünün son satırları. quiet = sessiz (zamanlayıcı).</summary>
    private async Task LoadLogAsync(bool quiet)
    {
        // Returns early while another fetch runs, or when there is no server, no selected row, or
        // no status for that row.
        if (_logBusy || Server is not { } srv || Selected is not { S: { } status } row)
        {
            return;
        }

        // An empty ErrorLog path means the agent found no log, so no request is made.
        if (string.IsNullOrEmpty(status.ErrorLog))
        {
            LogBox.Text = L10n.T("Bu site için hata günlüğü bulunamadı.");
            return;
        }

        _logBusy = true;
        try
        {
            // Fetches up to the last 300 lines; quiet calls pass no log sink.
            var log = await PanelAgent.LogAsync(srv.Host, srv.Port, row.Domain, 300, CancellationToken.None, quiet ? null : _log);
            // Seçim bu arada değiştiyse eski sonucu yazma.
            if (!ReferenceEquals(Selected, row))
            {
                // The busy flag is cleared first, or the recursive call for the new selection
                // would return at once.
                _logBusy = false;
                await LoadLogAsync(quiet: false);
                return;
            }

            LogTitle.Text = string.Format(L10n.T("Hata günlüğü — {0} ({1})"), log.File, Format.Size(log.Size));
            var text = string.Join(Environment.NewLine, log.Lines);
            // Identical text is not rewritten, which keeps the scroll position steady across
            // repeated timer ticks.
            if (text != LogBox.Text)
            {
                // Alttaysa — ya da ilk yükleme — aşağı tut; başka yerdeyse okuyanın önünden sürüklemez.
                var atBottom = LogBox.VerticalOffset + LogBox.ViewportHeight >= LogBox.ExtentHeight - 2;
                // atBottom is measured before the text is replaced, because the new text changes
                // the extent; the 2-unit slack absorbs fractional offsets.
                LogBox.Text = text;
                if (atBottom || !quiet)
                {
                    LogBox.ScrollToEnd();
                }
            }
        }
        catch (Exception ex)
        {
            // A quiet timer failure leaves the previous log visible.
            if (!quiet)
            {
                LogBox.Text = L10n.T("Hata günlüğü okunamadı:") + " " + SessionSecretMask.UserMessage(ex);
            }
        }
        finally
        {
            _logBusy = false;
        }
    }

    private async void Dump_Click(object s, RoutedEventArgs e)
    {
        if (Server is not { } srv || Selected is not { } row || DbList.SelectedItem is not DbRow db)
        {
            StatusText.Text = L10n.T("Bir site ve veritabanı seçin.");
            return;
        }

        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L10n.T("Veritabanı yedeğinin kaydedileceği klasör") };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        DumpBtn.IsEnabled = false;
        Progress.Visibility = Visibility.Visible;
        try
        {
            StatusText.Text = string.Format(L10n.T("Sunucuda döküm alınıyor: {0}…"), db.Db.Name);
            // The agent produces the dump on the server; it is then downloaded separately with the
            // site's credentials into the chosen folder.
            var dump = await PanelAgent.DbDumpAsync(srv.Host, srv.Port, row.Domain, db.Db.Name, CancellationToken.None, _log);
            StatusText.Text = string.Format(L10n.T("İndiriliyor: {0} ({1})…"), dump.Relative, Format.Size(dump.Bytes));
            var saved = await Cockpit.DownloadDumpAsync(row.Site, FleetSelect.ResolvePassword(row.Site), dump, dlg.FolderName, CancellationToken.None);
            StatusText.Text = L10n.T("Veritabanı yedeği indirildi:") + " " + saved;
            _log(LogLevel.Info, StatusText.Text);
            try
            {
                // Opens Explorer with the saved file selected; a launch failure is ignored because
                // the download has already succeeded.
                Process.Start(new ProcessStartInfo(AppPaths.ExplorerExe, "/select,\"" + saved + "\"")
                {
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            StatusText.Text = L10n.T("Veritabanı yedeği alınamadı:") + " " + SessionSecretMask.UserMessage(ex);
            _log(LogLevel.Warn, StatusText.Text);
        }
        finally
        {
            DumpBtn.IsEnabled = true;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Tek site satırı — bağlama için ince kapsayıcı.</summary>
    public sealed class Row : INotifyPropertyChanged
    {
        /// <summary>
        /// The wrapped site; Domain, Protocol and the glyph are all derived from it.
        /// </summary>
        public required Site Site { get; init; }

        public string Domain => Cockpit.DomainOf(Site);
        /// <summary>
        /// Null until a status arrives, and still null when the query failed.
        /// </summary>
        public PanelAgent.Status? S { get; private set; }
        public string? Error { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void Apply(PanelAgent.Status? status, string? error, DateTime at)
        {
            S = status;
            Error = error;
            CheckedAt = at;
            // Level, Weight and all the labels are computed when read, so this one notification
            // refreshes every binding.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty)); // tüm bağlamalar
        }

        /// <summary>
        /// Negative sizes and counts mean unknown and are shown as a dash.
        /// </summary>
        public string Disk => S is { DiskBytes: >= 0 } x ? Format.Size(x.DiskBytes) : "—";
        public string Files => S is { Files: >= 0 } x ? x.Files.ToString("N0") : "—";
        public string Php => string.IsNullOrEmpty(S?.Php) ? "—" : S!.Php!;
        public string Free => S is { FreeBytes: >= 0 } x ? Format.Size(x.FreeBytes) : "—";
        /// <summary>
        /// The SSL text and brush are computed against the current UTC time on every read, so they
        /// can change without a new status.
        /// </summary>
        public string Ssl => S is { } x ? Cockpit.SslLabel(x, DateTime.UtcNow).Item1 : "—";

        public System.Windows.Media.Brush SslBrush => S is null
            ? Themes.Res("MutedTextBrush")
            : Cockpit.SslLabel(S, DateTime.UtcNow).Item2 switch
            {
                2 => Themes.Res("DangerBrush"),
                1 => Themes.Res("WarningBrush"),
                _ => Themes.Res("SuccessBrush")
            };

        /// <summary>
        /// Negative database sizes count as zero in the total. Example: sizes of 10 and -1 bytes
        /// show a count of 2 and a total of 10 bytes.
        /// </summary>
        public string Dbs => S is { Databases.Count: > 0 } x
            ? $"{x.Databases.Count} · {Format.Size(Math.Max(0L, x.Databases.Sum(d => Math.Max(0L, d.Bytes))))}"
            : "—";

        /// <summary>
        /// Error text takes precedence; otherwise the note reads waiting when unmeasured, a
        /// missing-log note when ErrorLog is empty, and empty when all is fine.
        /// </summary>
        public string Note => Error ?? (S is null ? L10n.T("bekliyor…")
            : string.IsNullOrEmpty(S.ErrorLog) ? L10n.T("hata günlüğü bulunamadı") : "");

        public DateTime? CheckedAt { get; private set; }

        public string Protocol => Site.ProtocolLabel;
        public string ProtocolGlyph => Icons.G(SiteTreeBuilder.ProtocolGlyph(Site.Protocol));

        /// <summary>
        /// Kart durum düzeyi: 3 hata ya da ciddi SSL sorunu, 2 SSL uyarısı, 0 tamam, -1 ölçülmedi.
        /// </summary>
        public int Level => Error is not null ? 3 : S is null ? -1 : Cockpit.SslLabel(S, DateTime.UtcNow).Item2 switch
        {
            2 => 3,
            1 => 2,
            _ => 0
        };

        /// <summary>Kart sırası ağırlığı: hata > ciddi SSL > SSL uyarısı > ölçülmedi > tamam.</summary>
        public int Weight => Error is not null ? 4 : Level switch
        {
            3 => 3,
            2 => 2,
            -1 => 1,
            _ => 0
        };

        /// <summary>
        /// Without an error, a Level of 2 or 3 can only come from SSL severity, so both levels map
        /// to the SSL attention wording.
        /// </summary>
        public string StateWord => Error is not null
            ? L10n.T("Kontrol başarısız")
            : S is null
                ? L10n.T("Ölçülmedi")
                : Level >= 2 ? L10n.T("Dikkat: SSL") : L10n.T("Sorun görülmedi");

        /// <summary>
        /// The glyph follows the same order as StateWord: error first, then unmeasured, then SSL
        /// attention, then fine.
        /// </summary>
        public string StateGlyph => Icons.G(Error is not null ? "\uE783" : S is null ? "\uE769" : Level >= 2 ? "\uE7BA" : "\uE73E");

        /// <summary>
        /// A failed check is labelled as the last attempt and a successful one as the last check.
        /// </summary>
        public string CheckedLabel => CheckedAt is { } t
            ? string.Format(L10n.T(Error is not null ? "Son deneme {0:t}" : "Son kontrol {0:t}"), t)
            : L10n.T("Henüz kontrol edilmedi");
    }

    public sealed class DbRow
    {
        public required PanelAgent.DbInfo Db { get; init; }

        /// <summary>
        /// A negative Bytes value means the size is unknown, so only the name is shown.
        /// </summary>
        public string Label => Db.Bytes >= 0 ? Db.Name + "  (" + Format.Size(Db.Bytes) + ")" : Db.Name;
    }
}
