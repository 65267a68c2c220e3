/*
 * A two-tab dialog for sharing sites. The export path turns checked, shareable sites into package
 * text plus a separate key by calling SiteShare.Export, with an optional expiry and a secrets
 * flag. The import path decrypts pasted or loaded package text with a key into _imported and
 * previews accepted and rejected entries. Add_Click then appends those sites to a shared folder
 * through AddAllOrRollback and clears the import state. Failures on every path are shown in
 * StatusText through SessionSecretMask.UserMessage, except clipboard copies, which fail silently.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

public partial class ShareWindow : Window
{
    /// <summary>
    /// One checkbox row per site; the setter raises PropertyChanged even when the value does not
    /// change, so the list refreshes whenever code assigns Checked.
    /// </summary>
    public sealed class Pick : INotifyPropertyChanged
    {
        public required Site Site { get; init; }
        /// <summary>
        /// Recomputed on every read, and Export_Click filters on it again, so a non-shareable site
        /// is never exported even if Checked was somehow set.
        /// </summary>
        public bool Enabled => SiteShare.Shareable(Site);
        /// <summary>Listede okunsun diye: paylaşılamayan site da görünür ama işaretlenemez.</summary>
        public string Label => Enabled
            ? $"{Site.Name}  ({Site.ProtocolLabel}, {Site.Host})"
            : $"{Site.Name}  — {L10n.T("paylaşılamaz: herkes kendi hesabını bağlar")}";
        private bool _checked;
        public bool Checked { get => _checked; set { _checked = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Checked))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly List<Pick> _picks;
    /// <summary>
    /// Null until an import succeeds, and reset to null before each import and after a successful
    /// add, so Add_Click cannot add a stale or failed result.
    /// </summary>
    private List<Site>? _imported;
    private readonly Action<LogLevel, string> _log;

    public ShareWindow(Site? preselect, Action<LogLevel, string> log, bool importTab = false)
    {
        InitializeComponent();
        L10n.Apply(this);
        _log = log;
        // Lists every site in the tree, sorted case-insensitively by name; only the preselected
        // site starts checked, and only if it is shareable.
        _picks = App.Sites.Root.AllSites().OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                 .Select(s => new Pick { Site = s, Checked = preselect is not null && s.Id == preselect.Id && SiteShare.Shareable(s) })
                 .ToList();
        SiteList.ItemsSource = _picks;
        // Opens directly on the second tab when the caller asks for import.
        if (importTab) Tabs.SelectedIndex = 1;
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var sites = _picks.Where(p => p.Checked && p.Enabled).Select(p => p.Site).ToList();
        if (sites.Count == 0) { StatusText.Text = L10n.T("Paylaşılacak en az bir site seçin."); return; }
        // A missing or non-numeric Tag falls back to 7 days; zero or negative means no expiry, for
        // example Tag "0" passes null while "30" passes UtcNow plus 30 days.
        var days = int.TryParse((ExpiryBox.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string, out var d) ? d : 7;
        try
        {
            // IsChecked can be null on a three-state box, and only an explicit true includes
            // secrets.
            var r = SiteShare.Export(sites, days <= 0 ? null : DateTime.UtcNow.AddDays(days),
                                     SecretsBox.IsChecked == true);
            PackageBox.Text = r.Text;
            KeyBox.Text = r.Key;
            ResultPanel.Visibility = Visibility.Visible;
            // With Count 3 and one skipped site named A, the status reads the count message
            // followed by the skipped label and "A".
            StatusText.Text = string.Format(L10n.T("{0} site pakete kondu."), r.Count)
                + (r.Skipped.Count > 0 ? " " + L10n.T("Paylaşılamayanlar:") + " " + string.Join(", ", r.Skipped) : "");
            _log(LogLevel.Info, string.Format(L10n.T("Şifreli paylaşım paketi oluşturuldu: {0} site."), r.Count));
        }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
    }

    private void CopyPackage_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard errors are swallowed, and the status text is then left unchanged.
        try { SecureClipboard.SetText(PackageBox.Text); StatusText.Text = L10n.T("Paket panoya kopyalandı."); }
        catch { }
    }

    private void CopyKey_Click(object sender, RoutedEventArgs e)
    {
        try { SecureClipboard.SetText(KeyBox.Text); StatusText.Text = L10n.T("Anahtar panoya kopyalandı — paketle aynı mesaja yapıştırmayın."); }
        catch { }
    }

    private void SavePackage_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            Filter = L10n.T("obnoTra paylaşım paketi") + " (*.obnotra)|*.obnotra",
            FileName = "siteler-" + DateTime.Now.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + ".obnotra"
        };
        if (dlg.ShowDialog(this) != true) return;
        try { File.WriteAllText(dlg.FileName, PackageBox.Text); StatusText.Text = L10n.T("Paket kaydedildi:") + " " + dlg.FileName; }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
    }

    private void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = L10n.T("obnoTra paylaşım paketi") + " (*.obnotra)|*.obnotra|*.*|*.*" };
        if (dlg.ShowDialog(this) != true) return;
        // Files over 4 MiB (4,194,304 bytes) are refused before anything is read.
        if (new FileInfo(dlg.FileName).Length > 4L * 1024 * 1024)
        {
            StatusText.Text = L10n.T("Dosya bir paylaşım paketi için fazla büyük.");
            return;
        }
        // Only fills the text box; the user still has to press import to decrypt it.
        try { ImportBox.Text = File.ReadAllText(dlg.FileName); }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // Cleared before the try so that a failed import leaves nothing from an earlier run that
        // AddBtn could add.
        _imported = null;
        AddBtn.IsEnabled = false;
        ImportList.ItemsSource = null;
        try
        {
            var rejected = new List<string>();
            // Import fills rejected with a description of each entry it refused, and receives the
            // current UTC time.
            _imported = SiteShare.Import(ImportBox.Text, ImportKeyBox.Text, DateTime.UtcNow, rejected);
            // Preview lines for accepted sites come first, followed by rejected entries marked
            // with ✗.
            ImportList.ItemsSource = _imported.Select(SiteShare.PreviewLine)
                .Concat(rejected.Select(r => "✗ " + r)).ToList();
            AddBtn.IsEnabled = _imported.Count > 0;
            // The status shows at most the first three rejected entries; with 5 rejected it shows
            // three plus "…", while the log below gets the full list.
            StatusText.Text = string.Format(L10n.T("{0} site açıldı. Eklemek için düğmeye basın."), _imported.Count)
                + (rejected.Count > 0 ? " " + string.Format(L10n.T("{0} site geçersiz alan (denetim/yön karakteri, satır sonu) taşıdığı için ALINMADI:"), rejected.Count)
                                       + " " + string.Join(" · ", rejected.Take(3)) + (rejected.Count > 3 ? " …" : "") : "");
            if (rejected.Count > 0)
                _log(LogLevel.Warn, string.Format(L10n.T("{0} site geçersiz alan (denetim/yön karakteri, satır sonu) taşıdığı için ALINMADI:"), rejected.Count) + " " + string.Join(" · ", rejected));
        }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); }
    }

    /// <summary>Hepsi eklenip sonra kaydedilir; kayıt patlarsa tamamı geri alınır.</summary>
    internal static void AddAllOrRollback(IList<Site> target, IReadOnlyList<Site> added, Action save)
    {
        // Sites are added before save runs so that the saved state contains them; if save throws,
        // each one is removed again and the exception goes on to the caller.
        foreach (var s in added) target.Add(s);
        try { save(); }
        catch
        {
            foreach (var s in added) target.Remove(s);
            throw;
        }
    }

    private void Add_Click(object sender, RoutedEventArgs e)
    {
        if (_imported is null) return;
        var folder = App.Sites.GetOrCreateFolder(L10n.T("Paylaşılanlar"));
        // On failure the method returns with _imported kept, so the user can press add again.
        try { AddAllOrRollback(folder.Sites, _imported, App.Sites.Save); }
        catch (Exception ex) { StatusText.Text = SessionSecretMask.UserMessage(ex); return; }
        _log(LogLevel.Info, string.Format(L10n.T("Paylaşımdan {0} site eklendi → \"{1}\"."), _imported.Count, folder.Name));
        StatusText.Text = string.Format(L10n.T("Paylaşımdan {0} site eklendi → \"{1}\"."), _imported.Count, folder.Name);
        // Clearing here stops a second click from adding the same package twice.
        _imported = null;
        AddBtn.IsEnabled = false;
        ImportBox.Text = "";
        ImportKeyBox.Text = "";
    }
}
