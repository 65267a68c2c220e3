/*
 * Shows a preview before either restoring the app's own backup (a `Plan`) or importing sites and
 * known host keys from another source (an `ImportBatch`). Each constructor sets exactly one of
 * `_plan` or `_batch`, wraps the plan entries, batch candidates and host keys in row view models,
 * and then calls `Finish` to bind the lists and headers. The row checkboxes write straight into
 * the wrapped `Entry`, `ImportCandidate` and `HostKeyCandidate` objects, so the user's choices are
 * already stored in the plan or batch. `Apply_Click` passes that plan or batch to
 * `BackupRestore.Apply` or `ExternalImport.Apply`, builds a summary in `ResultMessage` and closes
 * the dialog with `DialogResult = true`.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ObnoTra.Services;
using ObnoTra.Services.Importers;
using static ObnoTra.Services.Importers.BackupRestore;

namespace ObnoTra.Views
{
    // Yedek geri yükleme ve harici içe aktarma önizlemesi.
    public partial class ImportPreviewWindow : Window
    {
        /// <summary>
        /// Set only after an apply succeeds, so it stays null when the window is cancelled or the
        /// apply fails.
        /// </summary>
        public string? ResultMessage { get; private set; }

        /// <summary>
        /// Only one of these two is non-null, depending on which constructor ran; `Finish` and
        /// `Apply_Click` use that to pick the mode.
        /// </summary>
        private readonly Plan? _plan;
        private readonly ImportBatch? _batch;
        /// <summary>
        /// Each row wraps a plan entry or a batch candidate, so toggling `Include` here changes
        /// what `Apply` will process.
        /// </summary>
        private readonly List<SiteRow> _rows = new();
        /// <summary>
        /// Filled only in external-import mode; in restore mode it stays empty and its tab is
        /// hidden.
        /// </summary>
        private readonly List<KeyRow> _keys = new();

        // Yedek geri yükleme.
        public ImportPreviewWindow(Plan plan, string fileName)
        {
            // `InitializeComponent` must run first, because the named controls used below are
            // created by it.
            InitializeComponent();
            _plan = plan;
            Title = L10n.T("Kendi yedeğimden geri yükle");
            // Formatted with the backup file name and the number of plan entries.
            IntroText.Text = string.Format(
                L10n.T("{0} — {1} site. Her site yeni kimlikle eklenir; dosyadaki atlama sunucusu bağları yeni kimliklere eşlenir. " +
                       "Kimlik ve rota ayarları (atlama sunucusu, proxy, ağ geçidi, OTP, HOST, giriş sonrası komutlar…) yalnız site başına onaylarsanız geri gelir; onaylamadıklarınız kaldırılır. " +
                       "Rota onayından bağımsız olarak tüm sitelerin hesap, anahtar ve sertifika parolaları güvenlik için alınmaz; parolası kaldırılan sitelerde giriş \"Sor\" olur, anonim ve parolasız sitelerin giriş türü korunur. Parolaları Site Yöneticisi'nde yeniden girin. " +
                       "Yerel yollar (anahtar dosyası, istemci sertifikası, yerel klasör) güvenlik için hiç geri gelmez: Site Yöneticisi'nde yeniden seçin. Güvenliği gevşeten bayraklar her durumda kapatılır."),
                fileName, plan.Entries.Count);
            ApplyBtn.Content = L10n.T("Geri yükle");
            FolderPanel.Visibility = Visibility.Collapsed;
            // One row per plan entry, kept in plan order.
            foreach (var e in plan.Entries)
                _rows.Add(RestoreRow(e));
            KeysTab.Visibility = Visibility.Collapsed;     // yedekte anahtar listesi yok
            // The skipped tab stays visible only when the plan rejected at least one item.
            if (plan.Rejected.Count == 0) SkippedTab.Visibility = Visibility.Collapsed;
            // Called last, because it binds `_rows` and shows counts that depend on the rows built
            // above.
            Finish();
        }

        // Harici içe aktarma.
        public ImportPreviewWindow(ImportBatch batch, string defaultFolder)
        {
            InitializeComponent();
            _batch = batch;
            Title = string.Format(L10n.T("İçe aktar: {0}"), batch.Label);
            IntroText.Text = L10n.T("Parolasız içe aktarma: parola ve komut alınmaz, anahtar dosyaları yalnız yol olarak kaydedilir (okunmaz, kopyalanmaz). Yalnız işaretlediğiniz siteler eklenir.");
            FolderBox.Text = defaultFolder;
            ConfirmAllBtn.Visibility = Visibility.Collapsed;     // onaylanacak bir şey yok
            foreach (var s in batch.Sites)
                _rows.Add(ExternalRow(s, batch));
            foreach (var k in batch.HostKeys)
                _keys.Add(new KeyRow { Key = k });
            if (_keys.Count == 0) KeysTab.Visibility = Visibility.Collapsed;
            if (batch.Sites.Count == 0)
            {
                // Yalnız anahtar içe aktarmalarında siteler sekmesi ve klasör adı gizli kalsın;
                // Bilinen anahtarlar öne gelsin.
                SitesTab.Visibility = Visibility.Collapsed;
                FolderPanel.Visibility = Visibility.Collapsed;
                // When a batch has neither sites nor keys, no tab is chosen here; `Finish` then
                // switches to the skipped tab if it has items.
                if (_keys.Count > 0) Tabs.SelectedItem = KeysTab;
            }
            Finish();
        }

        /// <summary>
        /// Shared tail of both constructors: binds the three lists and puts counts in the tab
        /// headers. When there are no site rows and no keys, it disables Apply. For example, a
        /// batch with 0 sites, 0 keys and 3 not-imported items shows the status text and selects
        /// the skipped tab.
        /// </summary>
        private void Finish()
        {
            L10n.Apply(this);
            SiteList.ItemsSource = _rows;
            KeyList.ItemsSource = _keys;
            // Batch mode uses `NotImported` and restore mode uses `Rejected`; the empty list only
            // covers the case where neither is set, so `skipped.Count` is always safe to read.
            var skipped = _batch?.NotImported ?? _plan?.Rejected ?? new List<string>();
            SkippedList.ItemsSource = skipped;
            SitesTab.Header = string.Format(L10n.T("Siteler ({0})"), _rows.Count);
            KeysTab.Header = string.Format(L10n.T("Bilinen anahtarlar ({0})"), _keys.Count);
            SkippedTab.Header = string.Format(L10n.T("Alınmadı ({0})"), skipped.Count);
            if (_rows.Count == 0 && _keys.Count == 0)
            {
                StatusText.Text = L10n.T("İçe aktarılacak bir şey bulunamadı.");
                ApplyBtn.IsEnabled = false;
                if (skipped.Count > 0) Tabs.SelectedItem = SkippedTab;
            }
        }

        /// <summary>
        /// Builds the connection summary, for example "X  bob@host:22"; when the username is empty,
        /// the "user@" part is left out entirely.
        /// </summary>
        private static string Conn(Models.Site s) =>
            $"{s.ProtocolLabel}  {(string.IsNullOrEmpty(s.Username) ? "" : s.Username + "@")}{s.Host}:{s.Port}";

        /// <summary>
        /// Builds a restore row in three parts: a detail line (connection, folder, stored-password
        /// marker), warnings joined by two spaces, and the route confirmation text that is shown
        /// only when the entry has route settings.
        /// </summary>
        private static SiteRow RestoreRow(Entry e)
        {
            var s = e.Site;
            var detail = Conn(s) +
                (e.FolderPath.Length > 0 ? "  ·  " + L10n.T("klasör:") + " " + e.FolderPath : "") +
                (e.HasPassword ? "  ·  " + L10n.T("kayıtlı parola") : "");
            var warnings = new List<string>();
            // Existing sites start excluded, as the warning text says; this only displays that
            // default and does not change `Include`.
            if (e.Exists) warnings.Add(L10n.T("Bu bilgisayarda aynı site zaten var (varsayılan: dahil değil)."));
            if (e.Loosened.Count > 0)
                warnings.Add(L10n.T("Güvenli varsayılana çekilecek:") + " " + string.Join(", ", e.Loosened));
            if (e.JumpOutside)
                warnings.Add(L10n.T("Atlama sunucusu bu dosyada yok; bağ kurulamaz, site kimlik yeniden seçilene kadar bağlanmaz."));
            if (e.JumpChained)
                warnings.Add(L10n.T("Atlama sunucusu da başka bir atlama sunucusuna bağlı (zincir desteklenmez); bağ kurulmaz, site kimlik yeniden seçilene kadar bağlanmaz."));
            if (s.IdentityNeedsSetup)
                warnings.Add(L10n.T("kimlik yeniden seçilene kadar bağlanmaz"));
            var routeText = "";
            if (e.HasRoutes)
            {
                // `ToList` copies the names, so the `Remove` and `Insert` below do not change
                // `e.RouteSettings`.
                var names = e.RouteSettings.ToList();
                // The generic jump-server name is replaced by one that names the target, and moved
                // first, only when the link can be remapped, meaning the target is in this file
                // and is not itself chained. `Remove` drops only the first match; `Distinct`
                // removes any duplicates that remain.
                if (e.JumpTarget != null && !e.JumpOutside && !e.JumpChained)
                {
                    names.Remove(L10n.T("atlama sunucusu"));
                    names.Insert(0, string.Format(L10n.T("atlama sunucusu → {0}"), e.JumpTarget));
                }
                routeText = L10n.T("Kimlik/rota ayarlarını geri yükle:") + " " +
                    string.Join(", ", names.Distinct());
                var values = BackupRestore.RouteValues(s);
                // Each route value goes on its own bulleted line below the list of setting names.
                if (values.Count > 0) routeText += "\n" + string.Join("\n", values.Select(v => "  · " + v));
            }
            return new SiteRow
            {
                Entry = e,
                Title = ImportText.Quote(s.Name, 80),
                Detail = detail,
                Warn = string.Join("  ", warnings),
                RouteText = routeText
            };
        }

        /// <summary>
        /// Builds an external-import row; warnings here are joined with " · ", and the batch's own
        /// notes follow the duplicate warning.
        /// </summary>
        private static SiteRow ExternalRow(ImportCandidate c, ImportBatch b)
        {
            var s = c.Site;
            var detail = Conn(s);
            if (!string.IsNullOrEmpty(c.Folder)) detail += "  ·  " + L10n.T("klasör:") + " " + c.Folder;
            if (c.JumpKey != null)
            {
                // The parent is found by a linear search of the batch sites by `Key`; if no site
                // has that key, "?" is shown instead of a name.
                var parent = b.Sites.FirstOrDefault(x => x.Key == c.JumpKey);
                detail += "  ·  " + string.Format(L10n.T("atlama sunucusu → {0}"),
                    parent != null ? ImportText.Quote(parent.Site.Name, 50) : "?");
            }
            if (!string.IsNullOrEmpty(s.PrivateKeyFile))
                detail += "  ·  " + L10n.T("anahtar:") + " " + ImportText.Quote(s.PrivateKeyFile, 70);
            var warnings = new List<string>();
            if (c.Duplicate) warnings.Add(L10n.T("Zaten içe aktarılmış (varsayılan: dahil değil)."));
            warnings.AddRange(c.Notes);
            return new SiteRow
            {
                Candidate = c,
                Title = ImportText.Quote(s.Name, 80),
                Detail = detail,
                Warn = string.Join("  ·  ", warnings)
            };
        }

        /// <summary>
        /// Each `Include` setter writes through to the entry or candidate and raises a change
        /// notification, so the checkboxes refresh.
        /// </summary>
        private void SelectAll_Click(object s, RoutedEventArgs e) { foreach (var r in _rows) r.Include = true; }
        private void SelectNone_Click(object s, RoutedEventArgs e) { foreach (var r in _rows) r.Include = false; }

        /// <summary>
        /// Only rows with non-empty `RouteText` get `RestoreRoutes`; external rows never have route
        /// text, and the button is hidden in that mode anyway.
        /// </summary>
        private void ConfirmAll_Click(object s, RoutedEventArgs e)
        {
            // Onayla, dahil edilmemiş satırları açmaz.
            foreach (var r in _rows)
                if (r.Include && r.RouteText.Length > 0) r.RestoreRoutes = true;
        }
        /// <summary>
        /// The `Trust` setter ANDs the value with `Selectable`, so "trust all" leaves conflicting,
        /// ambiguous or already-known keys untrusted.
        /// </summary>
        private void TrustAll_Click(object s, RoutedEventArgs e) { foreach (var k in _keys) k.Trust = true; }
        private void TrustNone_Click(object s, RoutedEventArgs e) { foreach (var k in _keys) k.Trust = false; }

        /// <summary>
        /// Validation failures set `StatusText` and return without setting `DialogResult`, so the
        /// window stays open and the user can fix the selection.
        /// </summary>
        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_plan != null)
                {
                    // Checked against the plan entries themselves, which the row checkboxes write
                    // into.
                    if (!_plan.Entries.Any(x => x.Include))
                    {
                        StatusText.Text = L10n.T("En az bir site seçin.");
                        return;
                    }
                    var r = BackupRestore.Apply(_plan, App.Sites);
                    var msg = string.Format(L10n.T("{0} site geri yüklendi."), r.Added);
                    if (r.PasswordsDropped > 0)
                        msg += "\n" + string.Format(L10n.T("{0} sitenin parolası güvenlik için alınmadı; giriş 'Sor' olarak ayarlandı. Parolaları Site Yöneticisi'nde yeniden girin."), r.PasswordsDropped);
                    if (r.RoutesRestored > 0)
                        msg += "\n" + string.Format(L10n.T("{0} sitede kimlik/rota ayarları onayınızla geri yüklendi."), r.RoutesRestored);
                    if (r.JumpsRemapped > 0)
                        msg += "\n" + string.Format(L10n.T("{0} atlama sunucusu bağı yeni kimliklere eşlendi."), r.JumpsRemapped);
                    if (r.JumpsDropped > 0)
                        msg += "\n" + string.Format(L10n.T("⚠ {0} atlama sunucusu bağı kurulamadı ya da onaylanmadı; bu siteler parolasız ve \"Sor\" girişle geldi."), r.JumpsDropped);
                    if (r.Hardened > 0)
                        msg += "\n" + string.Format(L10n.T("⚠ {0} sitede güvenliği gevşeten ayar güvenli varsayılana çekildi."), r.Hardened);
                    if (r.NeedsSetup > 0)
                        msg += "\n" + string.Format(L10n.T("⚠ {0} site, Site Yöneticisi'nde parola, anahtar, agent ya da atlama sunucusu yeniden seçilene kadar bağlanmaz."), r.NeedsSetup);
                    // At most 12 cleared sites are listed; for example, 15 cleared gives 12 bullet
                    // lines and then a line for the remaining 3.
                    foreach (var n in r.Cleared.Take(12))
                        msg += "\n• " + n.Site + ": " + SiteShare.Describe(n.What);
                    if (r.Cleared.Count > 12)
                        msg += "\n" + string.Format(L10n.T("… ve {0} site daha (ayrıntı günlükte)."), r.Cleared.Count - 12);
                    ResultMessage = msg;
                }
                else if (_batch != null)
                {
                    // A blank folder box falls back to the batch label; otherwise the typed name
                    // is trimmed and then checked with `ImportText.Clean` using a limit of 120.
                    var folder = string.IsNullOrWhiteSpace(FolderBox.Text) ? _batch.Label : FolderBox.Text.Trim();
                    if (!ImportText.Clean(folder, 120))
                    {
                        StatusText.Text = L10n.T("Klasör adı geçersiz.");
                        return;
                    }
                    // Site seçilmemişse en az bir anahtar seçili olmalı.
                    if (!_batch.Sites.Any(x => x.Include) &&
                        !_batch.HostKeys.Any(k => k.Trust))
                    {
                        StatusText.Text = L10n.T("En az bir site ya da anahtar seçin.");
                        return;
                    }
                    // Sites are added before the host keys are saved, so a host-key failure below
                    // does not undo the sites.
                    var r = ExternalImport.Apply(_batch, App.Sites, folder);
                    string? keyError = null;
                    int trusted = 0;
                    // Host-key saving has its own try, so its exception becomes a warning line in
                    // the summary instead of reaching the outer catch. `trusted` stays 0 in that
                    // case.
                    try { trusted = ExternalImport.ApplyHostKeysAndSave(_batch.HostKeys, App.Settings, null); }
                    catch (System.Exception ex) { keyError = Services.Remote.SessionSecretMask.UserMessage(ex); }
                    var msg = string.Format(L10n.T("{0} site \"{1}\" klasörüne eklendi (parolasız)."), r.Added, folder);
                    if (keyError != null)
                        msg += "\n" + string.Format(L10n.T("⚠ Bilinen anahtarlar kaydedilemedi; hiçbiri eklenmedi: {0}"), keyError);
                    if (r.JumpsLinked > 0)
                        msg += "\n" + string.Format(L10n.T("{0} atlama sunucusu bağı kuruldu."), r.JumpsLinked);
                    if (r.Locked > 0)
                        msg += "\n" + string.Format(L10n.T("⚠ {0} site rota/kimlik yeniden yapılandırılana kadar bağlanmaz ya da ilk bağlantıda uyarır (ayrıntı sitenin Notlar'ında)."), r.Locked);
                    if (trusted > 0)
                        msg += "\n" + string.Format(L10n.T("{0} bilinen anahtar onayınızla eklendi; ilk bağlantıda doğrulanacak."), trusted);
                    if (_batch.NotImported.Count > 0)
                        msg += "\n" + string.Format(L10n.T("{0} öğe bilerek alınmadı (önizlemedeki \"Alınmadı\" listesi)."), _batch.NotImported.Count);
                    ResultMessage = msg;
                }
                // Setting `DialogResult` closes a window that was opened with `ShowDialog`; the
                // caller can then read `ResultMessage`.
                DialogResult = true;
            }
            catch (System.Exception ex)
            {
                // Uygulama başarısız olursa düğmeyi kapat ve hatayı göster.
                ApplyBtn.IsEnabled = false;
                // The error text comes from `SessionSecretMask.UserMessage` and is followed by a
                // hint to close and retry, since the Apply button is now disabled.
                StatusText.Text = Services.Remote.SessionSecretMask.UserMessage(ex) + " " + L10n.T("Pencereyi kapatıp yeniden deneyin.");
            }
        }

        // ------------------ satır görünüm modelleri -------------------------------------------

        public sealed class SiteRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Wraps either an `Entry` or a `Candidate`; the row builders set exactly one of them.
            /// The text properties are init-only, so only `Include` and `RestoreRoutes` need change
            /// notifications.
            /// </summary>
            public required string Title { get; init; }
            public required string Detail { get; init; }
            public string Warn { get; init; } = "";
            public string RouteText { get; init; } = "";
            public System.Windows.Visibility WarnVisibility =>
                Warn.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            public System.Windows.Visibility RouteVisibility =>
                RouteText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            public Entry? Entry { get; init; }            // yedek geri yükleme
            public ImportCandidate? Candidate { get; init; }  // harici içe aktarma

            public bool Include
            {
                // When `Entry` is null, `Candidate` is assumed to be set; a row with neither would
                // throw here.
                get => Entry?.Include ?? Candidate!.Include;
                set
                {
                    if (Entry != null) Entry.Include = value; else Candidate!.Include = value;
                    Changed(nameof(Include));
                }
            }
            /// <summary>
            /// For external rows this always reads false and the setter stores nothing, but the
            /// setter still raises its notification so the binding re-reads false.
            /// </summary>
            public bool RestoreRoutes
            {
                get => Entry?.RestoreRoutes ?? false;
                set { if (Entry != null) Entry.RestoreRoutes = value; Changed(nameof(RestoreRoutes)); }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
            private void Changed(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }

        public sealed class KeyRow : INotifyPropertyChanged
        {
            /// <summary>
            /// Declared nullable, yet every member dereferences it with `!`, so each row must be
            /// created with a non-null key, as the batch constructor does.
            /// </summary>
            public required HostKeyCandidate? Key { get; init; }
            public string Title => Key!.HostPort + "  ·  " + Key.KeyType +
                (Key.Via != null ? "  ·  " + string.Format(L10n.T("atlama sunucusu → {0}"), ImportText.Quote(Key.Via, 60)) : "");
            public string Detail => "SHA256:" + Key!.Fingerprint;
            /// <summary>
            /// Only one warning is shown, in this order of priority: ambiguous, then conflict, then
            /// already known, then the hashed-line note.
            /// </summary>
            public string Warn
            {
                get
                {
                    if (Key!.Ambiguous)
                        return L10n.T("Bu ad birden çok rotayla (farklı atlama sunucuları ya da doğrudan) kullanılıyor; anahtarın hangi sunucuya ait olduğu belirsiz, alınamaz.");
                    if (Key.Conflict)
                        return L10n.T("Bu adres için bu bilgisayarda FARKLI bir anahtar sabitli; içe aktarma onu değiştirmez.");
                    if (Key.AlreadyKnown) return L10n.T("Zaten sabitli (aynı anahtar).");
                    return Key.FromHashedLine ? L10n.T("hash'lenmiş satır; kayıtlı/içe aktarılan siteyle eşleşti") : "";
                }
            }
            public System.Windows.Visibility WarnVisibility =>
                Warn.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            /// <summary>
            /// A key can be trusted only if it has no conflict, is not already known, is not
            /// ambiguous and has a `TrustKey`.
            /// </summary>
            public bool Selectable => !Key!.Conflict && !Key.AlreadyKnown && !Key.Ambiguous && Key.TrustKey != null;
            public bool Trust
            {
                get => Key!.Trust;
                // Asking to trust a key that is not selectable stores false; the notification is
                // raised anyway, so a ticked checkbox falls back to unticked.
                set { Key!.Trust = value && Selectable; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Trust))); }
            }
            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
