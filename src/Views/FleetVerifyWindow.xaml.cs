/*
 * Lets the user verify chosen local files and folders against the same remote directory on many
 * saved sites at once, then optionally queue re-uploads for files found wrong. The constructor
 * builds one Row per site and a filtered view over them; Verify_Click checks each checked row that
 * has a password in parallel and stores per-site results in _last, with the verified directory in
 * _lastDir. Fix_Click and Copy_Click only read what the last run stored, so they have nothing to
 * act on until a verification has completed. Closing the window or starting a new run cancels any
 * run still in progress.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using static ObnoTra.Services.FleetVerify;

namespace ObnoTra.Views;

public partial class FleetVerifyWindow : Window
{
    /// <summary>
    /// One site in the list; Result changes notify the view, but Checked and Problem do not, so
    /// code that changes them directly refreshes the list or the view itself.
    /// </summary>
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        public required Site Site { get; init; }
        public string Folder { get; init; } = "";
        public bool Checked { get; set; }
        public string? Password { get; init; }   // null=yok → verify yalnızca parolalıları seçer

        public string Name => Site.Name;
        public string Host => Site.Host;
        public string PassLabel => Password == null ? "yok" : "var";

        string _result = "";
        public string Result
        {
            get => _result;
            set { _result = value; Raise(nameof(Result)); Raise(nameof(ResultBrush)); }
        }
        public bool? Problem { get; set; }
        /// <summary>
        /// Brush picked from Problem: null (not yet checked or still running) gets the secondary
        /// text brush, true the danger brush, false the success brush; it is re-read only when
        /// Result is set.
        /// </summary>
        public Brush ResultBrush => Problem is null ? (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]!
                                  : (bool)Problem ? Themes.Res("DangerBrush") : Themes.Res("SuccessBrush");

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        void Raise(string n) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    readonly ObservableCollection<Row> _rows = new();
    readonly List<string> _files, _dirs;
    /// <summary>
    /// Results of the most recent run, keyed by site Id rather than by row, so the fix step can
    /// match them back to rows later.
    /// </summary>
    List<(System.Guid Site, SiteResult Res)> _last = new();
    /// <summary>
    /// Directory used by the last run; the fix step queues uploads into this, not into whatever is
    /// in the path box now.
    /// </summary>
    string _lastDir = "/";
    CancellationTokenSource? _cts;
    readonly System.ComponentModel.ICollectionView _view;

    public FleetVerifyWindow(IEnumerable<string> localPaths, string remoteDir)
    {
        InitializeComponent();
        DialogLayout.FillLastColumn(SiteList);
        L10n.Apply(this);
        var paths = localPaths.ToList();
        _files = paths.Where(File.Exists).ToList();
        _dirs = paths.Where(Directory.Exists).ToList();
        // Klasörler özyinelemeli denetlenir; sitenin aktarım filtresinden geçer.
        var lines = new List<string>();
        // Preview lists at most five file names and four folder names; for example 7 files show 5
        // names followed by " …".
        if (_files.Count > 0) lines.Add(string.Format(L10n.T("{0} dosya: "), _files.Count) +
            string.Join(", ", _files.Take(5).Select(Path.GetFileName)) + (_files.Count > 5 ? " …" : ""));
        if (_dirs.Count > 0) lines.Add(string.Format(L10n.T("{0} klasör (ÖZYİNELEMELİ): "), _dirs.Count) +
            string.Join(", ", _dirs.Take(4).Select(Path.GetFileName)) + (_dirs.Count > 4 ? " …" : ""));
        FilesText.Text = lines.Count > 0 ? L10n.T("Doğrulanacak — ") + string.Join("  ·  ", lines)
                                         : L10n.T("Doğrulanacak bir şey seçilmedi.");
        // Extras comparison only applies to folder trees, so the box is enabled and ticked only
        // when at least one folder was given.
        ExtrasBox.IsEnabled = _dirs.Count > 0;
        ExtrasBox.IsChecked = _dirs.Count > 0;
        RemotePathBox.Text = string.IsNullOrWhiteSpace(remoteDir) ? "/" : remoteDir;

        foreach (var (site, folder) in FleetSelect.Walk(App.Sites.Root))
        {
            var pw = FleetSelect.ResolvePassword(site);
            // Rows without a resolvable password are still listed but start unchecked, and every
            // selection path below skips them.
            _rows.Add(new Row { Site = site, Folder = folder, Password = pw, Checked = pw != null });
        }
        SiteList.ItemsSource = _rows;

        // Filtre/ara/gruplama CollectionView üzerinde
        _view = CollectionViewSource.GetDefaultView(_rows);
        _view.Filter = o => o is Row r && RowVisible(r);

        GroupBox.ItemsSource = FleetSelect.GroupList(_rows.Select(r => r.Folder));
        GroupBox.SelectedIndex = 0;
        // Select-all starts ticked only if every row is either checked or passwordless, that is
        // when all selectable rows are already selected.
        SelectAll.IsChecked = _rows.Count > 0 && _rows.All(r => r.Checked || r.Password is null);
        UpdateSel();

        // Pencere kapanınca arka plandaki tarama iptal edilir
        Closed += (_, _) => _cts?.Cancel();
    }

    bool RowVisible(Row r)
    {
        // Only rows known to be fine (Problem == false) are hidden; rows not yet checked (null)
        // stay visible.
        if (OnlyProblems.IsChecked == true && r.Problem == false) return false;
        return FleetSelect.Matches(r.Name, r.Host, r.Folder, _group, _search);
    }

    IEnumerable<Row> VisibleRows() => _rows.Where(RowVisible);
    string _search = "";
    string _group = "";
    void Search_Changed(object s, TextChangedEventArgs e) { _search = SearchBox.Text.Trim(); _view.Refresh(); UpdateSel(); }
    void Group_Changed(object s, SelectionChangedEventArgs e) { _group = GroupBox.SelectedItem as string ?? ""; _view.Refresh(); UpdateSel(); }
    void OnlyProblems_Click(object s, RoutedEventArgs e) { _view.Refresh(); UpdateSel(); }
    void SelectVisible_Click(object s, RoutedEventArgs e) => SetVisible(true);
    void DeselectVisible_Click(object s, RoutedEventArgs e) => SetVisible(false);
    void SetVisible(bool on)
    {
        // Checked has no change notification, so Items.Refresh redraws the checkboxes after the
        // bulk change.
        foreach (var r in VisibleRows()) if (r.Password != null) r.Checked = on;
        SiteList.Items.Refresh(); UpdateSel();
    }
    void SelectAll_Click(object s, RoutedEventArgs e)
    {
        var on = SelectAll.IsChecked == true;
        foreach (var r in _rows) if (r.Password != null) r.Checked = on;
        SiteList.Items.Refresh(); UpdateSel();
    }

    /// <summary>
    /// Shows selected selectable rows, visible rows and total rows; hidden rows still count as
    /// selected.
    /// </summary>
    void UpdateSel() => SelCount.Text = string.Format(L10n.T("{0} site seçili ({1} / {2} gösteriliyor)"),
        _rows.Count(r => r.Checked && r.Password != null), VisibleRows().Count(), _rows.Count);

    async void Verify_Click(object sender, RoutedEventArgs e)
    {
        // Checked rows without a password are ignored, matching what the selection count shows.
        var targets = _rows.Where(r => r.Checked && r.Password != null).ToList();
        if (targets.Count == 0) { StatusText.Text = L10n.T("Parolası olan en az bir site seçin."); return; }
        if (_files.Count == 0 && _dirs.Count == 0)
        { StatusText.Text = L10n.T("Doğrulanacak yerel dosya ya da klasör yok."); return; }

        var mode = (ModeBox.SelectedItem as ComboBoxItem)?.Tag as string == "Hash"
            ? CompareMode.Hash : CompareMode.Size;
        var dir = RemotePath.Normalize(RemotePathBox.Text.Trim());
        // Every chosen file maps to the remote directory plus its file name only, so files from
        // different local folders land side by side, and two files with the same name get the same
        // remote path.
        var pairs = _files.Select(f => (Local: f, Remote: RemotePath.Combine(dir, Path.GetFileName(f)))).ToList();
        var extras = ExtrasBox.IsChecked == true;

        // A new run cancels the previous one before replacing its token source, so late updates
        // from the old run end as cancelled.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        VerifyBtn.IsEnabled = false;
        CopyBtn.IsEnabled = false;
        FixBtn.IsEnabled = false;
        foreach (var r in targets) { r.Result = L10n.T("sırada…"); r.Problem = null; }

        _last = new();
        _lastDir = dir;
        // paralellik: genel eş zamanlılık ayarı, kaba üst sınır 8
        var gate = new SemaphoreSlim(Math.Max(1, Math.Min(8, App.Settings.GlobalMaxConcurrent)));
        int done = 0;

        // Checks one site: waits for a gate slot, verifies the loose files, then each folder tree,
        // and posts every UI change through the Dispatcher.
        async Task One(Row row)
        {
            try
            {
                await gate.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancelled while still waiting, so no slot was taken and Release must not run;
                // hence the early return before the try/finally.
                await Dispatcher.InvokeAsync(() => row.Result = L10n.T("iptal edildi"));
                return;
            }
            try
            {
                await Dispatcher.InvokeAsync(() => row.Result = L10n.T("denetleniyor…"));
                var res = new SiteResult { SiteName = row.Site.Name };
                if (pairs.Count > 0)
                {
                    var sr = await FleetVerify.VerifySiteAsync(row.Site, row.Password!, pairs, mode, ct);
                    res.Error = sr.Error;
                    res.Files.AddRange(sr.Files);
                }
                foreach (var d in _dirs)
                {
                    // The first error, from the file check or an earlier folder, stops the
                    // remaining folders for this site.
                    if (res.Error != null) break;
                    // The trailing separator is trimmed so GetFileName yields the folder name: a
                    // local path ending in "assets" plus a separator, with dir "/www", gives
                    // "/www/assets".
                    var rootD = RemotePath.Combine(dir, Path.GetFileName(d.TrimEnd(Path.DirectorySeparatorChar)));
                    var tr = await FleetVerify.VerifyTreeAsync(row.Site, row.Password!, d, rootD, mode, extras,
                                                               TransferFilter.For(row.Site), ct);
                    if (tr.Error != null) { res.Error = tr.Error; break; }
                    res.Files.AddRange(tr.Files);
                }
                // Several site checks can finish at the same time, so adds are locked; done is
                // likewise bumped with Interlocked.
                lock (_last) _last.Add((row.Site.Id, res));
                await Dispatcher.InvokeAsync(() =>
                {
                    row.Result = res.Summary;
                    row.Problem = !res.AllOk;
                    StatusText.Text = string.Format(L10n.T("{0} / {1} site denetlendi"), Interlocked.Increment(ref done), targets.Count);
                });
            }
            catch (OperationCanceledException)
            {
                await Dispatcher.InvokeAsync(() => row.Result = L10n.T("iptal edildi"));
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() => { row.Result = L10n.T("hata: ") + SessionSecretMask.UserMessage(ex); row.Problem = true; });
            }
            finally { gate.Release(); }
        }

        try
        {
            await Task.WhenAll(targets.Select(One));
            // Cancelled sites and sites that threw never reach _last, so these counts cover only
            // sites that completed.
            var probs = _last.Count(r => !r.Res.AllOk);
            StatusText.Text = probs == 0
                ? string.Format(L10n.T("{0} sitenin hepsinde dosyalar yerinde ve doğru."), _last.Count)
                : string.Format(L10n.T("{0} site denetlendi — {1} SİTEDE SORUN VAR (ayrıntı satırlarda)."), _last.Count, probs);
            CopyBtn.IsEnabled = _last.Count > 0;
            FixBtn.IsEnabled = FleetVerify.Fixable(_last.Select(r => r.Res)).Count > 0;
            // When problems exist the filter switches to problem rows only, and Refresh applies it
            // because Problem changes do not notify the view.
            if (probs > 0) OnlyProblems.IsChecked = true;
            _view.Refresh();
        }
        finally { VerifyBtn.IsEnabled = true; }
    }

    /// <summary>Düzeltme planından yükleme kuyruğu öğeleri (saf, test edilir).</summary>
    internal static List<TransferItem> BuildFixItems(IEnumerable<(Site Site, string Password, FileResult Fix)> plan, string verifiedDir)
    {
        // Each planned fix becomes an upload of the local file to the recorded remote path, with
        // the size read from disk when the item is built and the verified directory normalized as
        // the root.
        return plan.Select(p => new TransferItem { Site = p.Site, Password = p.Password,
            Direction = TransferDirection.Upload, LocalPath = p.Fix.LocalPath, RemotePath = p.Fix.RemotePath,
            Size = new FileInfo(p.Fix.LocalPath).Length,
            RemoteRoot = RemotePath.Normalize(verifiedDir) }).ToList();
    }

    /// <summary>Sonuçlar satırlarla site kimliğine göre eşlenir (saf, test edilir).
    /// Kimliği yinelenen ya da parolasız satırlar ve yinelenen sonuçlar atlanır —
    /// düzeltme YANLIŞ hedefe gidemez.</summary>
    internal static List<(Row Row, FileResult Fix)> MatchFixPlan(IEnumerable<Row> rows, IEnumerable<(Guid Site, SiteResult Res)> results)
    {
        // A site Id is usable only if exactly one row has it and that row has a password; two rows
        // sharing an Id both drop out.
        var byId = rows.GroupBy(r => r.Site.Id).Where(g => g.Count() == 1 && g.Single().Password != null).ToDictionary(g => g.Key, g => g.Single());
        var plan = new List<(Row, FileResult)>();
        // Results that appear more than once for the same site Id are skipped entirely, as are
        // results whose Id has no usable row.
        foreach (var g in results.GroupBy(r => r.Site).Where(g => g.Count() == 1))
        {
            var (siteId, sr) = g.Single();
            if (!byId.TryGetValue(siteId, out var row)) continue;
            foreach (var (_, f) in FleetVerify.Fixable(new[] { sr }))
                plan.Add((row, f));
        }
        return plan;
    }

    /// <summary>Onay metni (saf, test edilir). Dosya SAYISI ve HEDEF açık söylenir.</summary>
    internal static string FormatFixPrompt(IReadOnlyList<(Row Row, FileResult Fix)> plan, string verifiedDir, out int siteCount)
    {
        // Sites are counted distinctly by Id: three files on two sites, one of them Missing, reads
        // as 2 sites, 3 files, 1 missing and 2 different.
        siteCount = plan.Select(p => p.Row.Site.Id).Distinct().Count();
        var missing = plan.Count(p => p.Fix.State == FleetVerify.FileState.Missing);
        return string.Format(L10n.T("{0} sitede {1} dosya yeniden yüklenecek ({2} eksik, {3} farklı).\n\nHedef klasör: {4}\n\nKuyruğa eklensin mi?"),
            siteCount, plan.Count, missing, plan.Count - missing, verifiedDir);
    }

    void Fix_Click(object sender, RoutedEventArgs e)
    {
        var plan = MatchFixPlan(_rows, _last);
        if (plan.Count == 0)
        {
            // Reached only with an empty plan: counts files in NoSource or Undecided state plus
            // fixable files that found no unique row, along with sites that ended with an error.
            var unsure = _last.Sum(r => r.Res.Files.Count(f => f.State is FleetVerify.FileState.NoSource or FleetVerify.FileState.Undecided))
                       + _last.Sum(r => FleetVerify.Fixable(new[] { r.Res }).Count);
            var errs = _last.Count(r => r.Res.Error != null);
            StatusText.Text = unsure > 0 || errs > 0
                ? string.Format(L10n.T("Kesin sorunlu dosya yok. ({0} belirsiz, {1} bağlanamayan site elle incelenmeli — emin olmadan üzerine yazılmaz.)"), unsure, errs)
                : L10n.T("Düzeltilecek bir şey yok.");
            return;
        }
        var text = FormatFixPrompt(plan, _lastDir, out var siteCount);
        // Nothing is queued unless the user explicitly answers Yes.
        if (GalnozoMessage.Show(this, text, L10n.T("Sorunluları kuyruğa al"),
                             MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;
        var items = BuildFixItems(plan.Select(p => (p.Row.Site, p.Row.Password!, p.Fix)), _lastDir);
        App.Queue.EnqueueRange(items);
        StatusText.Text = string.Format(L10n.T("{0} dosya kuyruğa eklendi ({1} site). "), items.Count, siteCount) + "Kuyruk sekmesinden izleyebilirsiniz.";
        // Disabled after queuing so the same plan cannot be enqueued twice; a new run enables it
        // again.
        FixBtn.IsEnabled = false;
    }

    void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (_last.Count == 0) return;
        // Report mode is read from the box as it is now, not from the mode the last run used.
        var mode = (ModeBox.SelectedItem as ComboBoxItem)?.Tag as string == "Hash" ? CompareMode.Hash : CompareMode.Size;
        try { Clipboard.SetText(FleetVerify.Report(_last.Select(r => r.Res), mode)); StatusText.Text = L10n.T("Rapor panoya kopyalandı."); }
        catch (Exception ex) { StatusText.Text = L10n.T("Panoya kopyalanamadı: ") + SessionSecretMask.UserMessage(ex); }
    }
}
