/*
 * Implements the options dialog's actions: checking input, saving, searching pages, and backup,
 * restore and reset. SaveTo is the single gate before WriteSettings copies the boxes into a
 * Settings object. It runs the include-mask, proxy and permission checks in that order, and the
 * first failure stops the save and keeps the window open. OK, Apply, Ctrl+S and backup all pass
 * through SaveTo, while restore and reset only call LoadFrom and change nothing until a later
 * save. The _pageText cache feeds the search, and _presets holds the transfer presets until
 * WriteSettings runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;

namespace ObnoTra.Views
{
    /// <summary>Uygulama ayarları — tek pencere, kategorili sayfalar ve arama.
    /// Tamam/Uygula'ya basılmadan <see cref="App.Settings"/> değişmez.</summary>
    public partial class GlobalOptionsWindow : Window
    {
        /// <summary>Varsayılan dosya/dizin izin kutularını denetler; geçersizse ya da uyarı varsa
        /// altta metni gösterir. <see cref="SiteXferForm"/> ile aynı kuralı kullanır.
        /// false = kaydedilebilir değil.</summary>
        private bool DefPermValid()
        {
            // Until the warning text block exists, the check passes without reading either
            // permission box.
            if (DefPermWarn == null) return true;
            // A null result from NormalizePerm for either box makes the input unsaveable, and the
            // fixed octal message replaces any softer warning.
            bool bad = SiteXferForm.NormalizePerm(DefFilePermBox.Text) == null
                    || SiteXferForm.NormalizePerm(DefDirPermBox.Text)  == null;
            // If both values are valid, SiteXferForm.Warning may still return advisory text, which
            // is shown but does not block saving.
            var warn = bad ? L10n.T("İzin üç basamaklı sekizli olmalı (ör. 644, 755; setuid/yapışkan bit verilemez).")
                           : SiteXferForm.Warning(DefFilePermBox.Text, DefDirPermBox.Text);
            // A null warning clears the text and collapses the block, so an old message does not
            // linger after the input is corrected.
            DefPermWarn.Text = warn ?? "";
            DefPermWarn.Visibility = warn == null ? Visibility.Collapsed : Visibility.Visible;
            // Only the hard error decides the result, so a case that shows just a warning still
            // returns true and saves.
            return !bad;
        }

        /// <summary>Testlerde uyarı mesajını yakalamak için; atanmışsa mesaj kutusu gösterilmez.</summary>
        internal static Action<string> WarnForTest { get; set; }

        /// <summary>
        /// Shows a modal warning titled with the window's own title, or sends the text to the test
        /// hook when one is set.
        /// </summary>
        private void Warn(string msg)
        {
            // With the hook set, no message box is shown and the method returns at once.
            if (WarnForTest != null) { WarnForTest(msg); return; }
            GalnozoMessage.Show(this, msg, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// The dialog closes only when SaveTo accepts the input; otherwise the shown warnings are
        /// all the user gets.
        /// </summary>
        private void Ok_Click(object s, RoutedEventArgs e)
        {
            if (!SaveTo(App.Settings)) return;           // geçersiz giriş → kayıtsız, pencere açık kalır
            DialogResult = true;
        }

        /// <summary>İndirme dosya-filtresi kutuları: dahil/hariç kalıpları her değişimde denetlenir,
        /// geçersizse hemen altta nedeni gösterilir.</summary>
        private void FilterMasks_Changed(object s, TextChangedEventArgs e)
        {
            // Also guards against ExcludeMasks and FilterCaseBox not being ready, since the
            // handler can fire while the boxes are still being set up.
            if (IncludeMasks == null || FilterMaskErr == null) return;   // ilk metin yazışması kurulumdan önce
            // The same case flag is used for both boxes, because it can change whether a pattern
            // is valid.
            bool cs = FilterCaseBox?.IsChecked == true;
            var errs = new List<string>();
            // Each error is prefixed with its box's label, so with errors in both boxes the
            // combined list shows where each one came from.
            foreach (var err in TransferFilter.Validate(IncludeMasks.Text, cs)) errs.Add(L10n.T("DAHİL: ") + err);
            foreach (var err in TransferFilter.Validate(ExcludeMasks.Text, cs)) errs.Add(L10n.T("HARİÇ: ") + err);
            // The errors are joined one per line, and the block collapses again once the list is
            // empty.
            FilterMaskErr.Text = string.Join("\n", errs);
            FilterMaskErr.Visibility = errs.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Changing the case checkbox re-runs the live check; the null event args are never read by
        /// FilterMasks_Changed.
        /// </summary>
        private void FilterMasks_Toggled(object s, RoutedEventArgs e) => FilterMasks_Changed(s, null);

        /// <summary>DAHİL kutusundaki kalıp geçerliyse true; değilse hatayı gösterip uyarır ve false döner.</summary>
        internal bool IncludeMasksValid()
        {
            // Only the include box is checked here, so exclude errors show live but never stop a
            // save.
            bool cs = FilterCaseBox?.IsChecked == true;
            var bad = TransferFilter.Validate(IncludeMasks.Text, cs);
            if (bad.Count == 0) return true;
            // Refreshes the inline error text under the boxes before the modal warning repeats the
            // same errors.
            FilterMasks_Changed(this, null);
            Warn(L10n.T("DAHİL maskesinde geçersiz belirteç var; düzeltmeden kaydedilirse hiçbir dosya aktarılmaz.")
                 + "\n\n" + string.Join("\n", bad));
            return false;
        }

        /// <summary>Ayrıntılı seçenekler: kutulardaki filtreyi düzenleme penceresine aktarır, sonucu geri alır.</summary>
        private void FilterDetail_Click(object s, RoutedEventArgs e)
        {
            // The global filter always applies to files, and ApplyToFiles is not read back; blank
            // boxes become null and other text is trimmed.
            var cur = new SiteFilter
            {
                Enabled = UseExclude.IsChecked == true,
                ApplyToFolders = FilterFoldersBox.IsChecked == true, ApplyToFiles = true,
                CaseSensitive = FilterCaseBox.IsChecked == true,
                Include = string.IsNullOrWhiteSpace(IncludeMasks.Text) ? null : IncludeMasks.Text.Trim(),
                Exclude = string.IsNullOrWhiteSpace(ExcludeMasks.Text) ? null : ExcludeMasks.Text.Trim()
            };
            var w = new FilterWindow(cur) { Owner = this };
            // Cancelling, or a null Result, leaves every box exactly as it was.
            if (w.ShowDialog() != true || w.Result is not { } r) return;
            UseExclude.IsChecked = r.Enabled;
            FilterFoldersBox.IsChecked = r.ApplyToFolders;
            FilterCaseBox.IsChecked = r.CaseSensitive;
            // Null patterns from the filter window become empty text, matching how blank boxes
            // were turned into null above.
            IncludeMasks.Text = r.Include ?? "";
            ExcludeMasks.Text = r.Exclude ?? "";
        }

        /// <summary>Proxy türü, sunucusu ve portu uyumluysa true; değilse uyarır ve false döner.
        /// Tür okunamazsa denetim yapılmaz.</summary>
        internal bool ProxyValid()
        {
            // If no item is selected, or its Tag is not a ProxyKind name, the proxy check is
            // skipped and the save may go on.
            if (!Enum.TryParse((ProxyType.SelectedItem as ComboBoxItem)?.Tag as string, out ProxyKind kind)) return true;
            // A port that does not parse leaves port at 0, and GlobalProxyError decides whether
            // that is an error for the selected kind.
            int.TryParse(ProxyPort.Text.Trim(), out int port);
            var error = ProxyResolver.GlobalProxyError(kind, ProxyHost.Text, port);
            if (error == null) return true;
            // The user gets the general hint followed by the resolver's own error text, separated
            // by a blank line.
            Warn(L10n.T("Proxy sunucusu ya da portu boş/geçersiz. Sunucuyu ve portu (1–65535) girin ya da proxy türünü 'Yok' veya 'Sistem' yapın.")
                + "\n\n" + error);
            return false;
        }

        /// <summary>Pencere kapanınca parola kutuları temizlenir.</summary>
        protected override void OnClosed(EventArgs e)
        {
            // All three password boxes are cleared once the window closes, whether it was accepted
            // or not.
            ProxyPass.Clear(); GlobalCertPass.Clear(); CertPass.Clear();
            base.OnClosed(e);
        }

        /// <summary>Ayarları <see cref="App.Settings"/> üzerine yazar, pencere açık kalır.</summary>
        private void Apply_Click(object s, RoutedEventArgs e)
        {
            // Unlike OK, a successful Apply keeps the dialog open, so the Applied subscribers are
            // told at once.
            if (!SaveTo(App.Settings)) return;           // geçersiz giriş → kayıtsız, pencere açık kalır
            Applied?.Invoke();
            // Shows the save time, e.g. "Kaydedildi 14:05:09", formatted with DateFmt.Provider and
            // the localized pattern.
            FooterInfo.Text = string.Format(DateFmt.Provider,
                L10n.T("Kaydedildi {0:HH:mm:ss}"), DateTime.Now);
        }

        /// <summary>"Uygula" ile ayarlar yazıldığında tetiklenir.</summary>
        public event System.Action Applied;

        /// <summary>
        /// The handler runs in the preview phase, so these shortcuts are caught before the focused
        /// control handles the key.
        /// </summary>
        private void Window_PreviewKeyDown(object s, KeyEventArgs e)
        {
            // Kısayol yakalayan kutular ([Tag="gesture"]) tuşları kendileri alır.
            if (e.OriginalSource is TextBox tb && tb.Tag is string tag && tag == "gesture") return;
            // Ctrl+S calls Ok_Click, so it goes through the same checks; the key is marked handled
            // even if the save is rejected.
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control)
            { SearchBox.Focus(); SearchBox.SelectAll(); e.Handled = true; }
            else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            { Ok_Click(s, e); e.Handled = true; }  // Ctrl+S → Tamam
            else if (e.Key == Key.Escape && SearchBox.IsFocused && SearchBox.Text.Length > 0)
            { SearchBox.Text = ""; e.Handled = true; }
        }

        /// <summary>Bir sayfanın taranabilir metnini (TextBlock/ContentControl metinleri ve ipuçları)
        /// mantıksal ağaçtan toplar ve önbelleğe alır.</summary>
        private string PageText(string tag)
        {
            // Text is cached per tag, so each page's tree is walked only once until the cache is
            // cleared on import.
            if (_pageText.TryGetValue(tag, out var cached)) return cached;
            // The page panel is found by name, e.g. tag "Proxy" looks for "PanelProxy"; if none
            // exists, an empty string is cached.
            var panel = Pages.Children.OfType<FrameworkElement>().FirstOrDefault(p => p.Name == "Panel" + tag);
            var sb = new StringBuilder();
            if (panel != null) Collect(panel, sb);
            return _pageText[tag] = sb.ToString();
        }

        /// <summary>
        /// Depth-first walk of the logical tree that appends searchable text one line per item.
        /// </summary>
        private static void Collect(DependencyObject d, StringBuilder sb)
        {
            switch (d)
            {
                case TextBlock tb:
                    sb.Append(tb.Text).Append('\n');
                    break;
                // Only string content is taken; controls whose content is another element are
                // reached through the child walk instead.
                case ContentControl { Content: string s }:
                    sb.Append(s).Append('\n');
                    break;
            }
            // String tooltips are searchable too, so a setting can be found by words that appear
            // only in its hint.
            if (d is FrameworkElement fe && fe.ToolTip is string tip) sb.Append(tip).Append('\n');
            // Children that are not DependencyObject, such as plain strings, are skipped here
            // because the string cases above already cover them.
            foreach (var child in LogicalTreeHelper.GetChildren(d).OfType<DependencyObject>()) Collect(child, sb);
        }

        /// <summary>Türkçe kurallarıyla büyük/küçük harf duyarsız alt dizgi araması.</summary>
        private static bool Matches(string hay, string needle) =>
            CultureInfo.GetCultureInfo("tr-TR").CompareInfo.IndexOf(hay, needle, CompareOptions.IgnoreCase) >= 0;

        private void Search_Changed(object s, TextChangedEventArgs e)
        {
            // The same guard applies to the first TextChanged, which can arrive before the
            // navigation tree exists.
            if (Nav == null) return;                     // ilk TextChanged XAML kurulumundan önce gelebilir
            string f = SearchBox.Text.Trim();
            SearchHint.Visibility = f.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            TreeViewItem first = null;
            int count = 0;
            // Walks two levels: each top-level entry and the page entries directly under it.
            foreach (var main in Nav.Items.OfType<TreeViewItem>())
            {
                bool any = false;
                foreach (var child in main.Items.OfType<TreeViewItem>())
                {
                    string t = child.Tag as string ?? "";
                    // An empty filter shows every page; otherwise a page matches on its header or
                    // on its collected page text.
                    bool m = f.Length == 0 || Matches(HeaderText(child), f) || Matches(PageText(t), f);
                    child.Visibility = m ? Visibility.Visible : Visibility.Collapsed;
                    if (m) { any = true; count++; first ??= child; }
                }
                string mt = main.Tag as string ?? "";
                // A main entry counts as a match only through its own header or page text, and a
                // matching child alone does not add to count.
                bool mm = f.Length == 0 || Matches(HeaderText(main), f) || Matches(PageText(mt), f);
                // Ana öğe: kendisi eşleşmese de altındaki sayfalardan biri eşleşirse görünür kalır.
                main.Visibility = mm || any ? Visibility.Visible : Visibility.Collapsed;
                // Entries are always expanded, so matching children are never hidden inside a
                // collapsed parent.
                main.IsExpanded = true;
                // Example: filter "port" matching one child page but nothing in its parent gives
                // count 1, with the parent still shown.
                if (mm) { count++; first ??= main; }
            }
            // Shows the match count, and moves the selection to the first match if the current
            // page has been hidden.
            if (f.Length > 0)
            {
                FooterInfo.Text = count == 0
                    ? string.Format(L10n.T("\"{0}\" için eşleşen ayar yok"), f)
                    : string.Format(L10n.T("{0} sayfa eşleşiyor"), count);
                // Seçili sayfa gizlendiyse ilk eşleşen seçilir.
                if (first != null && (Nav.SelectedItem is not TreeViewItem cur || cur.Visibility != Visibility.Visible))
                    first.IsSelected = true;
            }
            else FooterInfo.Text = "obnoTra 2.37.0-rc.1";
        }

        /// <summary>Uygulamanın veri klasörünü dosya gezgininde açar.</summary>
        private void OpenDataDir_Click(object s, RoutedEventArgs e)
        {
            // Opens the data folder through the shell; any failure is ignored and nothing is shown
            // to the user.
            try { Process.Start(new ProcessStartInfo(AppPaths.ExplorerExe, AppPaths.DataDir) { UseShellExecute = true }); }
            catch { /* açılamazsa sessiz */ }
        }

        /// <summary>Ayarları seçilen bir JSON dosyasına yedekler; önce kutulardaki değerler kaydedilir.</summary>
        private void ExportSettings_Click(object s, RoutedEventArgs e)
        {
            // The suggested file name carries the current date as yyyyMMdd in invariant digits, so
            // it does not depend on the locale.
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = L10n.T("Ayarları yedekle"),
                FileName = "obnoTra-ayarlar-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".json",
                Filter = "JSON|*.json"
            };
            // Cancelling the dialog writes nothing and does not touch App.Settings.
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // Yedek, kutulardaki güncel değerleri içersin diye önce kaydedilir.
                if (!SaveTo(App.Settings)) return;
                // If SaveTo rejected the input, the return above leaves the chosen file unwritten;
                // otherwise the JSON is built from App.Settings after it took the box values.
                File.WriteAllText(dlg.FileName, SettingsImportGuard.BackupJson(App.Settings));
                FooterInfo.Text = L10n.T("Yedeklendi: ") + dlg.FileName;
            }
            catch (Exception ex)
            {
                // Read and write errors are shown through SessionSecretMask.UserMessage rather
                // than the raw exception text.
                GalnozoMessage.Show(this, Services.Remote.SessionSecretMask.UserMessage(ex),
                    L10n.T("Yedekleme"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Restores a backup into the window, then explains which values were kept from this
        /// computer.
        /// </summary>
        private void ImportSettings_Click(object s, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = L10n.T("Ayarları geri yükle"),
                Filter = "JSON|*.json"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                // The notice runs only after a successful load, because any exception jumps
                // straight to the error box.
                ImportSettingsFrom(dlg.FileName);
                // Uygulanmayanı söylemek de gerekiyor; yoksa "geri yükleme çalışmıyor" denir.
                GalnozoMessage.Show(this, L10n.T("Güvenlik ve işlem ayarları bu bilgisayardaki değerlerinde bırakıldı. Yedekten yalnız görünüm tercihleri (tema, dil, sütunlar, tarih biçimi, araç çubukları, günlük görünümü) alındı."),
                    L10n.T("Geri yükleme"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                GalnozoMessage.Show(this, Services.Remote.SessionSecretMask.UserMessage(ex),
                    L10n.T("Geri yükleme"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>Yedek dosyasını okuyup pencereye yükler. Güven kayıtları, ana parola ve proxy parolası
        /// bu bilgisayardaki değerlerinde kalır; diğer yerel durum <see cref="SettingsImportGuard.PreserveLocal"/>
        /// ile korunur. Diske yazılmaz.</summary>
        internal void ImportSettingsFrom(string file)
        {
            // Enums are read as names through JsonStringEnumConverter; a file whose content is
            // JSON null throws the "could not read" error.
            var json = File.ReadAllText(file);
            var opt = new JsonSerializerOptions();
            opt.Converters.Add(new JsonStringEnumConverter());
            var fresh = JsonSerializer.Deserialize<Settings>(json, opt)
                        ?? throw new InvalidOperationException(L10n.T("Dosya okunamadı."));

            // The trust lists, master-password data and encrypted proxy password are taken from
            // the live settings by reference, replacing whatever the backup held.
            var local = App.Settings;
            fresh.KnownHostKeys             = local.KnownHostKeys;              // ağ güveni — yedek onları EZEMEZ
            fresh.PreApprovedHostKeys       = local.PreApprovedHostKeys;
            fresh.TrustedCertificates       = local.TrustedCertificates;
            fresh.SshCertAuthorities        = local.SshCertAuthorities;
            fresh.SshRevokedKeys            = local.SshRevokedKeys;
            fresh.StrictHostKeys            = local.StrictHostKeys;
            fresh.MasterPasswordEnabled     = local.MasterPasswordEnabled;
            fresh.MasterPasswordSalt        = local.MasterPasswordSalt;
            fresh.MasterPasswordVerifier    = local.MasterPasswordVerifier;
            fresh.ProxyPassEnc              = local.ProxyPassEnc;
            // Yedekten gelen dış komutlar temizlenerek alınır:
            fresh.ExternalCommands          = ExternalCommands.SanitizeImported(fresh.ExternalCommands);
            // Kalan yerel durum da yedekten ezilmez.
            SettingsImportGuard.PreserveLocal(fresh, local);

            // The cache is cleared before LoadFrom, so the next search rebuilds the page text.
            _pageText.Clear();                           // sayfa metni önbelleği yeniden kurulsun
            LoadFrom(fresh);                             // her alanı pencereye yükler
            FooterInfo.Text = L10n.T("Yedek yüklendi — Kaydet ile kalıcı olur.");
        }

        /// <summary>Varsayılan ayarları pencereye yükler; güven kayıtları, parolalar ve pencere durumu korunur.
        /// Kaydedilene kadar diskte bir şey değişmez.</summary>
        private void Defaults_Click(object s, RoutedEventArgs e)
        {
            // Anything other than Yes leaves the window untouched.
            if (GalnozoMessage.Show(this, L10n.T("Bütün ayarlar fabrika değerine dönsün mü?\n\nSiteler, güvenilen sunucular, bilinen SSH anahtarları, proxy parolası ve ana parola korunur. Kaydet'e basana kadar diske yazılmaz."),
                    L10n.T("Varsayılanlara dön"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var a = App.Settings;
            // Only the listed fields are carried over from App.Settings, and every other property
            // keeps the default a new Settings object starts with.
            var st = new Settings
            {
                KnownHostKeys = a.KnownHostKeys, PreApprovedHostKeys = a.PreApprovedHostKeys,
                TrustedCertificates = a.TrustedCertificates, SshCertAuthorities = a.SshCertAuthorities,
                SshRevokedKeys = a.SshRevokedKeys, StrictHostKeys = a.StrictHostKeys,
                MasterPasswordEnabled = a.MasterPasswordEnabled, MasterPasswordSalt = a.MasterPasswordSalt,
                MasterPasswordVerifier = a.MasterPasswordVerifier, ProxyPassEnc = a.ProxyPassEnc,
                QuickConnectHistory = a.QuickConnectHistory, LastHestiaUrl = a.LastHestiaUrl,
                WindowWidth = a.WindowWidth, WindowHeight = a.WindowHeight,
                WindowMaximized = a.WindowMaximized
            };
            // The defaults reach only the boxes; App.Settings changes only on a later OK, Apply or
            // Ctrl+S.
            LoadFrom(st);
            FooterInfo.Text = L10n.T("Varsayılanlar yüklendi — Kaydet ile kalıcı olur.");
        }

        /// <summary>
        /// An empty list shows the "no presets" text; otherwise it shows the count, e.g. "3 ön
        /// ayar".
        /// </summary>
        private void UpdatePresetsInfo() =>
            PresetsInfo.Text = _presets.Count == 0
                ? L10n.T("tanımlı ön ayar yok")
                : string.Format(L10n.T("{0} ön ayar"), _presets.Count);

        private void Presets_Click(object s, RoutedEventArgs e)
        {
            // The presets window gets the current list, and _presets is replaced only when it
            // closes with OK.
            var w = new TransferPresetsWindow(this, _presets);
            if (w.ShowDialog() != true) return;
            _presets = w.Result;
            UpdatePresetsInfo();
        }

        /// <summary>Ayarları verilen <see cref="Settings"/> üzerine yazar (geçersiz giriş → red).</summary>
        private bool SaveTo(Settings st)
        {
            // Each check can show its own message, and stopping at the first failure means at most
            // one problem is reported per attempt.
            if (!IncludeMasksValid()) return false;      // geçersiz DAHİL maskesi → yazmaz, pencere açık kalır
            if (!ProxyValid()) return false;             // proxy türü-sunucusu-portu uyumsuz → yazmaz
            // The permission check reports only through the inline text under the boxes and shows
            // no message box.
            if (!DefPermValid()) return false;           // geçersiz izin
            WriteSettings(st);
            return true;
        }
    }
}
