/*
 * Shows and edits the properties of one file-panel row, local or remote, in a window filled once
 * in the constructor from the row and an optional session. For remote rows there can be a
 * permission editor and an owner/group editor. In the permission editor, nine checkboxes and an
 * octal text box mirror each other under the _syncing flag. The owner/group editor is enabled only
 * after an asynchronous probe of server support, whose result is kept in _extras. Folders get an
 * on-demand size scan, which walks locally on a worker thread or remotely through the session's
 * listing call. One CancellationTokenSource is cancelled when the window closes, and it is passed
 * to the probe, the owner and single-item permission requests, and the scan.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views
{
    public partial class PropertiesWindow : Window
    {
        /// <summary>
        /// The row is never replaced, so after a successful apply its Mode and its Remote owner and
        /// group still hold the values the window opened with. Later comparisons use those values.
        /// </summary>
        private readonly FileRow _row;
        /// <summary>
        /// Null when there is no connection; every remote action checks it and returns early, and
        /// the constructor hides the chmod and owner sections for it.
        /// </summary>
        private readonly Session? _session;
        /// <summary>
        /// Set while code writes the checkboxes or the octal box, so the change handlers this
        /// triggers return at once instead of writing back and looping.
        /// </summary>
        private bool _syncing;
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Filled by ProbeOwnerSupportAsync; it stays null until the probe succeeds, and
        /// OwnerApply_Click does nothing while it is null.
        /// </summary>
        private RemoteExtrasSupport? _extras;

        public PropertiesWindow(FileRow row, Session? session)
        {
            InitializeComponent();
            L10n.Apply(this);
            _row = row;
            _session = session;
            // Cancelling on close stops any probe, apply or scan still awaiting; exceptions from
            // Cancel are swallowed so closing the window never throws.
            Closed += (_, _) => { try { _cts.Cancel(); } catch { } };

            bool remote = row.Remote != null;
            NameText.Text = row.Name;
            PathText.Text = row.FullPath;
            // A type label equal to the generic file label is shown as is, so it is not wrapped in
            // the "{0} file" pattern a second time.
            TypeText.Text = row.IsParent ? L10n.T("Üst klasör") : row.IsLink ? L10n.T("Bağlantı (symlink)")
                : row.IsDirectory ? L10n.T("Klasör") : (row.TypeLabel == L10n.T("Dosya") ? row.TypeLabel : string.Format(L10n.T("{0} dosyası"), row.TypeLabel));
            SizeText.Text = row.IsDirectory ? L10n.T("(klasör — aşağıdan hesaplayın)") : Format.Size(row.Size);
            ModifiedText.Text = row.Modified is { } m ? DateFmt.DateTime(m) : "—";
            LocationText.Text = remote
                ? (session?.DisplayName ?? "uzak") + " : " + RemotePath.Parent(row.FullPath)
                : Path.GetDirectoryName(row.FullPath) ?? "";

            if (remote)
            {
                var r = row.Remote!;
                OwnerText.Text = string.IsNullOrEmpty(r.Owner) && string.IsNullOrEmpty(r.Group) ? "—" : $"{r.Owner} / {r.Group}";
                // A non-negative Mode is shown as a symbolic string plus octal. A negative Mode
                // means unknown, so the server's own permission text, or a dash, is shown instead.
                PermText.Text = row.Mode >= 0
                    ? $"{RemotePath.ModeToString(row.Mode)}  ({PermissionBits.ToOctal(row.Mode)})"
                    : (string.IsNullOrEmpty(r.Permissions) ? "—" : r.Permissions);
            }
            else
            {
                // Local rows carry no owner or permission data here, so both the labels and the
                // value fields are hidden.
                OwnerLabel.Visibility = Visibility.Collapsed;
                OwnerText.Visibility = Visibility.Collapsed;
                PermLabel.Visibility = Visibility.Collapsed;
                PermText.Visibility = Visibility.Collapsed;
            }

            // The parent-directory entry counts as a directory but is excluded, so the scan
            // section appears only for real folders.
            FolderBox.Visibility = row.IsDirectory && !row.IsParent ? Visibility.Visible : Visibility.Collapsed;

            // İzin bölümü: yalnız uzaktaki, gerçek öğelerde ve bağlıyken (sembolik
            // bağlantı üzerinde chmod, hedefi değiştirebilir).
            bool canChmod = remote && !row.IsParent && !row.IsLink && row.Mode >= 0 && session != null;
            PermBox.Visibility = canChmod ? Visibility.Visible : Visibility.Collapsed;
            ApplyBtn.Visibility = canChmod ? Visibility.Visible : Visibility.Collapsed;
            RecursiveBtn.Visibility = canChmod && row.IsDirectory ? Visibility.Visible : Visibility.Collapsed;
            // Seeds the checkboxes and octal box from the row's current mode, which the guard
            // above has proven is non-negative.
            if (canChmod) SetBits(row.Mode);
            else if (remote && row.Mode < 0 && !row.IsParent)
                StatusText.Text = L10n.T("Sunucu izin bilgisi vermedi; izinler buradan değiştirilemez.");

            // Sahip/grup kendi bölümü. Bağlantıya sahip/grup verilmez (hedef sessizce değişir).
            bool canOwner = remote && !row.IsParent && !row.IsLink && session != null
                && RemoteExtrasRules.Of(session.Client) != null;
            OwnerBox.Visibility = canOwner ? Visibility.Visible : Visibility.Collapsed;
            if (canOwner)
            {
                OwnerEdit.Text = row.Remote!.Owner;
                GroupEdit.Text = row.Remote.Group;
                // The probe runs after Loaded, so the window appears first and the owner fields
                // get their enabled state when the server answers.
                Loaded += async (_, _) => await ProbeOwnerSupportAsync();
            }
        }

        /// <summary>Sunucunun chown/chgrp desteğini sorar ve bölümü ona göre ayarlar.</summary>
        private async Task ProbeOwnerSupportAsync()
        {
            try
            {
                // The constructor only set canOwner when Of returned non-null for this client,
                // which is why the result is used here without a check.
                var support = await RemoteExtrasRules.Of(_session!.Client).GetExtrasAsync(_cts.Token);
                _extras = support;
                bool any = support.Chown || support.Chgrp;
                // Each field is enabled only for the operation the server supports; the apply
                // button needs at least one of them.
                OwnerEdit.IsEnabled = support.Chown;
                GroupEdit.IsEnabled = support.Chgrp;
                OwnerApplyBtn.IsEnabled = any;
                OwnerNote.Text = support.Note;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any failure other than cancellation leaves the fields in their XAML state and
                // shows a masked error message.
                OwnerNote.Text = L10n.T("Sunucu desteği sorulamadı: ") + SessionSecretMask.UserMessage(ex);
            }
        }

        private async void OwnerApply_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null || _extras == null || _row.Remote == null) return;
            string ownerText = OwnerEdit.Text.Trim();
            string groupText = GroupEdit.Text.Trim();
            // Boş ya da MEVCUT değer → o alan uygulanmaz. Boş bırakmak değeri silmek
            // değil, dokunmamak demek; sessizce sıfırlamak veri kaybı olur.
            string? owner = _extras.Chown && ownerText.Length > 0 && ownerText != _row.Remote.Owner ? ownerText : null;
            string? group = _extras.Chgrp && groupText.Length > 0 && groupText != _row.Remote.Group ? groupText : null;
            // A field counts only if the server supports it, it is non-empty and it differs from
            // the current value. If neither field qualifies, nothing is sent.
            if (owner == null && group == null)
            {
                OwnerNote.Text = L10n.T("Değişiklik yok.");
                return;
            }
            // Both values are checked against the server's NumericIdsOnly flag. For example, a
            // name such as "www" fails when only numeric ids are allowed, and the note then names
            // the accepted form.
            if ((owner != null && !RemoteExtrasRules.IsValidOwner(owner, _extras.NumericIdsOnly))
                || (group != null && !RemoteExtrasRules.IsValidOwner(group, _extras.NumericIdsOnly)))
            {
                OwnerNote.Text = _extras.NumericIdsOnly
                    ? L10n.T("SFTP'de sahip ve grup yalnız sayısal kimlik (uid/gid) olabilir.")
                    : L10n.T("Sahip/grup: sayı ya da harfle başlayan ad (en çok 32 karakter; harf, rakam, _ . -).");
                return;
            }

            string note = L10n.T("{0} için sahip/grup değişecek: {1} / {2} → {3} / {4}. Devam edilsin mi?");
            // The confirmation shows old and new values; a side that is not changing repeats its
            // current value on both sides of the arrow.
            string msg = string.Format(note, _row.Name, _row.Remote.Owner, _row.Remote.Group, owner ?? _row.Remote.Owner, group ?? _row.Remote.Group);
            if (GalnozoMessage.Show(this, msg, L10n.T("Sahip ve grup"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            OwnerApplyBtn.IsEnabled = false;
            try
            {
                // Waits for the connection to be ready; the generation number it returns is handed
                // to RemoteExtrasRules.Of for the set call below.
                long gen = await ConnectionFence.ReadyAsync(_session.Client, _cts.Token);
                // The item is checked again on the server just before the change. If it is now a
                // link or its type cannot be confirmed, nothing is changed.
                if (await FindReplaceWalk.IsLinkOrUnknownAsync(_session.Client, _row.FullPath, _cts.Token))
                {
                    OwnerNote.Text = L10n.T("Öğe bağlantı ya da doğrulanamadı; sahip değiştirilmedi.");
                    return;
                }
                await RemoteExtrasRules.Of(_session.Client, gen).SetOwnerAsync(_row.FullPath, owner, group, _cts.Token);
                // Updates only the shown text; the row's own Remote values stay as they were.
                OwnerText.Text = $"{owner ?? _row.Remote.Owner} / {group ?? _row.Remote.Group}";
                OwnerNote.Text = L10n.T("Uygulandı. Panelde görmek için yenileyin (F5).");
            }
            catch (Exception ex)
            {
                OwnerNote.Text = L10n.T("Uygulanamadı: ") + SessionSecretMask.UserMessage(ex);
            }
            finally
            {
                OwnerApplyBtn.IsEnabled = true;
            }
        }

        // ---------- izin bitleri ----------

        private void SetBits(int mode)
        {
            // The mode bits follow the Unix layout, from owner read (0x100) down to other execute
            // (0x001). For example, 0x1ED sets every box except group write and other write, and
            // shows 755.
            _syncing = true;
            Ur.IsChecked = (mode & 0x100) != 0; Uw.IsChecked = (mode & 0x080) != 0; Ux.IsChecked = (mode & 0x040) != 0;
            Gr.IsChecked = (mode & 0x020) != 0; Gw.IsChecked = (mode & 0x010) != 0; Gx.IsChecked = (mode & 0x008) != 0;
            Or.IsChecked = (mode & 0x004) != 0; Ow.IsChecked = (mode & 0x002) != 0; Ox.IsChecked = (mode & 0x001) != 0;
            OctalBox.Text = PermissionBits.ToOctal(mode);
            _syncing = false;
            // Runs after _syncing is cleared and also re-enables Apply, which clears the disabled
            // state left by an earlier invalid octal entry.
            ShowWarning(mode);
        }

        /// <summary>
        /// The inverse of SetBits: an unchecked or indeterminate checkbox contributes 0, so the
        /// result always lies within 0..0x1FF.
        /// </summary>
        private int BitsToMode() =>
            (Ur.IsChecked == true ? 0x100 : 0) | (Uw.IsChecked == true ? 0x080 : 0) | (Ux.IsChecked == true ? 0x040 : 0)
            | (Gr.IsChecked == true ? 0x020 : 0) | (Gw.IsChecked == true ? 0x010 : 0) | (Gx.IsChecked == true ? 0x008 : 0)
            | (Or.IsChecked == true ? 0x004 : 0) | (Ow.IsChecked == true ? 0x002 : 0) | (Ox.IsChecked == true ? 0x001 : 0);

        private void Bit_Changed(object s, RoutedEventArgs e)
        {
            if (_syncing) return;
            int mode = BitsToMode();
            // Writing the text would otherwise fire Octal_Changed, which would call SetBits and
            // rewrite the checkboxes mid-change.
            _syncing = true;
            OctalBox.Text = PermissionBits.ToOctal(mode);
            _syncing = false;
            ShowWarning(mode);
        }

        private void Octal_Changed(object s, TextChangedEventArgs e)
        {
            if (_syncing) return;
            // Parse returns null for text it rejects, and Apply stays disabled until the text
            // parses again.
            int? mode = PermissionBits.Parse(OctalBox.Text);
            if (mode == null)
            {
                ApplyBtn.IsEnabled = false;
                PermWarn.Text = L10n.T("Sekizlik izin üç basamaklı olmalı, her basamak 0–7 (ör. 644, 755).");
                PermWarn.Visibility = Visibility.Visible;
                return;
            }
            ApplyBtn.IsEnabled = true;
            // Pushes a valid entry to the checkboxes; SetBits also rewrites OctalBox.Text from
            // ToOctal while _syncing suppresses this handler.
            SetBits(mode.Value);
        }

        private void ShowWarning(int mode)
        {
            // The warning depends on whether the item is a directory, so the same mode can warn
            // for a folder and not for a file.
            string? w = PermissionBits.Warning(mode, _row.IsDirectory);
            PermWarn.Text = w ?? "";
            PermWarn.Visibility = w == null ? Visibility.Collapsed : Visibility.Visible;
            ApplyBtn.IsEnabled = true;
        }

        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            // The value comes from the octal text; the two handlers keep it equal to the
            // checkboxes whenever it parses.
            int? mode = PermissionBits.Parse(OctalBox.Text);
            if (mode == null) { StatusText.Text = L10n.T("Geçersiz izin değeri."); return; }
            // The comparison is against the mode the window opened with, not the last value
            // applied.
            if (mode.Value == _row.Mode) { StatusText.Text = L10n.T("İzin zaten bu değerde."); return; }
            string? warn = PermissionBits.Warning(mode.Value, _row.IsDirectory);
            string msg = string.Format(L10n.T("{0} izni {1} → {2} olarak değiştirilsin mi?\n\nYalnız bu öğeye uygulanır (özyinelemeli değil)."), _row.Name, PermissionBits.ToOctal(_row.Mode), PermissionBits.ToOctal(mode.Value))
                + (warn != null ? "\n\n" + L10n.T("UYARI:") + " " + warn : "");
            // The dialog icon escalates to a warning when PermissionBits flags the new mode.
            if (GalnozoMessage.Show(this, msg, L10n.T("İzinleri uygula"), MessageBoxButton.YesNo,
                    warn != null ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            ApplyBtn.IsEnabled = false;
            StatusText.Text = L10n.T("Uygulanıyor…");
            try
            {
                // Applies to this single item only; recursive changes go through Recursive_Click.
                await _session.Client.ChmodAsync(_row.FullPath, mode.Value, _cts.Token);
                PermText.Text = $"{RemotePath.ModeToString(mode.Value)}  ({PermissionBits.ToOctal(mode.Value)})";
                StatusText.Text = L10n.T("İzin uygulandı. Panelde görmek için yenileyin (F5).");
            }
            catch (Exception ex)
            {
                StatusText.Text = L10n.T("Uygulanamadı: ") + SessionSecretMask.UserMessage(ex);
            }
            finally
            {
                ApplyBtn.IsEnabled = true;
            }
        }

        private void Recursive_Click(object sender, RoutedEventArgs e)
        {
            if (_session == null) return;
            // Hands recursion to ChmodDialog with this row as the only item. It uses the session's
            // token rather than _cts, so closing this window does not cancel it, and the status is
            // updated only when the dialog reports a result.
            var dlg = new ChmodDialog(this, new[] { _row }, _session.Client, _session.Cts.Token, null, true);
            dlg.ShowDialog();
            if (dlg.Result is { } r)
                StatusText.Text = r.Summary() + " " + L10n.T("Panelde görmek için yenileyin (F5).");
        }

        // ---------- klasör boyutu ----------

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            ScanBtn.IsEnabled = false;
            FolderStats.Text = L10n.T("Taranıyor…");
            try
            {
                long size; int files, dirs;
                bool incomplete = false;
                if (_row.Remote != null && _session != null)
                    (size, files, dirs, incomplete) = await ScanRemote(_row.FullPath, _cts.Token);
                else
                    (size, files, dirs) = await Task.Run(() => ScanLocal(_row.FullPath, _cts.Token), _cts.Token);
                // Only the remote walk can report incomplete; the local tuple has no such flag, so
                // it stays false.
                FolderStats.Text = string.Format(L10n.T("{0} dosya, {1} klasör — toplam {2}"), files, dirs, Format.Size(size)) + (incomplete ? " " + L10n.T("(5000 klasör sınırına ulaşıldı, sonuç eksik)") : "");
                SizeText.Text = Format.Size(size) + L10n.T(" (içerik)");
            }
            catch (OperationCanceledException)
            {
                FolderStats.Text = L10n.T("İptal edildi.");
            }
            catch (Exception ex)
            {
                FolderStats.Text = L10n.T("Hesaplanamadı: ") + SessionSecretMask.UserMessage(ex);
            }
            finally
            {
                ScanBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// An iterative depth-first walk with an explicit stack, so deep trees cannot overflow the
        /// call stack. It has no directory cap, and any file or folder it cannot read is silently
        /// left out of the totals.
        /// </summary>
        private static (long size, int files, int dirs) ScanLocal(string dir, CancellationToken ct)
        {
            long size = 0; int files = 0, dirs = 0;
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string d = stack.Pop();
                try
                {
                    foreach (var f in Directory.EnumerateFiles(d))
                    {
                        // A file whose length cannot be read is counted neither in size nor in
                        // files.
                        try { size += new FileInfo(f).Length; files++; } catch { /* yok say */ }
                    }
                    foreach (var sd in Directory.EnumerateDirectories(d))
                    {
                        // Linked directories are neither counted nor entered, which keeps link
                        // cycles out; if the link check itself throws, that directory is skipped
                        // too.
                        try { if (LocalPathSafety.IsLink(new DirectoryInfo(sd))) continue; } catch { continue; }
                        dirs++;
                        stack.Push(sd);
                    }
                }
                catch { /* klasöre erişilemedi: yok say */ }
            }
            return (size, files, dirs);
        }

        // İptal duyarlı, erişilemeyen dalı atlayan uzak yürüyüş.
        private Task<(long size, int files, int dirs, bool incomplete)> ScanRemote(string dir, CancellationToken ct)
            => ScanRemoteWalk(dir, (p, c) => _session!.Client.ListAsync(p, c), ct);

        /// <summary>
        /// Uzak klasörü yığın tabanlı yürür; 5000 klasörden sonra durur ve sonucu eksik sayar.
        /// </summary>
        internal static async Task<(long size, int files, int dirs, bool incomplete)> ScanRemoteWalk(
            string dir, Func<string, CancellationToken, Task<IReadOnlyList<RemoteEntry>>> listAsync, CancellationToken ct)
        {
            // scanned counts only successful listings; a branch whose listing fails marks the
            // result incomplete without using up the cap.
            long size = 0; int files = 0, dirs = 0; int scanned = 0; bool incomplete = false;
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string d = stack.Pop();
                // Listelenemeyen dal atlanır ve sonuç eksik olarak işaretlenir.
                IReadOnlyList<RemoteEntry> entries;
                // Cancellation is rethrown so the caller reports it as cancelled rather than as a
                // partial result.
                try { entries = await listAsync(d, ct); }
                catch (OperationCanceledException) { throw; }
                catch { incomplete = true; continue; }
                foreach (var e in entries)
                {
                    // Güvenli olmayan ad taranmaz/sayılmaz.
                    if (RemotePath.IsUnsafeName(e.Name)) continue;
                    // Links are neither followed nor counted, so the walk cannot loop through
                    // them.
                    if (e.IsLink) continue;
                    if (e.IsDirectory) { dirs++; stack.Push(e.FullPath); }
                    else { size += Math.Max(0, e.Size); files++; }
                }
                // The cap is checked after the entries are added. The walk therefore stops once
                // the 5001st directory has been listed, and any directories still on the stack are
                // left unvisited.
                if (++scanned > 5000) { incomplete = true; break; }
            }
            return (size, files, dirs, incomplete);
        }
    }
}
