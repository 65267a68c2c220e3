using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

public partial class ConnectionTestWindow : Window
{
    // Fleet is stored as a tree (groups can nest); every site inside every
    // group is listed, not just the top level.
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        public required Site Site { get; init; }

        /// <summary>All folders the site sits in, joined: "GROUP A / GROUP B".
        /// Search and group match the whole set, not just the first folder.</summary>
        public string Folder { get; init; } = "";

        public bool Checked { get; set; }
        public string? Password { get; init; }   // null = unresolved secret → skipped
        private string _result = "";
        public string Result
        {
            get => _result;
            set { _result = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Result))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        public string Name => Site.Name;
        public string HostLabel => $"{Site.Host}:{Site.Port}";
        public string PassLabel => Password == null ? "yok" : "var";
    }

    private readonly ObservableCollection<Row> _rows = [];
    private CancellationTokenSource? _cts;

    // Filter + view are state: the Search and Group handlers set _search and
    // _group, then refresh the view if it exists.
    private ICollectionView? _view;
    private string _search = "";
    private string _group = "";

    public ConnectionTestWindow()
    {
        InitializeComponent();
        DialogLayout.FillLastColumn(SiteList);
        Services.L10n.Apply(this);

        // Every leaf under the root, walking all nested folder levels, with its
        // display path. Secrets resolve up the chain exactly like a connection.
        foreach (var (site, folder) in FleetSelect.Walk(App.Sites.Root))
        {
            var pw = FleetSelect.ResolvePassword(site);
            // Only rows whose secret resolved start ticked.
            _rows.Add(new Row { Site = site, Folder = folder, Password = pw, Checked = pw != null });
        }

        SiteList.ItemsSource = _rows;

        // Search + group combine to one predicate. Refresh() re-runs it over the
        // whole fleet, so nothing else has to learn that a site went away.
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => o is Row r &&
            FleetSelect.Matches(r.Name, r.Site.Host, r.Folder, _group, _search);

        GroupBox.ItemsSource = FleetSelect.GroupList(_rows.Select(r => r.Folder));
        GroupBox.SelectedIndex = 0; // also runs Group_Changed once

        // Rows without a password are skipped, so the box is ticked when every tickable row is
        // ticked; an empty fleet leaves it unticked.
        SelectAll.IsChecked = _rows.Count > 0 && _rows.All(r => r.Checked || r.Password == null);
        UpdateSel();

        // Closing the window stops any run still in progress.
        Closed += (_, _) => _cts?.Cancel();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        _search = SearchBox.Text.Trim();
        _view?.Refresh();
        UpdateSel();
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        _group = GroupBox.SelectedItem as string ?? "";
        _view?.Refresh();
        UpdateSel();
    }

    /// <summary>Rows that pass both the search text and the group dropdown —
    /// the set "Seçimi işaretle" acts on, and what X/Y/N count against.</summary>
    private IEnumerable<Row> VisibleRows() =>
        _rows.Where(r => FleetSelect.Matches(r.Name, r.Site.Host, r.Folder, _group, _search));

    private void SelectVisible_Click(object sender, RoutedEventArgs e) => SetVisible(true);
    private void DeselectVisible_Click(object sender, RoutedEventArgs e) => SetVisible(false);

    private void SetVisible(bool on)
    {
        foreach (var r in VisibleRows())
            if (r.Password != null) r.Checked = on;  // unresolved secrets stay un-tickable
        // Checked raises no change notification, so the list is refreshed to redraw the ticks.
        SiteList.Items.Refresh();
        UpdateSel();
    }

    private void UpdateSel()
    {
        // The first count covers all ticked rows, including those the filter hides.
        SelCount.Text = string.Format(L10n.T("{0} site seçili ({1} / {2} gösteriliyor)"),
            _rows.Count(r => r.Checked && r.Password != null), VisibleRows().Count(), _rows.Count);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var on = SelectAll.IsChecked == true;
        foreach (var r in _rows)
            if (r.Password != null) r.Checked = on;
        SiteList.Items.Refresh();
        UpdateSel();
    }

    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        // Ticked rows hidden by the current filter are still tested; the filter only limits what
        // is shown.
        var targets = _rows.Where(r => r.Checked && r.Password != null).ToList();
        if (targets.Count == 0) { StatusText.Text = L10n.T("Test edilecek site seçin."); return; }

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        TestBtn.IsEnabled = false;
        // Every target is marked queued first, so rows still waiting for a slot show it.
        foreach (var r in targets) r.Result = L10n.T("sırada...");

        int ok = 0, fail = 0, done = 0;
        using var gate = new SemaphoreSlim(5);          // 5 at a time — be polite to the fleet

        async Task Test(Row r)
        {
            // A wait cancelled before entry never took a slot; releasing it anyway would let more
            // than five tests run at once.
            bool acquired = false;
            try
            {
                await gate.WaitAsync(ct);
                acquired = true;
                r.Result = L10n.T("bağlanıyor...");
                Services.Remote.IRemoteClient? c = null;
                try
                {
                    var sw = Stopwatch.StartNew();
                    c = RemoteClientFactory.Create(r.Site, r.Password);
                    await c.ConnectAsync(ct);
                    // Listing, not just connecting, is part of the test; a blank RemotePath lists
                    // "/".
                    await c.ListAsync(string.IsNullOrWhiteSpace(r.Site.RemotePath) ? "/" : r.Site.RemotePath, ct);
                    await c.DisconnectAsync();
                    r.Result = string.Format(L10n.T("✓ Bağlandı ({0} ms)"), sw.ElapsedMilliseconds);
                    Interlocked.Increment(ref ok);
                }
                catch (OperationCanceledException) { r.Result = L10n.T("iptal"); }
                catch (Exception ex) { r.Result = "✖ " + Short(SessionSecretMask.UserMessage(ex)); Interlocked.Increment(ref fail); }
                finally { if (c != null) await c.DisposeAsync(); }
            }
            finally
            {
                // Counted on every exit, so the X/N status line reaches the
                // total even after a stop.
                Interlocked.Increment(ref done);
                // Invoke runs inline on the UI thread and marshals from any other thread, so the
                // status line updates either way.
                Dispatcher.Invoke(() => StatusText.Text = string.Format(L10n.T("{0}/{1} test edildi — {2} başarılı, {3} hatalı"), done, targets.Count, ok, fail));
                if (acquired) gate.Release();
            }
        }

        // A cancelled gate wait escapes Test as OperationCanceledException, so WhenAll throws once
        // any queued row is stopped.
        try { await Task.WhenAll(targets.Select(Test)); }
        catch (OperationCanceledException) { /* test stopped — whatever already finished still counts */ }
        TestBtn.IsEnabled = true;
        StatusText.Text = string.Format(L10n.T("Bitti — {0} başarılı, {1} hatalı, {2} toplam"), ok, fail, targets.Count);
    }

    /// <summary>
    /// Caps a message at 40 characters: a 55-character error becomes its first 40 plus "…".
    /// </summary>
    private static string Short(string m) => m.Length > 40 ? m[..40] + "…" : m;
}
