/*
 * Every action in this trash browser goes through Run. Run uses a busy flag to allow one remote
 * operation at a time, disables the action buttons, gets a connected RemoteRecycler from RecAsync
 * and shows the operation's returned text as the status. Restore, purge and empty each reload the
 * list once their operation finishes. Changed is set when something was restored or trash records
 * were removed. Closing the window cancels the shared token and disposes the connection.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Sunucu çöp kutusu gezgini: çöpteki silme kayıtlarını listeler, geri yükler ve temizler.
/// Kendi uzak bağlantısı üzerinden bir <see cref="RemoteRecycler"/> ile çalışır (gerektiğinde
/// kurulur, kapanışta bırakılır).
/// </summary>
public partial class RecycleBinWindow : Window
{
    private readonly Session _session;
    /// <summary>
    /// Cancelled when the window closes; every remote call receives its token.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private IRemoteClient? _client;
    private RemoteRecycler? _rec;
    /// <summary>
    /// Guards against overlapping operations. A second request while one is running returns without
    /// doing anything.
    /// </summary>
    private bool _busy;

    /// <summary>Bir geri yükleme oldu mu (pencere kapanırken ana pencere dosya panelini yeniler).</summary>
    public bool Changed { get; private set; }

    /// <summary>
    /// Wraps a TrashEntry with display strings for grid binding.
    /// </summary>
    public sealed class Row
    {
        public required TrashEntry Entry { get; init; }
        public string Stamp => Entry.Stamp;
        /// <summary>
        /// The pattern is exactly 19 characters long (8 + 1 + 6 + 1 + 3), so any text after it is
        /// cut off before parsing. The value is read as UTC and shown in local time; if it does not
        /// parse, the raw stamp is shown.
        /// </summary>
        public string StampLabel =>
            DateTime.TryParseExact(Entry.Stamp.Length >= 19 ? Entry.Stamp[..19] : Entry.Stamp, "yyyyMMdd-HHmmss-fff",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal,
                out var d)
                ? DateFmt.DateTime(d.ToLocalTime())
                : Entry.Stamp;
        public string OriginalPath => Entry.OriginalPath;
        public string KindLabel => Entry.IsDirectory ? L10n.T("Klasör") : L10n.T("Dosya");
        public long Size => Entry.Size;
        /// <summary>
        /// Folders show an empty size rather than a number.
        /// </summary>
        public string SizeLabel => Entry.IsDirectory ? "" : Format.Size(Entry.Size);
    }

    public RecycleBinWindow(Session session)
    {
        InitializeComponent();
        L10n.Apply(this);
        _session = session;
        var cfg = RecycleConfig.For(session.Site);
        HeaderText.Text = string.Format(L10n.T("{0} — çöp klasörü: {1}{2}"), session.DisplayName, cfg.TrashRoot,
            cfg.Enabled
                ? cfg.RetentionDays > 0 ? string.Format(L10n.T(" · saklama {0} gün (sunucu saati)"), cfg.RetentionDays) : L10n.T(" · süresiz saklama")
                : L10n.T(" · çöp kutusu bu sitede KAPALI (yalnız mevcut içerik gösterilir)"));
        // Purging expired records only makes sense when the retention period is positive.
        PurgeBtn.IsEnabled = cfg.RetentionDays > 0;
        // The first listing also opens the connection, through Run and RecAsync.
        Loaded += async (_, _) => await ReloadAsync();
        Closed += async (_, _) =>
        {
            try { _cts.Cancel(); } catch { }
            // Errors during shutdown are ignored so the window can close anyway.
            if (_client != null) { try { await _client.DisposeAsync(); } catch { } }
        };
    }

    /// <summary>Çöp işaretçisini taşıyan uzak bağlantı — kopmuşsa yenisini kurar (pencere açık kalabildiğinden).</summary>
    private async Task<RemoteRecycler> RecAsync()
    {
        // The cached recycler is reused only while its client still reports a connection.
        // Otherwise the stale client is disposed and a new one is created and connected.
        if (_rec != null && _client is { IsConnected: true }) return _rec;
        if (_client != null) { try { await _client.DisposeAsync(); } catch { } }
        _client = RemoteClientFactory.Create(_session.Site, _session.Password);
        await _client.ConnectAsync(_cts.Token);
        return _rec = RemoteRecycler.For(_client, _session.Site);
    }

    private async Task Run(string busyText, Func<RemoteRecycler, Task<string>> op)
    {
        if (_busy) return;
        _busy = true;
        foreach (var b in new[] { RestoreBtn, RestoreStampBtn, PurgeBtn, EmptyBtn }) b.IsEnabled = false;
        StatusText.Text = L10n.T(busyText);
        try
        {
            // The operation's returned text replaces the busy text. A cancellation, such as the
            // window closing, leaves the status as it is.
            StatusText.Text = await op(await RecAsync());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { StatusText.Text = L10n.T("Hata: ") + SessionSecretMask.MaskAll(ex.Message); }
        finally
        {
            _busy = false;
            RestoreBtn.IsEnabled = RestoreStampBtn.IsEnabled = EmptyBtn.IsEnabled = true;
            // Purge is re-enabled from the current site config, just as the constructor does,
            // instead of always being turned on.
            PurgeBtn.IsEnabled = RecycleConfig.For(_session.Site).RetentionDays > 0;
        }
    }

    private Task ReloadAsync() => Run("Çöp listeleniyor...", async r =>
    {
        var all = await r.ListAsync(_cts.Token);
        Grid.ItemsSource = all.Select(e => new Row { Entry = e }).ToList();
        return all.Count == 0 ? L10n.T("Çöp boş.") : string.Format(L10n.T("{0} öğe"), all.Count);
    });

    private async void Refresh_Click(object s, RoutedEventArgs e) => await ReloadAsync();

    /// <summary>
    /// Reads the conflict rule from the selected ComboBoxItem's Tag. No selection or an unknown tag
    /// falls back to Skip.
    /// </summary>
    private RestoreConflict Conflict => ((ConflictBox.SelectedItem as ComboBoxItem)?.Tag as string) switch
    {
        "Rename" => RestoreConflict.Rename,
        "Replace" => RestoreConflict.Replace,
        _ => RestoreConflict.Skip,
    };

    /// <summary>
    /// Builds a new list from the grid's current selection each time it is read.
    /// </summary>
    private List<Row> Selected => Grid.SelectedItems.OfType<Row>().ToList();

    private async Task RestorePaths(IReadOnlyList<string> paths, IEnumerable<Row> rows)
    {
        if (paths.Count == 0) { StatusText.Text = L10n.T("Seçili öğe yok."); return; }
        var rule = Conflict;
        // Geri yüklenecek satırlardan kök dışı hedefi olanlar için onay istenir (hayır: atlanırlar).
        var outside = rows.Where(r => r.Entry.Rel.StartsWith("~kok-disi/", StringComparison.Ordinal))
            .Select(r => r.OriginalPath).Distinct().ToList();
        // No dialog appears when nothing targets outside the root, and allowOutside stays false.
        // The message lists at most ten paths; with 13, it shows ten followed by "…".
        var allowOutside = outside.Count > 0 && GalnozoMessage.Show(this,
            string.Format(L10n.T("{0} öğe sitenin kök klasörü DIŞINA geri yüklenecek:\n\n{1}\n\nBu yollara geri yüklensin mi? (Hayır: bunlar atlanır.)"),
                outside.Count, string.Join("\n", outside.Take(10)) + (outside.Count > 10 ? "\n…" : "")),
            L10n.T("Geri yükleme"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
        await Run("Geri yükleniyor...", async r =>
        {
            // Adds up the counts and errors from every restored path into one summary.
            var total = new TrashRestoreResult();
            foreach (var p in paths)
            {
                var res = await r.RestoreAsync(p, rule, _cts.Token, allowOutside);
                total.Restored += res.Restored; total.Skipped += res.Skipped;
                total.Renamed += res.Renamed; total.Replaced += res.Replaced; total.Failed += res.Failed;
                total.Errors.AddRange(res.Errors);
            }
            Changed |= total.Restored > 0;
            // Shows at most twelve error lines, with "…" if there are more.
            if (total.Errors.Count > 0)
                GalnozoMessage.Show(this, string.Join("\n", total.Errors.Take(12)) + (total.Errors.Count > 12 ? "\n…" : ""),
                    L10n.T("Geri yükleme"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return string.Format(L10n.T("{0} geri yüklendi, {1} atlandı, {2} yeniden adlandırıldı, {3} değiştirildi, {4} hata."),
                total.Restored, total.Skipped, total.Renamed, total.Replaced, total.Failed);
        });
        // Reloads even after a failed restore so the grid matches the server.
        await ReloadAsync();
    }

    /// <summary>
    /// Restores only the selected entries, by their individual trash paths.
    /// </summary>
    private async void Restore_Click(object s, RoutedEventArgs e)
        => await RestorePaths(Selected.Select(r => r.Entry.TrashPath).ToList(), Selected);

    private async void RestoreStamp_Click(object s, RoutedEventArgs e)
    {
        var root = RecycleConfig.For(_session.Site).TrashRoot;
        // Restores whole deletion records by stamp. A HashSet merges several selected rows that
        // share the same stamp.
        var stamps = Selected.Select(r => r.Stamp).ToHashSet();
        var all = (Grid.ItemsSource as IEnumerable<Row>) ?? [];
        // Includes every listed row with a chosen stamp, not only the selected ones, so the
        // outside-root check covers everything the stamp folder will restore.
        var rows = all.Where(r => stamps.Contains(r.Stamp)).ToList();
        await RestorePaths(stamps.Select(st => RemotePath.Combine(root, st)).ToList(), rows);
    }

    private async void Purge_Click(object s, RoutedEventArgs e)
    {
        await Run("Süresi dolanlar temizleniyor...", async r =>
        {
            var res = await r.PurgeExpiredAsync(_cts.Token);
            Changed |= res.StampsRemoved > 0;
            // A note from the purge result, when present, is shown instead of the counts.
            return res.Note ?? string.Format(L10n.T("{0} silme kaydı temizlendi ({1} dosya); {2} atlandı, {3} hata."),
                res.StampsRemoved, res.Files, res.Skipped, res.Failed);
        });
        await ReloadAsync();
    }

    private async void Empty_Click(object s, RoutedEventArgs e)
    {
        // The confirmation defaults to No. Anything but Yes leaves the trash untouched.
        if (GalnozoMessage.Show(this,
            string.Format(L10n.T("{0} çöp klasöründeki TÜM silme kayıtları KALICI olarak silinecek. Bu işlem geri alınamaz.\n\nDevam edilsin mi?"), RecycleConfig.For(_session.Site).TrashRoot),
            L10n.T("Çöpü boşalt"), MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await Run("Çöp boşaltılıyor...", async r =>
        {
            var res = await r.EmptyAsync(_cts.Token);
            // Changed is set because emptying removes trash records.
            Changed |= res.StampsRemoved > 0;
            return string.Format(L10n.T("{0} silme kaydı boşaltıldı ({1} dosya); {2} atlandı, {3} hata."),
                res.StampsRemoved, res.Files, res.Skipped, res.Failed);
        });
        await ReloadAsync();
    }
}
