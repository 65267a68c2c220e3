/*
 * Searches local or remote folder trees for entries whose names match a wildcard mask, optionally
 * filtered by size, date and kind and by file content, and lists the hits in a grid. Search_Click
 * validates the inputs, cancels any running search and starts either SearchLocal on a worker
 * thread or SearchRemote on the UI context. Both walkers apply the shared _crit snapshot and route
 * content checks through MatchInBytes, which updates the skip counters shown in the final status
 * line. Double-clicking a hit raises a navigation event with its containing folder.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

public partial class FindFilesWindow : Window
{
    /// <summary>
    /// One result row; Preview is set only when a content pattern was used.
    /// </summary>
    public sealed class Hit
    {
        public string Name { get; init; } = "";
        public string Folder { get; init; } = "";
        /// <summary>
        /// Folders keep -1, which makes SizeLabel empty.
        /// </summary>
        public long Size { get; init; } = -1; // -1 = klasör
        public string SizeLabel => Size >= 0 ? Format.Size(Size) : "";
        public bool IsRemote { get; init; }
        /// <summary>
        /// İçerik eşlemesinde bulunan satırın önizlemesi;
        /// yalnız adı/maskesiyle eşleşen satırlar için boş.
        /// </summary>
        public string Preview { get; init; } = "";
    }

    /// <summary>
    /// Null when there is no remote connection; the constructor then disables the remote scope.
    /// </summary>
    private readonly Session? _session;
    private readonly string _localRoot;
    /// <summary>
    /// One source per search; a new search or closing the window cancels the previous one.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly System.Collections.ObjectModel.ObservableCollection<Hit> _hits = new();
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes; larger files skip content matching and are counted in
    /// _skippedBig.
    /// </summary>
    private const long MaxContentBytes = 5L * 1024 * 1024; // içerik araması üst sınırı

    /// <summary>
    /// Varsayılan boyut/tarih/tür ölçütü: pencere kutularından kurulan ölçüt
    /// boşsa arama bunu uygular.
    /// </summary>
    public SearchCriteria Criteria { get; set; } = SearchCriteria.Any;
    /// <summary>
    /// Set at the start of each search so both walkers read one fixed criteria object, either the
    /// form's criteria or the Criteria property when the form is empty.
    /// </summary>
    private SearchCriteria _crit = SearchCriteria.Any; // şu anki aramanın ölçütü

    /// <summary>
    /// Both events carry the hit's containing folder, not the file path.
    /// </summary>
    public event Action<string>? NavigateLocal;
    public event Action<string>? NavigateRemote;

    public FindFilesWindow(Session? session, string localPath)
    {
        InitializeComponent();
        DialogLayout.FillLastColumn(Results);
        L10n.Apply(this);
        _session = session;
        _localRoot = localPath;
        Results.ItemsSource = _hits;
        // Without a session the local scope is forced, so the root box always starts with a usable
        // path.
        ScopeRemote.IsEnabled = session != null;
        if (session == null) ScopeLocal.IsChecked = true;
        RootBox.Text = ScopeRemote.IsChecked == true ? session?.CurrentPath ?? "/" : localPath;
        // Switching scope resets the root box; the remote root follows the session's current path,
        // falling back to "/".
        ScopeRemote.Checked += (_, _) => RootBox.Text = _session?.CurrentPath ?? "/";
        ScopeLocal.Checked += (_, _) => RootBox.Text = _localRoot;
        Closed += (_, _) => _cts?.Cancel();
    }

    /// <summary>
    /// Boyut/tarih/tür kutularından ölçüt kurar. Geçersiz bir değer ya da
    /// çelişen bir aralık varsa null döner ve hata metnini verir.
    /// </summary>
    internal SearchCriteria BuildCriteria(out string? error)
    {
        error = null;
        // Each box is validated in turn and the first failure wins; the message prefixes the
        // offending text with the field label.
        if (!FilterForm.TryParseSize(MinSizeBox.Text, out var minSize, out var bad))
        { error = L10n.T("En az boyut: ") + bad; return null!; }
        if (!FilterForm.TryParseSize(MaxSizeBox.Text, out var maxSize, out bad))
        { error = L10n.T("En çok boyut: ") + bad; return null!; }
        if (!FilterForm.TryParseDate(AfterBox.Text, out var afterDate, out var badDate))
        { error = L10n.T("Şu tarihten sonra: ") + badDate; return null!; }
        if (!FilterForm.TryParseDate(BeforeBox.Text, out var beforeDate, out badDate))
        { error = L10n.T("Şu tarihten önce: ") + badDate; return null!; }
        if (!FilterForm.TryParseDays(DaysBox.Text, out var days, out bad))
        { error = L10n.T("Son N gün: ") + bad; return null!; }
        // Tek tek geçerli ama birlikte çelişen aralıkları erken yakala: ters bir
        // aralık hiçbir öğeyle eşleşmez ve sessizce 0 sonuç verirdi.
        if (minSize is { } lo && maxSize is { } hi && lo > hi)
        { error = L10n.T("En az boyut, en çok boyuttan büyük olamaz."); return null!; }
        if (afterDate is { } af && beforeDate is { } be && af > be)
        { error = L10n.T("'Şu tarihten sonra' değeri 'şu tarihten önce' değerinden sonra olamaz."); return null!; }
        // The valid values are re-encoded as one filter string, for example min 10 and max 100
        // with 7 days gives ">=10<=100>=7D", then handed to SearchCriteria.Parse together with the
        // kind.
        var filter = new StringBuilder();
        if (minSize is { } mn) filter.Append(">=").Append(mn.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (maxSize is { } mx) filter.Append("<=").Append(mx.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (afterDate is { } dAfter) filter.Append(">=").Append(FilterForm.FormatDate(dAfter));
        if (beforeDate is { } dBefore) filter.Append("<=").Append(FilterForm.FormatDate(dBefore));
        if (days is { } dd) filter.Append(">=").Append(dd.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('D');
        // Index 1 means files, 2 folders, and any other index, including no selection, means any
        // kind.
        var kind = KindBox.SelectedIndex switch
        {
            1 => SearchCriteria.ItemKind.File,
            2 => SearchCriteria.ItemKind.Folder,
            _ => SearchCriteria.ItemKind.Any,
        };
        return SearchCriteria.Parse(kind, filter.ToString(), out error);
    }

    /// <summary>
    /// Dosya adı kutusundaki desenleri (';', ',' ya da boşlukla ayrılmış)
    /// büyük/küçük harf duyarsız düzenli ifadeye çevirir; desen yoksa * kullanılır.
    /// </summary>
    private static Regex Wildcard(string mask)
    {
        // Example: "*.txt; a?c" splits into "*.txt" and "a?c" and becomes "^.*\.txt$|^a.c$". Each
        // part is escaped first, so only * and ? act as wildcards and every part must match the
        // whole name.
        var parts = mask.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) parts = ["*"];
        var regs = parts.Select(p => "^" + Regex.Escape(p).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");
        // The 250 ms timeout bounds each match against a name.
        return new Regex(string.Join("|", regs),
            RegexOptions.IgnoreCase, TimeSpan.FromMilliseconds(250));
    }

    private async void Search_Click(object s, RoutedEventArgs e)
    {
        // The previous search is cancelled before the list is cleared, so its late results cannot
        // mix into the new list.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        _hits.Clear();
        var rx = Wildcard(MaskBox.Text.Trim());
        var root = RootBox.Text.Trim();
        var crit = BuildCriteria(out var critErr);
        // Validation errors return before the button is disabled, leaving the window ready for
        // another try.
        if (crit == null) { StatusText.Text = critErr; return; }
        _crit = crit.IsEmpty ? Criteria : crit;
        var content = ContentMatch.Build(ContentBox.Text, RegexBox.IsChecked == true,
            CaseBox.IsChecked == true, out var contentError);
        if (contentError != null)
        {
            StatusText.Text = L10n.T("Geçersiz düzenli ifade: ") + contentError;
            return;
        }
        SearchBtn.IsEnabled = false;
        StatusText.Text = L10n.T("Aranıyor...");
        // The skip counters are reset per search because the status line reports only the current
        // run.
        _skippedBig = _skippedBinary = _skippedTimeout = 0;
        int count = 0;
        try
        {
            if (ScopeLocal.IsChecked == true)
            {
                // The local walk runs on a worker thread; it adds hits through the Dispatcher
                // because _hits is bound to the grid.
                await Task.Run(() => SearchLocal(root, rx, content, ct, ref count), ct);
            }
            else if (_session != null)
            {
                // The remote walk is awaited on the UI context, so its continuations and the
                // progress callback can touch _hits and StatusText directly.
                await SearchRemote(root, rx, content, ct, v =>
                {
                    count = v;
                    StatusText.Text = string.Format(L10n.T("{0} sonuç..."), v);
                });
            }
            // The timeout count appears in the note only when it is non-zero; otherwise the
            // shorter big/binary text is used.
            var skipNote = _skippedBig + _skippedBinary + _skippedTimeout > 0
                ? " " + string.Format(L10n.T(
                    _skippedTimeout > 0 ? "({0} büyük, {1} ikili, {2} desen zaman aşımı nedeniyle içerik aramasında atlandı)"
                                        : "({0} büyük, {1} ikili nedeniyle içerik aramasında atlandı)"),
                    _skippedBig, _skippedBinary, _skippedTimeout)
                : "";
            StatusText.Text = string.Format(L10n.T("{0} sonuç bulundu."), _hits.Count) + skipNote;
        }
        catch (OperationCanceledException) { StatusText.Text = L10n.T("İptal edildi."); }
        catch (Exception ex) { StatusText.Text = L10n.T("Hata: ") + SessionSecretMask.UserMessage(ex); }
        finally { SearchBtn.IsEnabled = true; }
    }

    /// <summary>İçerik aramasında büyük, ikili ya da desen zaman aşımı nedeniyle atlanan dosya sayaçları.</summary>
    private int _skippedBig, _skippedBinary, _skippedTimeout;

    private void SearchLocal(string dir, Regex rx, Regex? content, CancellationToken ct, ref int count)
    {
        // A missing or unreadable directory yields no hits instead of failing the whole search.
        if (!Directory.Exists(dir)) return;
        IEnumerable<string> entries;
        try { entries = Directory.EnumerateFileSystemEntries(dir); }
        catch { return; }
        var subdirs = new List<string>();
        foreach (var path in entries)
        {
            ct.ThrowIfCancellationRequested();
            var name = Path.GetFileName(path);
            // Subdirectories are collected and visited only after this directory's entries are
            // handled, so hits appear folder by folder.
            var isDir = Directory.Exists(path);
            // Bağlantılar (symlink/junction) izlenmez; adları yine de eşleşebilir.
            var isLink = false;
            try { isLink = LocalPathSafety.IsLink(new FileInfo(path)); } catch { }
            if (isDir && !isLink) subdirs.Add(path);
            if (!rx.IsMatch(name)) continue;
            // With a content pattern, folders and links never become hits, even when their names
            // match.
            if (content != null && (isDir || isLink)) continue; // içerik yalnızca dosyalarda anlamlı
            var size = -1L;
            if (!isDir) { try { size = new FileInfo(path).Length; } catch { } }
            // Boyut/tarih/tür ölçütü.
            if (!_crit.IsEmpty)
            {
                DateTime? mod = null;
                // The timestamp is read only when criteria are set; if reading fails, null is
                // passed to Accepts.
                try { mod = isDir ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path); } catch { }
                if (!_crit.Accepts(isDir, size, mod)) continue;
            }
            var preview = "";
            if (content != null)
            {
                var match = MatchInLocalFile(path, size, content);
                if (match == null) continue;
                preview = match;
            }
            // Copied into a local so the Dispatcher lambda captures this directory's path.
            var folder = dir;
            Dispatcher.Invoke(() => _hits.Add(new Hit { Name = name, Folder = folder, Size = size, IsRemote = false, Preview = preview }));
        }
        foreach (var d in subdirs) SearchLocal(d, rx, content, ct, ref count);
    }

    /// <summary>
    /// Walks the remote tree with an explicit stack, so sibling order depends on the pop order and
    /// not on recursion.
    /// </summary>
    private async Task SearchRemote(string dir, Regex rx, Regex? content, CancellationToken ct, Action<int> report)
    {
        var stack = new Stack<string>();
        stack.Push(dir);
        int found = 0, scanned = 0;
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var cur = stack.Pop();
            IReadOnlyList<RemoteEntry> list;
            // A folder that fails to list is skipped and does not count toward the scan limit.
            try { list = await _session!.Client.ListAsync(cur, ct); }
            catch { continue; }
            foreach (var en in list)
            {
                ct.ThrowIfCancellationRequested();
                // Bağlantılar izlenmez; aşırı derin yollara da inilmez.
                if (en.IsDirectory && !en.IsLink && !RemotePath.TooDeep(en.FullPath)) stack.Push(en.FullPath);
                if (!rx.IsMatch(en.Name)) continue;
                // Boyut/tarih/tür ölçütü.
                if (!_crit.IsEmpty && !_crit.Accepts(en.IsDirectory, en.IsDirectory ? -1 : en.Size, en.Modified)) continue;
                if (content != null)
                {
                    if (en.IsDirectory || en.IsLink) continue;
                    var preview = await MatchInRemoteFile(en, content, ct);
                    if (preview == null) continue;
                    // Only files reach this point, so en.Size is used as is.
                    _hits.Add(new Hit { Name = en.Name, Folder = cur, Size = en.Size, IsRemote = true, Preview = preview });
                }
                else
                {
                    _hits.Add(new Hit { Name = en.Name, Folder = cur, Size = en.IsDirectory ? -1 : en.Size, IsRemote = true });
                }
                // Counts only accepted hits; the callback updates the running status text.
                report(++found);
            }
            // aşırı derin/geniş ağaçlarda donmasın diye hard üst sınır
            if (++scanned > 2000) break;
        }
    }

    /// <summary>
    /// Adı/maskesi eşleşen YEREL dosya için içerik eşlemesi; eşleşmezse null.
    /// Üst sınır aşılırsa (<see cref="MaxContentBytes"/>) dosya açılmaz, sayaç artar.
    /// </summary>
    private string? MatchInLocalFile(string path, long size, Regex content)
    {
        // The size check comes before the file is read, so oversized files are never loaded.
        if (size > MaxContentBytes) { _skippedBig++; return null; }
        try
        {
            var bytes = File.ReadAllBytes(path);
            return MatchInBytes(bytes, content);
        }
        catch { return null; }
    }

    /// <summary>
    /// Adı/maskesi eşleşen UZAK dosya için içerik eşlemesi (önce geçici dosyaya
    /// indirip yereldekiyle aynı motorla arar); eşleşmezse null.
    /// </summary>
    private async Task<string?> MatchInRemoteFile(RemoteEntry en, Regex content, CancellationToken ct)
    {
        if (en.Size > MaxContentBytes) { _skippedBig++; return null; }
        // Each download gets a random 12-character hex name, so concurrent or repeated searches do
        // not share a temp file.
        var tmp = Path.Combine(AppPaths.FindTempDir, Guid.NewGuid().ToString("N")[..12] + ".bin");
        try
        {
            // Geçici dosyaya düz indirme: kullanıcının indirme hedefi olmadığı
            // için ilerleme takibi gerekmez.
            await LocalStaging.DownloadDirectAsync(_session!.Client, en.FullPath, tmp, null, ct, false, null, null, true);
            var bytes = await File.ReadAllBytesAsync(tmp, ct);
            return MatchInBytes(bytes, content);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
    }

    /// <summary>ContentMatch sonucundan çıktı listesi satırını üretir ve ikili/zaman
    /// aşımı atlama sayaçlarını günceller.</summary>
    private string? MatchInBytes(byte[] bytes, Regex content)
    {
        // The local and remote paths both end here, so the skip counters count both the same way.
        var r = ContentMatch.Find(bytes, content, 160);
        if (r.Outcome == ContentMatch.Outcome.SkippedBinary) _skippedBinary++;
        else if (r.Outcome == ContentMatch.Outcome.SkippedTimeout) _skippedTimeout++;
        return r.IsMatch ? r.Preview : null;
    }

    private void Result_DoubleClick(object s, MouseButtonEventArgs e)
    {
        // Ignores double-clicks on empty space or headers where no row is selected.
        if (Results.SelectedItem is not Hit h) return;
        if (h.IsRemote) NavigateRemote?.Invoke(h.Folder);
        else NavigateLocal?.Invoke(h.Folder);
    }
}
