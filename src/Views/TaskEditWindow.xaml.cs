/*
 * A dialog that creates or edits one ScheduledTask in place. The constructor loads every site,
 * sorted by name, into two combo boxes and a checkbox list, then copies the task's fields into the
 * controls. UpdateKindPanels shows or hides groups of controls for the selected task kind, and
 * runs on load and on each kind change. Ok_Click checks the input, stopping at the first problem,
 * works out the local root pin, writes every field back into the same task object and sets
 * DialogResult. Result returns that object.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;

namespace ObnoTra.Views
{
    public partial class TaskEditWindow : Window
    {
        /// <summary>
        /// The object being edited. When the caller passed an existing task, that same instance is
        /// changed, but only after all checks in Ok_Click pass.
        /// </summary>
        private readonly ScheduledTask _task;
        private readonly List<ObnoTra.Models.Site> _sites;
        /// <summary>
        /// Holds one row per entry in _sites, in the same sorted order, and is bound to TargetList.
        /// Ok_Click rebuilds TargetSiteIds from the rows that are checked.
        /// </summary>
        private readonly ObservableCollection<SiteCheck> _targets = new();

        public ScheduledTask Result => _task;

        public TaskEditWindow(ScheduledTask existing)
        {
            InitializeComponent();
            // Caps the window at the work area height minus 24 pixels, but never below MinHeight.
            MaxHeight = Math.Max(MinHeight, SystemParameters.WorkArea.Height - 24);
            L10n.Apply(this);
            // A null argument gives a new task with its default values.
            _task = existing ?? new ScheduledTask();

            // A single list, sorted by name ignoring case, serves as the items for both site combo
            // boxes.
            _sites = App.Sites.Root.AllSites().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
            SiteBox.ItemsSource = _sites;
            VaultSiteBox.ItemsSource = _sites;
            foreach (var s in _sites)
                _targets.Add(new SiteCheck { Site = s, Checked = _task.TargetSiteIds.Contains(s.Id) });
            // Eski yedek görevi (çok-hedef öncesi): aktif siteyi seçili göster
            if (_task.Kind == TaskKind.Backup && _task.TargetSiteIds.Count == 0 && _task.SiteId != Guid.Empty)
            {
                // If that site no longer exists, no row is checked and the user has to pick one
                // before saving.
                var active = _targets.FirstOrDefault(x => x.Site.Id == _task.SiteId);
                if (active != null) active.Checked = true;
            }
            TargetList.ItemsSource = _targets;

            NameBox.Text = _task.Name;
            SelectByTag(KindBox, _task.Kind.ToString());
            // Falls back to the first site when SiteId matches none. With no sites at all, the
            // selection is null.
            SiteBox.SelectedItem = _sites.FirstOrDefault(s => s.Id == _task.SiteId) ?? _sites.FirstOrDefault();
            LocalBox.Text = _task.LocalPath;
            RemoteBox.Text = string.IsNullOrEmpty(_task.RemotePath) ? "/" : _task.RemotePath;
            OnlyChangedBox.IsChecked = _task.OnlyChanged;
            // The enum's numeric value is used directly as the combo index. Ok_Click casts the
            // index back after clamping it to 0–2.
            CompareBox.SelectedIndex = (int)_task.Compare;
            KeepBox.Text = _task.KeepCount.ToString();
            CompressBox.IsChecked = _task.Compress;
            ExtrasTaskBox.IsChecked = _task.ReportExtras;
            AutoFixBox.IsChecked = _task.AutoFix;
            // Index 0 means a local folder source and 1 means a site source. Every kind other than
            // a vault backup with a local source shows index 1.
            SourceKindBox.SelectedIndex = _task.Kind == TaskKind.VaultBackup && !_task.SourceIsSite ? 0 : 1;
            VaultSiteBox.SelectedItem = _sites.FirstOrDefault(s => s.Id == _task.VaultSiteId);
            VaultPathBox.Text = _task.VaultPath;
            // The password box is never filled in. The hint tells the user that leaving it empty
            // keeps the saved password.
            if (!string.IsNullOrEmpty(_task.VaultPasswordProtected))
                VaultPassHint.Text = L10n.T("Parola kayıtlı; değiştirmek için yenisini yazın, boş bırakırsanız kayıtlı olan kalır.");
            KeepDailyBox.Text = _task.KeepDaily.ToString();
            KeepWeeklyBox.Text = _task.KeepWeekly.ToString();
            KeepMonthlyBox.Text = _task.KeepMonthly.ToString();
            ExcludesBox.Text = _task.Excludes;
            TimeBox.Text = _task.Time;
            DailyBox.IsChecked = _task.Daily;
            DaysPanel.IsEnabled = !_task.Daily;
            var dayBoxes = new[] { D0, D1, D2, D3, D4, D5, D6 };
            // Days can be shorter than seven. Missing entries leave their boxes unchecked.
            for (int i = 0; i < 7; i++)
                dayBoxes[i].IsChecked = i < _task.Days.Length && _task.Days[i];
            EnabledBox.IsChecked = _task.Enabled;
            // Called last so the visible panels match the loaded kind.
            UpdateKindPanels();
        }

        /// <summary>
        /// Matches items by their string Tag. If nothing matches, the first item is selected.
        /// </summary>
        private static void SelectByTag(ComboBox box, string tag)
        {
            foreach (ComboBoxItem item in box.Items)
                if (item.Tag as string == tag) { box.SelectedItem = item; return; }
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Parses the selected item's Tag as an enum name. With no selection or an unparsable tag,
        /// it falls back to SyncUpload.
        /// </summary>
        private TaskKind CurrentKind =>
            Enum.TryParse((KindBox.SelectedItem as ComboBoxItem)?.Tag as string, out TaskKind k) ? k : TaskKind.SyncUpload;

        private void Kind_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateKindPanels();

        /// <summary>Görev türüne göre hangi alanların gösterileceği (Dağıt çok-site seçimi, Yedek asıl ayarlar, Karşılaştır yön hariç).</summary>
        private void UpdateKindPanels()
        {
            // The selection events can fire during InitializeComponent, before the later named
            // elements exist.
            if (SinglePanel == null) return;  // henüz oluşmadı
            var kind = CurrentKind;
            bool dist = kind == TaskKind.Distribute;
            bool backup = kind == TaskKind.Backup;
            bool verify = kind == TaskKind.Verify;
            bool vault = kind == TaskKind.VaultBackup;
            bool vaultSrcSite = vault && SourceKindBox.SelectedIndex == 1;
            bool multi = dist || verify || backup;  // çok-site seçim listesi
            // Example: a vault backup with a site source keeps SinglePanel visible so the source
            // site can be picked, and hides LocalRow. With a local source, SinglePanel and
            // RemoteRow are hidden and LocalRow is shown.
            SinglePanel.Visibility = multi || (vault && !vaultSrcSite) ? Visibility.Collapsed : Visibility.Visible;
            MultiPanel.Visibility = multi ? Visibility.Visible : Visibility.Collapsed;
            OnlyChangedBox.Visibility = multi || backup || vault ? Visibility.Collapsed : Visibility.Visible;  // Dağıt hep-göndericiyi zorlar; doğrulama/yedekte bu ayar yok
            ComparePanel.Visibility = dist || backup || vault ? Visibility.Collapsed : Visibility.Visible;      // Dağıt/Yedek/kasa: hız/boyut·zaman/sağlama, bunun yerine bu tür bilgisi
            VaultSourcePanel.Visibility = vault ? Visibility.Visible : Visibility.Collapsed;
            VaultPanel.Visibility = vault ? Visibility.Visible : Visibility.Collapsed;
            LocalRow.Visibility = vaultSrcSite ? Visibility.Collapsed : Visibility.Visible; // kaynak site ise yerel yok
            RemoteRow.Visibility = vault && !vaultSrcSite ? Visibility.Collapsed : Visibility.Visible;  // site→kasa: uzak yerine kasa yolu
            BackupPanel.Visibility = backup ? Visibility.Visible : Visibility.Collapsed;
            VerifyPanel.Visibility = verify ? Visibility.Visible : Visibility.Collapsed;
            // The label text is chosen in this order: backup, then verify, then vault, then the
            // generic label.
            LocalLabel.Text = L10n.T(backup ? "Yedek kök klasörü (yerel)" : verify ? "Doğrulanacak yerel klasör" : vault ? "Yedeklenecek yerel klasör" : "Yerel klasör");
        }

        /// <summary>
        /// Any state other than checked, including null, enables the per-day boxes.
        /// </summary>
        private void Daily_Changed(object sender, RoutedEventArgs e) => DaysPanel.IsEnabled = DailyBox.IsChecked != true;

        private void BrowseLocal_Click(object sender, RoutedEventArgs e)
        {
            // The dialog starts in the current folder only when that folder exists.
            var dlg = new OpenFolderDialog { Title = L10n.T("Yerel klasör") };
            if (!string.IsNullOrEmpty(LocalBox.Text) && Directory.Exists(LocalBox.Text)) dlg.InitialDirectory = LocalBox.Text;
            // Marks the root as chosen again, so Ok_Click captures a new pin instead of keeping
            // the stored one. The flag is never cleared while the window is open.
            if (dlg.ShowDialog(this) == true) { LocalBox.Text = dlg.FolderName; _rootReselected = true; }
        }

        /// <summary>Kullanıcı kök klasörü başka bir yoldan yeniden seçti mi? (kimlik kilidi bu yola göre)</summary>
        private bool _rootReselected;

        /// <summary>
        /// Each failed check shows a warning and returns before any field is written, so a rejected
        /// input leaves the task unchanged.
        /// </summary>
        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(NameBox.Text))
            { GalnozoMessage.Show(this, L10n.T("Görev adı gerekli."), L10n.T("Eksik"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Only checks that the time parses. The trimmed text is stored as typed.
            if (!TimeSpan.TryParse(TimeBox.Text.Trim(), out _))
            { GalnozoMessage.Show(this, L10n.T("Zaman SS:DD biçiminde olmalı (ör. 03:00)."), L10n.T("Zaman"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var kind = CurrentKind;
            bool multiSite = kind is TaskKind.Distribute or TaskKind.Verify or TaskKind.Backup;  // çok-site seçimli görevler
            // Distribute, Verify and Backup need at least one checked target. Every other kind
            // needs a site in SiteBox instead.
            if (multiSite && !_targets.Any(t => t.Checked))
            { GalnozoMessage.Show(this, L10n.T("En az bir hedef site seçin."), L10n.T("Site"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (!multiSite && SiteBox.SelectedItem is not ObnoTra.Models.Site)
            { GalnozoMessage.Show(this, L10n.T("Bir site seçin."), L10n.T("Site"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            if (kind == TaskKind.Verify && !Directory.Exists(LocalBox.Text.Trim()))
            { GalnozoMessage.Show(this, L10n.T("Doğrulanacak yerel klasör bulunamadı.\n\nDoğrulama, bu klasörün içeriğini sitelerdekiyle karşılaştırır."), L10n.T("Klasör"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // These stay 0 unless the kind is a vault backup, and they are stored only for that
            // kind.
            int vaultKeepDaily = 0, vaultKeepWeekly = 0, vaultKeepMonthly = 0;
            if (kind == TaskKind.VaultBackup)
            {
                if (VaultSiteBox.SelectedItem is not ObnoTra.Models.Site)
                { GalnozoMessage.Show(this, L10n.T("Kasanın bulunduğu siteyi seçin."), L10n.T("Site"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (SourceKindBox.SelectedIndex == 0 && !Directory.Exists(LocalBox.Text.Trim()))
                { GalnozoMessage.Show(this, L10n.T("Yedeklenecek yerel klasör bulunamadı."), L10n.T("Klasör"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // A new password is required only when no protected password is stored yet.
                if (string.IsNullOrEmpty(VaultPassBox.Password) && string.IsNullOrEmpty(_task.VaultPasswordProtected))
                { GalnozoMessage.Show(this, L10n.T("Kasa parolası gerekli."), L10n.T("Parola"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // All three counts must parse and fall between 0 and 999. A value that fails
                // leaves its out variable at 0, but the method returns before using it.
                if (!int.TryParse(KeepDailyBox.Text.Trim(), out vaultKeepDaily) || !int.TryParse(KeepWeeklyBox.Text.Trim(), out vaultKeepWeekly) ||
                    !int.TryParse(KeepMonthlyBox.Text.Trim(), out vaultKeepMonthly)
                    || vaultKeepDaily is < 0 or > 999 || vaultKeepWeekly is < 0 or > 999 || vaultKeepMonthly is < 0 or > 999)
                { GalnozoMessage.Show(this, L10n.T("Saklama sayıları 0–999 arası olmalı (hepsi 0 = hiç silme)."), L10n.T("Saklama"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            // Kinds other than Backup skip the parse, so they always store a KeepCount of 7.
            int keepCount = 7;
            if (kind == TaskKind.Backup)
            {
                // Backup needs a non-blank root path, but the folder doesn't have to exist yet.
                if (string.IsNullOrWhiteSpace(LocalBox.Text))
                { GalnozoMessage.Show(this, L10n.T("Yedek kök klasörü gerekli."), L10n.T("Eksik"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (!int.TryParse(KeepBox.Text.Trim(), out keepCount) || keepCount < 0 || keepCount > 999)
                { GalnozoMessage.Show(this, L10n.T("Saklanacak yedek sayısı 0–999 arası olmalı (0 = sınırsız)."), L10n.T("Saklama"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }

            // Kök kimliği kilidi (UI tarafı): kaynağı site olan kasa yedeğinde yerel klasör yok
            var localPath = LocalBox.Text.Trim();
            string? localPin = null;
            // This is true for every kind except a vault backup whose source is a site.
            bool vaultLocalSource = kind != TaskKind.VaultBackup || SourceKindBox.SelectedIndex != 1;
            // For Backup, a pin is taken only when the folder exists. Other local-source kinds
            // take one whenever the path is non-empty, and Verify and a local-source vault backup
            // have already checked that the folder exists.
            if (vaultLocalSource && !string.IsNullOrEmpty(localPath) &&
                (kind != TaskKind.Backup || Directory.Exists(localPath)))
            {
                // A folder chosen through browsing gets a new capture. Otherwise CaptureOrKeep is
                // given the stored path and pin, so it can keep the existing pin.
                localPin = _rootReselected
                    ? LocalRootPin.Capture(localPath, out var pinErr1)
                    : LocalRootPin.CaptureOrKeep(localPath, _task.LocalPath, _task.LocalRootPin, out pinErr1);
                // A null pin means the capture failed. The error text it returned is shown, and
                // nothing is saved.
                if (localPin == null)
                { GalnozoMessage.Show(this, pinErr1, L10n.T("Klasör"), MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            }
            // Yeniden seçilmediyse: aynı kök klasörse (çok hedefe ekleme vb.) kilidi koru.
            else if (kind == TaskKind.Backup && !_rootReselected && !string.IsNullOrEmpty(localPath))
                localPin = LocalRootPin.KeepIfSameRoot(localPath, _task.LocalPath, _task.LocalRootPin);

            // From here on, the pin is null for a site-source vault backup, for an empty path, and
            // for a missing Backup root unless KeepIfSameRoot returned one.
            _task.Name = NameBox.Text.Trim();
            _task.Kind = kind;
            // Guid.Empty is stored when SiteBox has no site selected.
            _task.SiteId = (SiteBox.SelectedItem as ObnoTra.Models.Site)?.Id ?? Guid.Empty;
            // Rebuilt for every kind, including single-site kinds. The order follows the sorted
            // site list.
            _task.TargetSiteIds = _targets.Where(t => t.Checked).Select(t => t.Site.Id).ToList();
            _task.LocalPath = localPath;
            _task.LocalRootPin = localPin;
            // A blank remote path is stored as "/".
            _task.RemotePath = string.IsNullOrWhiteSpace(RemoteBox.Text) ? "/" : RemoteBox.Text.Trim();
            _task.OnlyChanged = OnlyChangedBox.IsChecked == true;
            // A selection of -1, meaning none, becomes 0. Values above 2 become 2.
            _task.Compare = (CompareMode)Math.Clamp(CompareBox.SelectedIndex, 0, 2);
            _task.KeepCount = keepCount;
            _task.Compress = CompressBox.IsChecked == true;
            _task.ReportExtras = ExtrasTaskBox.IsChecked == true;
            _task.AutoFix = AutoFixBox.IsChecked == true;
            // The vault fields are written only for a vault backup. Other kinds keep whatever
            // values they already had.
            if (kind == TaskKind.VaultBackup)
            {
                _task.SourceIsSite = SourceKindBox.SelectedIndex == 1;
                // The cast cannot fail here, because the vault check above already required a Site
                // to be selected.
                _task.VaultSiteId = ((ObnoTra.Models.Site)VaultSiteBox.SelectedItem).Id;
                // Example: the text " \backups\site\ " becomes "/backups/site/", is trimmed to
                // "backups/site" and is stored as "/backups/site". An empty box gives "/".
                _task.VaultPath = "/" + VaultPathBox.Text.Trim().Replace('\\', '/').Trim('/');
                // An empty box keeps the stored protected password.
                if (!string.IsNullOrEmpty(VaultPassBox.Password))
                    _task.VaultPasswordProtected = Secrets.Protect(VaultPassBox.Password);
                _task.KeepDaily = vaultKeepDaily;
                _task.KeepWeekly = vaultKeepWeekly;
                _task.KeepMonthly = vaultKeepMonthly;
                _task.Excludes = ExcludesBox.Text;
            }
            _task.Time = TimeBox.Text.Trim();
            _task.Daily = DailyBox.IsChecked == true;
            var dayBoxes = new[] { D0, D1, D2, D3, D4, D5, D6 };
            // Always stores exactly seven entries, one per box.
            _task.Days = dayBoxes.Select(b => b.IsChecked == true).ToArray();
            _task.Enabled = EnabledBox.IsChecked == true;
            // Setting this closes the modal window, and ShowDialog returns true.
            DialogResult = true;
        }

        /// <summary>Çok-site seçim listesindeki bir satır.</summary>
        public sealed class SiteCheck : INotifyPropertyChanged
        {
            private bool _checked;

            public ObnoTra.Models.Site Site { get; init; } = null!;

            /// <summary>
            /// Reads the site's current name on each access.
            /// </summary>
            public string Name => Site.Name;

            public bool Checked
            {
                get => _checked;
                set
                {
                    _checked = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }
    }
}
