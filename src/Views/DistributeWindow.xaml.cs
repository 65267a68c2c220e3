/*
 * Shows a dialog that uploads a fixed list of existing local files to many saved sites in one
 * step. The constructor walks the saved site tree, resolves each site's password once, and builds
 * the rows. A filtered view over those rows is driven by the search box and group box. The
 * selection handlers only ever tick rows that have a password, and UpdateStatus recounts after
 * each change. On confirm, BuildItems pairs every checked, passworded site with every file, the
 * pairs go into the shared transfer queue, and QueuedAny tells the caller that something was
 * queued.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Uploads the chosen local files to several saved sites at once.
/// </summary>
public partial class DistributeWindow : Window
{
    /// <summary>One saved site in the target list.</summary>
    public sealed class Row
    {
        /// <summary>
        /// Row raises no change notifications, so code that changes Checked must call
        /// SiteList.Items.Refresh to redraw the row.
        /// </summary>
        public required Site Site { get; init; }
        public bool Checked { get; set; }
        public string Name => Site.Name;
        public string Host => Site.Host;
        /// <summary>Site password if one exists (saved or remembered for this session); null = none.</summary>
        public string? Password { get; init; }
        public string PassLabel => Password is null ? "yok" : "var";
        /// <summary>Site folder (for filter/display); empty = root.</summary>
        public string Folder { get; init; } = "";
    }

    private readonly List<string> _files;
    public bool QueuedAny { get; private set; }

    public DistributeWindow(IEnumerable<string> localFiles)
    {
        InitializeComponent();
        // The last column grows when the dialog widens.
        DialogLayout.FillLastColumn(SiteList);
        L10n.Apply(this);
        // Paths that no longer exist are dropped here, so every later count and item uses only the
        // filtered list; with 8 files, six names are shown followed by an ellipsis.
        _files = localFiles.Where(File.Exists).ToList();
        FilesText.Text = _files.Count == 1
            ? string.Format(L10n.T("1 dosya dağıtılacak: {0}"), Path.GetFileName(_files[0]))
            : string.Format(L10n.T("{0} dosya dağıtılacak: "), _files.Count) + string.Join(", ", _files.Take(6).Select(Path.GetFileName)) + (_files.Count > 6 ? " …" : "");

        // _rows is declared below this constructor, but its field initializer has already run
        // before the constructor body, so adding to it here works.
        foreach (var (site, folder) in FleetSelect.Walk(App.Sites.Root))
        {
            // A distribution target may never prompt. Resolve the password once when
            // the dialog loads; rows without one stay unchecked.
            var pass = FleetSelect.ResolvePassword(site);
            _rows.Add(new Row { Site = site, Folder = folder, Password = pass, Checked = pass is not null });
        }
        SiteList.ItemsSource = _rows;
        EnsureView();
        FillGroups();
        // The box starts ticked only when every row that has a password is checked; an empty list
        // leaves it unticked, and rows without a password are ignored.
        SelectAll.IsChecked = _rows.Count > 0 && _rows.All(r => r.Checked || r.Password is null);
        UpdateStatus();
    }

    // ── Search + group filter (client-side over the already-loaded rows) ──

    private readonly ObservableCollection<Row> _rows = new();
    private System.ComponentModel.ICollectionView _view = null!;
    private string _search = "", _group = "";

    // ── Select all / selection count (passwordless rows can never be selected) ──
    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var on = SelectAll.IsChecked == true;
        foreach (var r in _rows)
            if (r.Password is not null)
                r.Checked = on;
        // Items.Refresh is needed because Row does not raise change notifications, so the check
        // boxes would otherwise keep showing their old state.
        SiteList.Items.Refresh();
        UpdateStatus();
    }

    private void EnsureView()
    {
        // The view is created only once; its filter reads _search and _group each time it runs, so
        // the handlers only have to call Refresh after updating those fields.
        if (_view is not null) return;
        _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => o is Row r && RowVisible(r);
    }

    private bool RowVisible(Row r) =>
        FleetSelect.Matches(r.Name, r.Host, r.Folder, _group, _search);

    /// <summary>
    /// This applies the same predicate as the view filter directly to _rows, so counts and bulk
    /// selection match what is on screen without reading the view.
    /// </summary>
    private IEnumerable<Row> VisibleRows() => _rows.Where(RowVisible);

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        _search = SearchBox.Text.Trim();
        EnsureView();
        _view.Refresh();
        UpdateStatus();
    }

    private void Group_Changed(object sender, SelectionChangedEventArgs e)
    {
        // A null selection becomes an empty string before it is passed to FleetSelect.Matches.
        _group = GroupBox.SelectedItem as string ?? "";
        EnsureView();
        _view.Refresh();
        UpdateStatus();
    }

    private void FillGroups()
    {
        GroupBox.ItemsSource = FleetSelect.GroupList(_rows.Select(r => r.Folder));
        // Selecting the first entry can raise Group_Changed. That handler calls EnsureView itself,
        // so it works even when it runs while the dialog is still loading.
        GroupBox.SelectedIndex = 0;
    }

    private void SelectVisible_Click(object sender, RoutedEventArgs e) => SetVisible(true);
    private void DeselectVisible_Click(object sender, RoutedEventArgs e) => SetVisible(false);
    private void SetVisible(bool on)
    {
        // Only visible rows change; rows hidden by the current filter keep their checked state,
        // and Distribute_Click still uploads to them.
        foreach (var r in VisibleRows())
            if (r.Password is not null)   // a site without a password is never selected
                r.Checked = on;
        SiteList.Items.Refresh();
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Example: 10 rows, 7 with a password, 4 of those checked, and a filter showing 5 gives 4
        // selected, 10 sites, 7 with a password, 3 skipped, plus the "5 shown" suffix.
        var runnable = _rows.Count(r => r.Password is not null);          // selectable
        var selected = _rows.Count(r => r.Checked && r.Password is not null);
        var shown = VisibleRows().Count();
        var filtered = shown == _rows.Count ? "" : string.Format(L10n.T(" · {0} gösteriliyor"), shown);
        StatusText.Text = string.Format(L10n.T("{0} site SEÇİLİ · {1} site ({2} parolalı, {3} atlanacak)"),
            selected, _rows.Count, runnable, _rows.Count - runnable) + filtered;
    }

    /// <summary>Every local file for every selected target.</summary>
    internal static List<TransferItem> BuildItems(
        IEnumerable<(Site Site, string? Password)> targets,
        IReadOnlyList<string> files, string remoteDir) =>
        [.. from t in targets
           from f in files
           select new TransferItem
           {
               // The result has one item per target and file, ordered by target first and then by
               // file. For example, 3 sites × 4 files gives 12 items, each uploaded under
               // remoteDir using only the file's name.
               Site = t.Site, Password = t.Password,
               Direction = TransferDirection.Upload,
               LocalPath = f, RemotePath = RemotePath.Combine(remoteDir, Path.GetFileName(f)),
               Size = new FileInfo(f).Length,
               RemoteRoot = remoteDir
           }];

    private void Distribute_Click(object sender, RoutedEventArgs e)
    {
        // Selected AND passworded rows are the only upload targets.
        var targets = _rows.Where(r => r.Checked && r.Password is not null).ToList();
        // The message is written to the status line and the dialog stays open, so the user can
        // select a site and try again.
        if (targets.Count == 0) { StatusText.Text = L10n.T("Parolası olan en az bir site seçin."); return; }
        var remoteDir = RemotePath.Normalize(RemotePathBox.Text.Trim());
        // Only the site and password pairs are copied into the items, so the queued transfers keep
        // no reference to the Row objects.
        var snapshot = (from t in targets select (t.Site, t.Password)).ToList();
        var items = BuildItems(snapshot, _files, remoteDir);
        App.Queue.EnqueueRange(items);
        QueuedAny = true;
        GalnozoMessage.Show(this,
            string.Format(L10n.T("{0} siteye × {1} dosya = {2} aktarım kuyruğa eklendi."),
                targets.Count, _files.Count, items.Count), L10n.T("Dağıt"), MessageBoxButton.OK, MessageBoxImage.Information);
        // Setting DialogResult closes the modal dialog; QueuedAny has already been set for the
        // caller to read.
        DialogResult = true;
    }
}
