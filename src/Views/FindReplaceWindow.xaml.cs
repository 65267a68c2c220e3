/*
 * Lists every site from the application's site tree with its resolved password, lets the user
 * filter and check sites, then searches and optionally replaces text in the same remote path on
 * each checked site in turn. Search text and the group choice drive both the list's collection
 * view and VisibleRows, which share one predicate, so counts and bulk actions match what is shown.
 * Run builds the find regex and an optional file-mask regex, connects to each site, gets the file
 * list from FindReplaceWalk, and hands the files to FindReplaceRunner.ProcessAsync, writing a
 * result into each row. Rows without a password are never processed. With backup on, a save
 * callback copies each original file into a timestamped local folder, and one
 * CancellationTokenSource per run is cancelled when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Çok sitede bul/değiştir: seçili sitelerde aynı yoldaki dosyalarda metni bulup değiştirir.
/// Site listesi arama ve grup seçimiyle süzülür; görünenler topluca seçilip bırakılabilir.
/// Önizleme sunucuya yazmaz; "Uygula" değiştirmeden önce bir kez onay sorar.
/// </summary>
public partial class FindReplaceWindow : Window
{
    /// <summary>
    /// Only Result raises PropertyChanged, so code that changes Checked must call
    /// SiteList.Items.Refresh() for the check boxes to update.
    /// </summary>
    public sealed class Row : System.ComponentModel.INotifyPropertyChanged
    {
        public required Site Site { get; init; }
        public bool Checked { get; set; }
        /// <summary>Sitenin bulunduğu klasör (filtre için).</summary>
        public string Folder { get; init; } = "";
        /// <summary>Bağlanırken kullanılacak parola; null ise site işlenmez.</summary>
        public string? Password { get; init; }
        public string Name => Site.Name;
        public string Host => Site.Host;
        public string PassLabel => Password == null ? "yok" : "var";
        private string _result = "";
        public string Result
        {
            get => _result;
            set { _result = value; PropertyChanged?.Invoke(this, new(nameof(Result))); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly ObservableCollection<Row> _rows = [];
    /// <summary>Durum satırının ipucunda gösterilen akış notları (en çok 200).</summary>
    private readonly List<string> _notes = [];

    /// <summary>Notu maskeleyip ekler ve durum satırının ipucunu tüm notlarla günceller.</summary>
    private void Note(string s)
    {
        // Notes are masked before they are stored. After 200 notes, new ones are dropped, but the
        // tooltip is still rebuilt from the stored ones.
        if (_notes.Count < 200) _notes.Add(SessionSecretMask.MaskAll(s));
        StatusText.ToolTip = string.Join(Environment.NewLine, _notes);
    }

    /// <summary>
    /// This is replaced on every run, and the previous one is cancelled first, so an earlier run
    /// that is still looping stops at its next token check.
    /// </summary>
    private CancellationTokenSource? _cts;
    private System.ComponentModel.ICollectionView? _view;
    private string _search = "", _group = "";

    public FindReplaceWindow()
    {
        InitializeComponent();
        DialogLayout.FillLastColumn(SiteList);
        L10n.Apply(this);
        foreach (var (s, folder) in FleetSelect.Walk(App.Sites.Root))
        {
            var pass = FleetSelect.ResolvePassword(s);
            // A row starts checked exactly when a password was resolved.
            _rows.Add(new Row { Site = s, Folder = folder, Password = pass, Checked = pass != null });
        }
        SiteList.ItemsSource = _rows;
        _view = System.Windows.Data.CollectionViewSource.GetDefaultView(_rows);
        // The filter reads _group and _search when it is evaluated, so handlers must assign those
        // fields before calling Refresh.
        _view.Filter = o => o is Row r && FleetSelect.Matches(r.Name, r.Host, r.Folder, _group, _search);
        GroupBox.ItemsSource = FleetSelect.GroupList(_rows.Select(r => r.Folder));
        GroupBox.SelectedIndex = 0;
        // Every row is built with Checked equal to having a password, so this is true whenever
        // there is at least one row and false when the list is empty.
        SelectAll.IsChecked = _rows.Count > 0 && _rows.All(r => r.Checked || r.Password == null);
        UpdateSel();
        // Cancelling on close ends the site loop at its next check and is passed into every
        // awaited remote call.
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

    /// <summary>
    /// This repeats the view's filter over _rows instead of reading _view, so bulk selection and
    /// the shown count follow the current search and group.
    /// </summary>
    private IEnumerable<Row> VisibleRows() => _rows.Where(r => FleetSelect.Matches(r.Name, r.Host, r.Folder, _group, _search));

    private void SelectVisible_Click(object sender, RoutedEventArgs e) => SetVisible(true);
    private void DeselectVisible_Click(object sender, RoutedEventArgs e) => SetVisible(false);

    private void SetVisible(bool on)
    {
        foreach (var r in VisibleRows())
            if (r.Password != null) r.Checked = on; // Parolasız siteyi seçmek anlamsız
        SiteList.Items.Refresh();
        UpdateSel();
    }

    private void UpdateSel()
    {
        // Only checked rows with a password are counted as selected. For example, with 5 rows, 3
        // of them checked with passwords and 4 matching the filter, this shows 3, 4 and 5.
        SelCount.Text = string.Format(L10n.T("{0} site seçili ({1} / {2} gösteriliyor)"), _rows.Count(r => r.Checked && r.Password != null), VisibleRows().Count(), _rows.Count);
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        var on = SelectAll.IsChecked == true;
        foreach (var r in _rows)
            if (r.Password != null) r.Checked = on; // Parolasız siteyi işaretlemek anlamsız
        SiteList.Items.Refresh();
        UpdateSel();
    }

    /// <summary>"Bul" metninden regex kurar; düz metin kaçışlanır, zaman aşımı aramada
    /// takılmayı (ReDoS) önler.</summary>
    private Regex? BuildRegex()
    {
        var pat = FindBox.Text;
        if (string.IsNullOrEmpty(pat)) return null;
        var opt = CaseSensitive.IsChecked == true ? RegexOptions.None : RegexOptions.IgnoreCase;
        // In plain mode the text is escaped, so "a.b" matches only the literal "a.b". An invalid
        // pattern throws ArgumentException, which Run catches, and the 500 ms timeout makes a
        // match throw once it runs too long.
        return new Regex(UseRegex.IsChecked == true ? pat : Regex.Escape(pat), opt, TimeSpan.FromMilliseconds(500));
    }

    private async void Preview_Click(object sender, RoutedEventArgs e) => await Run(apply: false);

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        // The count is taken here only for the confirmation text. Run builds its own target list
        // again.
        int n = _rows.Count(r => r.Checked && r.Password != null);
        if (n == 0) { StatusText.Text = L10n.T("Site seçin."); return; }
        if (GalnozoMessage.Show(this,
            string.Format(L10n.T("{0} sitede \"{1}\" dosyasında değişiklik yapılıp SUNUCUYA YAZILACAK. Devam edilsin mi?"), n, PathBox.Text.Trim()) + (Backup.IsChecked == true ? L10n.T("\n\nDeğişiklikten önce yedek alınacak.") : "\n\nYEDEK ALINMAYACAK."), L10n.T("Uygula"),
            MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        await Run(apply: true);
    }

    private async System.Threading.Tasks.Task Run(bool apply)
    {
        Regex? rx;
        try { rx = BuildRegex(); }
        catch (ArgumentException ex) { StatusText.Text = L10n.T("hata: ") + ex.Message; return; }
        var path = PathBox.Text.Trim();
        if (rx == null || string.IsNullOrEmpty(path)) { StatusText.Text = L10n.T("Yol ve 'Bul' metni gerekli."); return; }
        var repl = ReplaceBox.Text ?? "";
        var mask = MaskBox.Text.Trim();
        var recursive = RecursiveChk.IsChecked == true;
        // An empty mask means the path names a single file. Otherwise the path is the folder where
        // the walk starts.
        var maskRx = string.IsNullOrWhiteSpace(mask) ? null : MaskToRegex(mask);

        // This snapshot is taken once, so ticking or unticking sites during a run does not change
        // which sites are processed.
        var targets = _rows.Where(r => r.Checked && r.Password != null).ToList();
        if (targets.Count == 0) { StatusText.Text = L10n.T("Site seçin."); return; }

        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        PreviewBtn.IsEnabled = ApplyBtn.IsEnabled = false;
        foreach (var r in targets) r.Result = L10n.T("bekliyor...");
        _notes.Clear();
        StatusText.ToolTip = null;

        int done = 0, changed = 0, errors = 0;
        string? backupDir = null;
        if (apply && Backup.IsChecked == true)
        {
            // One folder per run is named after the local time to the second, and it is created
            // even if nothing is written later.
            backupDir = Path.Combine(AppPaths.DataDir, "yedek", DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture));
            Directory.CreateDirectory(backupDir);
        }

        foreach (var r in targets)
        {
            // Cancellation is checked here only between sites. Inside a site it works through the
            // token passed to each call.
            if (ct.IsCancellationRequested) break;
            try
            {
                // The null-forgiving operator holds because targets keeps only rows whose password
                // is set.
                var c = new ReconnectingClient(RemoteClientFactory.Create(r.Site, r.Password!)) { Enabled = true };
                try
                {
                    await c.ConnectAsync(ct);
                    var walkSkipped = 0;
                    List<string> files;
                    if (string.IsNullOrWhiteSpace(mask))
                    {
                        // The apply flag is passed on, so the check may differ between preview and
                        // apply. A false result skips the site.
                        if (!await FindReplaceWalk.SingleFileAllowedAsync(c, path, apply, ct))
                            files = [];
                        else files = [path];
                        // The continue skips the done++ and the status update at the end of the
                        // loop, so the count is increased here, and the status text is not
                        // refreshed until a later site finishes.
                        if (files.Count == 0) { r.Result = L10n.T("atlandı (bağlantı ya da doğrulanamadı)"); done++; continue; }
                    }
                    else
                    {
                        var walk = await FindReplaceWalk.ListAsync(c, path, maskRx!, recursive, apply, ct);
                        // A non-null RootRefused means the starting folder itself was refused. The
                        // whole site is skipped and the reason is kept as a note.
                        if (walk.RootRefused is { } rootRefused) { r.Result = L10n.T("atlandı (başlangıç klasörü bağlantı)"); Note(rootRefused); done++; continue; }
                        files = walk.Files;
                        // Atlanan klasörler sayılır ve her biri akış notu olarak yazılır.
                        walkSkipped = walk.Skipped.Count;
                        foreach (var s in walk.Skipped) Note(r.Site.Name + ": " + s);
                    }
                    // Uygula'da ve yedek seçiliyse, yazmadan önce dosyanın yedeği alınır:
                    Func<string, string, Task>? save = null;
                    if (apply && backupDir != null)
                        save = async (fp, tmp) =>
                        {
                            // The backup path is the backup folder, then a folder from the first 8
                            // characters of the site id in "N" form plus "-" and the sanitized
                            // site name, then each sanitized segment of the remote path. For
                            // example, "/var/www/a.php" on site "Shop" becomes the backup folder,
                            // then "<8 chars>-Shop", then "var", "www" and "a.php".
                            var parts = new List<string> { backupDir, r.Site.Id.ToString("N")[..8] + "-" + Sanitize(r.Site.Name) };
                            foreach (var part in fp.TrimStart('/').Split('/', StringSplitOptions.RemoveEmptyEntries)) parts.Add(Sanitize(part));
                            var dest = Path.GetFullPath(Path.Combine(parts.ToArray()));
                            // The full path must still start with the backup folder. A segment
                            // that resolves outside it raises an IOException, so nothing is copied
                            // for that file.
                            if (!dest.StartsWith(Path.GetFullPath(backupDir), StringComparison.OrdinalIgnoreCase))
                                throw new IOException(L10n.T("Yedek yolu kök dışına çıkıyor."));
                            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                            // Aynı adda yedek varsa numaralı yeni bir ad seçilir, öncekinin üstüne yazılmaz:
                            if (File.Exists(dest))
                            {
                                var stem = Path.Combine(Path.GetDirectoryName(dest)!, Path.GetFileNameWithoutExtension(dest));
                                var ext = Path.GetExtension(dest);
                                int k = 1;
                                while (File.Exists($"{stem} ({k}){ext}") && k < 10000) k++;
                                dest = $"{stem} ({k}){ext}";
                            }
                            File.Copy(tmp, dest, overwrite: false);
                            // Each line maps site, remote path and local copy, separated by tabs.
                            // Any failure while writing this line is ignored.
                            try { await File.AppendAllTextAsync(Path.Combine(backupDir, "eslesme.txt"), $"{r.Site.Name}\t{fp}\t{dest}\n", ct); } catch { }
                        };
                    // İndirme, eşleştirme ve yazma ortak çalıştırıcıda yapılır.
                    var run = await FindReplaceRunner.ProcessAsync(c, files, rx, repl, apply, save, ct, r.Site);
                    foreach (var u in run.LockSkipped)
                        Note(string.Format(L10n.T("{0}: {1} — başka bir aktarım bu dosyaya yazıyor, atlandı."), r.Site.Name, u));
                    foreach (var note in run.Notes) Note(r.Site.Name + ": " + note);
                    var (matches, nFiles, wrote) = (run.Matches, run.Files, run.Written);
                    // This counts sites that had at least one file error, not the number of
                    // failing files.
                    if (run.Errors > 0) errors++;
                    // A preview reports files with matches, while apply reports the files that
                    // were actually written.
                    if (!apply)
                        r.Result = matches > 0 ? string.Format(L10n.T("{0} dosyada {1} eşleşme"), nFiles, matches) : L10n.T("eşleşme yok");
                    else if (wrote == 0)
                        r.Result = L10n.T("eşleşme yok — atlandı");
                    else
                    {
                        r.Result = string.Format(L10n.T("{0} dosyada {1} değişiklik yazıldı ✓"), wrote, matches);
                        changed++;
                    }
                    // Atlanan klasörler ve hatalı dosyalar sonuca eklenir.
                    if (walkSkipped > 0) r.Result += " " + string.Format(L10n.T("({0} klasör atlandı: bağlantı/erişilemedi)"), walkSkipped);
                    if (run.Errors > 0) r.Result += " " + string.Format(L10n.T("({0} dosyada hata — ayrıntı durum satırında)"), run.Errors);
                    await c.DisconnectAsync();
                }
                finally { await c.DisposeAsync(); }
            }
            catch (OperationCanceledException) { r.Result = L10n.T("iptal"); break; }
            catch (Exception ex) { r.Result = L10n.T("hata: ") + SessionSecretMask.UserMessage(ex); errors++; }
            // Sites that failed are counted as processed too.
            done++;
            StatusText.Text = string.Format(L10n.T("{0}/{1} işlendi"), done, targets.Count) + (apply ? string.Format(L10n.T(", {0} yazıldı"), changed) : "") + (errors > 0 ? string.Format(L10n.T(", {0} hata"), errors) : "");
        }

        PreviewBtn.IsEnabled = ApplyBtn.IsEnabled = true;
        // The backup folder is shown only when at least one site had something written.
        if (apply && backupDir != null && changed > 0) StatusText.Text += "  (yedek: " + backupDir + ")";
    }

    /// <summary>Dosya maskesini (";", "," ya da boşlukla ayrılmış * ve ? kalıpları) büyük/küçük
    /// harf duyarsız bir regex'e çevirir.</summary>
    private static Regex MaskToRegex(string mask)
    {
        // A mask made only of separators, such as ";;", gives no parts and falls back to "*". The
        // mask "*.php;*.HTML" becomes "^.*\.php$|^.*\.HTML$", matched ignoring case.
        var parts = mask.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) parts = ["*"];
        // Regex.Escape turns * into \* and ? into \?, so these replacements bring back only the
        // wildcards while every other character stays literal.
        var pattern = string.Join("|", parts.Select(p => "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$"));
        return new Regex(pattern, RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
    }

    private static string Sanitize(string s)
    {
        // Characters not allowed in file names become "_", and ".", ".." and empty or
        // whitespace-only names also become "_", so a segment can never point to a parent folder.
        foreach (var c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        if (s == "." || s == "..") s = "_";
        if (string.IsNullOrWhiteSpace(s)) s = "_";
        return s;
    }
}
