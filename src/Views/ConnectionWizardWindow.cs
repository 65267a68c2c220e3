/*
 * A four-page WPF wizard that collects connection settings for a new site, tests them and saves
 * the site into App.Sites. Page 1 picks the protocol. Page 2 shows the fields WizardModel.Fields
 * lists for that protocol and validates them. Page 3 runs an asynchronous connection test and
 * shows its log. Page 4 names and files the site. ShowPage alone switches pages and sets _page,
 * which Next_Click and Back_Click branch on; callers read SavedSite and ConnectRequested once
 * ShowDialog returns true.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using Microsoft.Win32;

namespace ObnoTra.Views;

public partial class ConnectionWizardWindow : Window
{
    /// <summary>
    /// Set only by Save, so it stays null when the wizard is cancelled.
    /// </summary>
    public Site? SavedSite { get; private set; }
    public bool ConnectRequested { get; private set; }
    private int _page = 1;
    private CancellationTokenSource? _testCts;
    /// <summary>
    /// Result of the latest test; reset to false at the start of each run and left false on
    /// timeout, cancellation or an exception.
    /// </summary>
    private bool _testOk;
    /// <summary>
    /// Keeps PortWasDefault across page switches; it decides whether the port box may be
    /// overwritten with a protocol default.
    /// </summary>
    private readonly WizardModel _m = new();

    public ConnectionWizardWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        // The leading empty entry means no folder, and Save then puts the site in the root.
        FolderBox.ItemsSource = new[] { "" }.Concat(App.Sites.Root.Folders.Select(f => f.Name)).ToList();
        Hint.Text = L10n.T("İlk bağlantı için gerekenler sorulur; kalan ayarlar sonradan Site Yöneticisi'nde.");
        ShowPage(1);
    }

    /// <summary>
    /// Radio buttons are checked in this order, and plain FTP is the fallback when none of the
    /// listed ones is checked.
    /// </summary>
    private Protocol ChosenProtocol =>
        PSftp.IsChecked == true ? Protocol.Sftp :
        PFtps.IsChecked == true ? Protocol.FtpsExplicit :
        PWebDav.IsChecked == true ? Protocol.WebDav :
        PHttp.IsChecked == true ? Protocol.Http :
        PS3.IsChecked == true ? Protocol.S3 :
        PAzure.IsChecked == true ? Protocol.AzureBlob : Protocol.Ftp;
    private bool ChosenTls => HttpsBox.IsChecked == true;

    private void ShowPage(int n)
    {
        Visibility vis(bool b) => b ? Visibility.Visible : Visibility.Collapsed;
        _page = n;
        Page1.Visibility = n == 1 ? Visibility.Visible : Visibility.Collapsed;
        Page2.Visibility = n == 2 ? Visibility.Visible : Visibility.Collapsed;
        Page3.Visibility = n == 3 ? Visibility.Visible : Visibility.Collapsed;
        Page4.Visibility = n == 4 ? Visibility.Visible : Visibility.Collapsed;
        // Highlights the current step header with full opacity and semibold text, and dims the
        // other three.
        foreach (var (t, num) in new[] { (Step1, 1), (Step2, 2), (Step3, 3), (Step4, 4) })
        {
            t.Opacity = num == n ? 1.0 : 0.5;
            t.FontWeight = num == n ? FontWeights.SemiBold : FontWeights.Normal;
        }
        BackBtn.IsEnabled = n > 1;
        // Pages 1 to 3 get the same label; only page 4 shows the save text.
        NextBtn.Content = n == 4 ? "Kaydet" : n == 3 ? L10n.T("İleri ›") : L10n.T("İleri ›");
        if (n == 2)
        {
            var p = ChosenProtocol;
            // HTTP-based protocols get the HTTPS toggle, and for them the TLS choice also affects
            // the default port and the certificate option.
            var sync = p is Protocol.WebDav or Protocol.Http or Protocol.S3 or Protocol.AzureBlob;
            var s3 = p == Protocol.S3;
            var az = p == Protocol.AzureBlob;
            // Standart bağlantı portu (kullanıcı bazını elle yazdıysa dokunma)
            if (string.IsNullOrWhiteSpace(PortBox.Text) || _m.PortWasDefault)
            {
                PortBox.Text = Site.DefaultPort(p, ChosenTls).ToString();
                // Writing PortBox.Text fires PortBox_TextChanged, which clears the flag, so it is
                // set back afterwards to keep the port automatic if the protocol changes later.
                _m.PortWasDefault = true;
            }
            var asKey = p == Protocol.Sftp;
            var f = WizardModel.Fields(p);
            S3PresetLabel.Visibility = S3PresetBox.Visibility = vis(f.S3Preset);
            S3RegionLabel.Visibility = S3RegionBox.Visibility = vis(f.S3Region);
            S3PathStyleBox.Visibility = S3BucketLabel.Visibility = S3BucketBox.Visibility = vis(f.Bucket);
            S3BucketLabel.Text = L10n.T(f.BucketLabel);
            UserLabel.Text = L10n.T(f.UserLabel);
            PassLabel.Text = L10n.T(f.PassLabel);
            // The host template only fills an empty box and never replaces a host the user typed.
            if (f.HostTemplate.Length > 0 && string.IsNullOrWhiteSpace(HostBox.Text))
                HostBox.Text = f.HostTemplate;
            // Selecting index 0 fires S3Preset_Changed, which fills host, region and path style
            // from the first preset.
            if (s3 && S3PresetBox.SelectedIndex < 0) S3PresetBox.SelectedIndex = 0;
            DavPresetLabel.Visibility = DavPresetBox.Visibility = vis(f.DavPreset);
            KeyLabel.Visibility = KeyBox.Visibility = KeyGenBtn.Visibility = KeyBrowseBtn.Visibility = vis(f.Key);
            HttpsBox.Visibility = sync ? Visibility.Visible : Visibility.Collapsed;
            // The accept-any-certificate box appears for explicit FTPS, or for HTTP-based
            // protocols when HTTPS is on.
            AnyCert.Visibility = p == Protocol.FtpsExplicit || (sync && ChosenTls) ? Visibility.Visible : Visibility.Collapsed;
            Hint.Text = asKey ? L10n.T("Anahtar dosyası verirseniz 'Parola' alanı anahtarın parolasıdır (varsa).")
                : p == Protocol.Http ? L10n.T("Salt okunur: yalnız gezinme ve indirme. Herkese açık sunucuda kullanıcı adı boş kalabilir.")
                : p == Protocol.WebDav ? L10n.T("Nextcloud/ownCloud'da 'Uzak başlangıç' DAV yoludur: /remote.php/dav/files/KULLANICI/")
                : s3 ? L10n.T("Sağlayıcıyı seçin; uç nokta ve bölge dolar. Erişim/gizli anahtarı sağlayıcı panelinden alın (IAM / Access Keys / API Tokens).")
                : az ? L10n.T("Azure portalı → Depolama hesabı → Erişim anahtarları (key1) ya da Paylaşılan erişim imzası (SAS belirteci; \"sv=…&sig=…\" olarak yapıştırın). Azurite için IP + yol biçimi.")
                : "";
            HostBox.Focus();
        }
        else if (n == 4)
        {
            // A name is suggested only when the box is empty, so returning to page 4 keeps a name
            // the user edited.
            if (string.IsNullOrWhiteSpace(NameBox.Text))
                NameBox.Text = WizardModel.SuggestName(HostBox.Text, UserBox.Text);
            Hint.Text = "";
            NameBox.Focus();
            NameBox.SelectAll();
        }
        else
        {
            Hint.Text = n == 1 ? L10n.T("İlk bağlantı için gerekenler sorulur; kalan ayarlar sonradan Site Yöneticisi'nde.") : "";
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // The field is cleared before cancelling and disposing, so later code finds null instead
        // of a disposed source.
        CancellationTokenSource? c = _testCts;
        _testCts = null;
        if (c != null)
        {
            try { c.Cancel(); } catch { }
            c.Dispose();
        }
        base.OnClosed(e);
    }

    private void Back_Click(object s, RoutedEventArgs e)
    {
        // From page 4, Back skips the test page and returns to the settings, so going forward
        // again reruns the test.
        _testCts?.Cancel();
        if (_page == 4) ShowPage(2);
        else if (_page > 1) ShowPage(_page - 1);
    }

    private async void Next_Click(object s, RoutedEventArgs e)
    {
        switch (_page)
        {
            case 1:
                ShowPage(2);
                break;
            case 2:
                // Validate returns an error message or null; on error the wizard stays on page 2.
                var err = WizardModel.Validate(HostBox.Text, PortBox.Text, UserBox.Text, ChosenProtocol, S3RegionBox.Text, RemoteBox.Text);
                if (err != null)
                {
                    GalnozoMessage.Show(this, err, L10n.T("Bağlantı sihirbazı"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ShowPage(3);
                await RunTestAsync();
                break;
            case 3:
                // A failed test only needs confirmation; any answer but Yes keeps the wizard on
                // page 3.
                if (!_testOk && GalnozoMessage.Show(this, L10n.T("Sınama başarısız oldu. Yine de kaydedilsin mi?"),
                        L10n.T("Bağlantı sihirbazı"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                ShowPage(4);
                break;
            case 4:
                Save();
                break;
        }
    }

    /// <summary>
    /// Fires for programmatic changes too, which is why ShowPage and Https_Changed restore the flag
    /// after writing the port.
    /// </summary>
    private void PortBox_TextChanged(object s, System.Windows.Controls.TextChangedEventArgs e) => _m.PortWasDefault = false;

    private void Https_Changed(object s, RoutedEventArgs e)
    {
        if (_page != 2) return;
        var p = ChosenProtocol;
        // A port equal to the default for the opposite TLS setting also counts as automatic, so
        // toggling HTTPS with that default still in the box swaps in the new default.
        if (_m.PortWasDefault || PortBox.Text.Trim() == Site.DefaultPort(p, !ChosenTls).ToString())
        {
            PortBox.Text = Site.DefaultPort(p, ChosenTls).ToString();
            _m.PortWasDefault = true;
        }
        AnyCert.Visibility = ChosenTls ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The key path and WebDAV preset are passed only while their controls are visible; otherwise
    /// an empty key and -1 are sent, so leftovers from an earlier protocol choice are dropped.
    /// </summary>
    private Site BuildSite() => WizardModel.Build(
        ChosenProtocol, HostBox.Text, PortBox.Text, UserBox.Text,
        KeyBox.Visibility == Visibility.Visible ? KeyBox.Text : "",
        RemoteBox.Text, AnyCert.IsChecked == true, ChosenTls,
        S3RegionBox.Text, S3BucketBox.Text, S3PathStyleBox.IsChecked == true,
        DavPresetBox.Visibility == Visibility.Visible ? DavPresetBox.SelectedIndex : -1);

    // Hazır WebDAV taslağı (combo: 0 Nextcloud / 1 ownCloud / 2 Diğer)
    private void DavPreset_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared, and no preset applies then.
        if (DavPresetBox.SelectedIndex < 0) return;
        var (path, _, hint) = WizardModel.DavPreset(DavPresetBox.SelectedIndex);
        // An empty preset path keeps the user's remote path, but the hint is always replaced.
        if (path.Length > 0) RemoteBox.Text = path;
        Hint.Text = L10n.T(hint);
    }

    // Hazır S3 sağlayıcısı taslağı
    private void S3Preset_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (S3PresetBox.SelectedIndex < 0) return;
        var (host, region, ps) = WizardModel.S3Preset(S3PresetBox.SelectedIndex);
        // An empty preset host keeps the typed host, while region and path style are always
        // overwritten.
        if (host.Length > 0) HostBox.Text = host;
        S3RegionBox.Text = region;
        S3PathStyleBox.IsChecked = ps;
    }

    private async Task RunTestAsync()
    {
        _testOk = false;
        TestLog.Items.Clear();
        TestResult.Text = L10n.T("Bağlanılıyor...");
        NextBtn.IsEnabled = false;
        // The earlier source is detached, cancelled and disposed before a new one is made, so two
        // tests never share the field.
        CancellationTokenSource? old = _testCts;
        _testCts = null;
        if (old != null)
        {
            try { old.Cancel(); } catch { }
            old.Dispose();
        }
        // The deadline is the connect timeout plus ten seconds, but at least 15: a setting of 3
        // gives 15 seconds and 30 gives 40.
        _testCts = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Max(15, App.Settings.ConnectTimeoutSec + 10)));
        try
        {
            var (ok, msg) = await WizardModel.TestAsync(BuildSite(), PassBox.Password,
                line => Dispatcher.Invoke(() => { TestLog.Items.Add(line); TestLog.ScrollIntoView(line); }), _testCts.Token);
            _testOk = ok;
            TestResult.Text = msg;
            Hint.Text = ok ? L10n.T("Bağlantı çalışıyor. İleri ile kaydedin.") : L10n.T("Geri ile ayarları düzeltip yeniden deneyin.");
        }
        catch (OperationCanceledException)
        {
            // Also reached when Back or closing the window cancels the token, so that case shows
            // the timeout text too.
            TestResult.Text = L10n.T("Sınama zaman aşımına uğradı.");
        }
        catch (Exception ex)
        {
            TestResult.Text = L10n.T("Sınama başarısız: ") + SessionSecretMask.UserMessage(ex);
        }
        finally { NextBtn.IsEnabled = true; }
    }

    private void Save()
    {
        var site = BuildSite();
        // A cleared name falls back to the same suggestion page 4 uses.
        site.Name = string.IsNullOrWhiteSpace(NameBox.Text) ? WizardModel.SuggestName(site.Host, site.Username) : NameBox.Text.Trim();
        site.AskPassword = AskPass.IsChecked == true;
        site.Login = site.AskPassword ? LoginMethod.Ask : LoginMethod.Normal;
        // With ask-at-connect, no secret is stored. For SFTP with a key file, the password box
        // holds the key passphrase, so it goes to the passphrase field.
        if (!site.AskPassword)
        {
            if (site.Protocol == Protocol.Sftp && !string.IsNullOrWhiteSpace(site.PrivateKeyFile))
                site.KeyPassphraseProtected = Secrets.Protect(PassBox.Password);
            else
                site.PasswordProtected = Secrets.Protect(PassBox.Password);
        }
        site.SecretsVersion = 2;
        var folderName = (FolderBox.Text ?? "").Trim();
        // A non-empty folder name is found or created, and the whole site list is saved before the
        // dialog result is set.
        var folder = folderName.Length == 0 ? App.Sites.Root : App.Sites.GetOrCreateFolder(folderName);
        folder.Sites.Add(site);
        App.Sites.Save();
        SavedSite = site;
        ConnectRequested = ConnectAfter.IsChecked == true;
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void KeyGen_Click(object s, RoutedEventArgs e)
    {
        // The suggested site name with dots replaced by hyphens is passed to the key generator.
        var w = new KeyGenWindow(WizardModel.SuggestName(HostBox.Text, UserBox.Text).Replace('.', '-')) { Owner = this };
        if (w.ShowDialog() == true && w.ChosenKeyFile != null) KeyBox.Text = w.ChosenKeyFile;
    }

    private void KeyBrowse_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L10n.T("Özel anahtar dosyası"),
            Filter = L10n.T("Anahtar|*.pem;*.key;id_*;*.ppk|Tümü|*.*"),
        };
        if (dlg.ShowDialog(this) == true) KeyBox.Text = dlg.FileName;
    }
}
