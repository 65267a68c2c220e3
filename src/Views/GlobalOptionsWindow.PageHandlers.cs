/*
 * Event handlers for the pages of the global options window. Each page is a panel named "Panel"
 * plus a tag, and only the panel matching the selected navigation item is shown. Most handlers
 * copy a picked path into a text box, fill fields with defaults, or redraw previews and swatches
 * as the user types. Trust-list removals are only recorded in pending sets and flags and the lists
 * redrawn; App.Settings is never written here. Calls into key, certificate, UPnP and rename
 * services catch their exceptions and show a masked message in a status text instead.
 */
using System.Diagnostics;
using System.IO;
using System.Media;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using IoFile = System.IO.File;
using MessageBox = ObnoTra.Views.GalnozoMessage;
using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBox = System.Windows.Controls.TextBox;

namespace ObnoTra.Views;

/// <summary>
/// Uygulama genel seçenekleri — tek pencere, sol menü, sağda sayfa paneli.
/// </summary>
public partial class GlobalOptionsWindow : Window
{
    // ---- Varsayılan bağlantı ----
    private void DefDataConn_Changed(object s, SelectionChangedEventArgs e)
    {
        // WPF can raise change events during XAML loading, before later named elements exist, so
        // the handler returns while the warning element is still null.
        if (DefActiveWarn == null) return;
        string? mode = (DefDataConn.SelectedItem as ComboBoxItem)?.Tag as string;
        // The warning is always evaluated for FTP, using only the Tag string of the selected
        // data-connection item; a null tag is passed through as it is.
        DefActiveWarn.Visibility = SiteConnForm.NeedsActiveWarning(Protocol.Ftp, mode)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private static void SelectByTag(WpfComboBox box, string tag)
    {
        // The first item whose Tag matches wins. Every item must be a ComboBoxItem, because the
        // typed foreach casts each one.
        foreach (ComboBoxItem c in box.Items)
            if ((c.Tag as string) == tag) { box.SelectedItem = c; return; }
        // When no tag matches, the first item is selected.
        box.SelectedIndex = 0;
    }

    // ---- Navigasyon ----
    private void Nav_Changed(object s, RoutedPropertyChangedEventArgs<object> e)
    {
        // Pages can still be null while the window is loading.
        if (Pages == null) return;
        // With no selection the "Genel" page is shown. For example, the tag "Ssh" makes PanelSsh
        // visible and collapses every other child of Pages.
        string tag = (Nav.SelectedItem as TreeViewItem)?.Tag as string ?? "Genel";
        foreach (FrameworkElement p in Pages.Children.OfType<FrameworkElement>())
            p.Visibility = p.Name == "Panel" + tag ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Güvenilen sunucu anahtarları ----
    private void HostKeyRemove_Click(object s, RoutedEventArgs e)
    {
        // The selection is copied with ToList before the keys are recorded, so the selected items
        // are not enumerated after ItemsSource changes.
        foreach (var k in HostKeyList.SelectedItems.Cast<KeyValuePair<string, string>>().ToList())
            _removedHostKeys.Add(k.Key);
        // The list is rebuilt from the settings with the pending removals left out; the settings
        // themselves are not changed.
        HostKeyList.ItemsSource = HostKeyRow.Rows(App.Settings, _removedHostKeys);
    }

    private void HostKeyClear_Click(object s, RoutedEventArgs e)
    {
        // Clearing only sets a flag and empties the visible list; stored keys stay untouched here.
        _clearHostKeys = true;
        HostKeyList.ItemsSource = new List<KeyValuePair<string, string>>();
    }

    private void CertRemove_Click(object s, RoutedEventArgs e)
    {
        // Keys accumulate across clicks, so removing items in several steps hides all of them.
        foreach (var k in CertList.SelectedItems.Cast<KeyValuePair<string, string>>().ToList())
            _removedCerts.Add(k.Key);
        // Entries removed earlier stay hidden, and the remaining rows are sorted by key.
        CertList.ItemsSource = App.Settings.TrustedCertificates
            .Where(k => !_removedCerts.Contains(k.Key)).OrderBy(k => k.Key).ToList();
    }

    private void CertClear_Click(object s, RoutedEventArgs e)
    {
        // Like the host-key clear, this only raises a flag and empties the display.
        _clearCerts = true;
        CertList.ItemsSource = new List<KeyValuePair<string, string>>();
    }

    // ---- SSH ----
    private void BrowseDefaultKey_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L10n.T("Genel SSH özel anahtarı"),
            Filter = L10n.T("Anahtar|*.pem;*.key;id_*;*.ppk|Tümü|*.*"),
        };
        // ShowDialog returns a nullable bool; only true counts, so cancelling leaves the field as
        // it was.
        if (dlg.ShowDialog(this) == true) DefaultKey.Text = dlg.FileName;
    }

    private void SshDefaults_Click(object s, RoutedEventArgs e)
    {
        // The tuple holds the default cipher, MAC and key-exchange lists, in that order.
        var (c, m, k) = SshOptions.Defaults();
        SshCiphers.Text = c; SshMacs.Text = m; SshKex.Text = k;
    }

    private void SshClear_Click(object s, RoutedEventArgs e)
    {
        // Empty strings are assigned in one chained assignment, right to left.
        SshCiphers.Text = SshMacs.Text = SshKex.Text = "";
    }

    private void BrowseGlobalCert_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = L10n.T("PKCS#12 (*.pfx;*.p12)|*.pfx;*.p12|Tüm dosyalar|*.*"),
            Title = L10n.T("Genel istemci sertifikası"),
        };
        if (dlg.ShowDialog(this) == true) GlobalCertFile.Text = dlg.FileName;
    }

    private void BrowseCertDir_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L10n.T("Sertifika klasörü") };
        if (dlg.ShowDialog(this) == true) CertDir.Text = dlg.FolderName;
    }

    private void CertCreate_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // The common name, password and folder are passed exactly as typed; any validation or
            // failure comes back as an exception.
            var (pfx, cer) = ClientCert.Create(CertCn.Text, CertPass.Password, CertDir.Text, 5);
            // The first path is the password-protected PFX for the site, the second the public
            // certificate for the server administrator.
            CertResult.Text = string.Format(L10n.T("Üretildi:\n{0}  (siteye bağlanacak, parolalı)\n{1}  (sunucu yöneticisine verilecek genel sertifika)"), pfx, cer);
        }
        catch (Exception ex) { CertResult.Text = L10n.T("Üretilemedi: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void ModeZMode_Changed(object s, RoutedEventArgs e)
    {
        // Both controls are checked for null because the radio buttons can fire while the window
        // is still loading.
        if (ModeZIncBox == null || ModeZSkip == null) return;
        // Each box is enabled only by its own radio button, so with neither checked both stay
        // disabled.
        ModeZIncBox.IsEnabled = ModeZInc.IsChecked == true;
        ModeZSkip.IsEnabled = ModeZExc.IsChecked == true;
    }

    /// <summary>
    /// As an async void handler, it must catch everything itself; the catch below keeps failures
    /// from escaping to the dispatcher.
    /// </summary>
    private async void UpnpTest_Click(object s, RoutedEventArgs e)
    {
        UpnpResult.Text = L10n.T("Yönlendirici aranıyor (SSDP, ~3 sn)…");
        try
        {
            // CancellationToken.None is passed, so this code never cancels discovery; the
            // configured device URL goes along with the search.
            var d = await Upnp.DiscoverAsync(App.Settings.UpnpDeviceUrl, CancellationToken.None);
            // A null result means no router was found, and the method stops before asking for the
            // external IP.
            if (d == null) { UpnpResult.Text = L10n.T("UPnP yönlendirici bulunamadı (yönlendiricide UPnP kapalı olabilir)."); return; }
            string? ip = await Upnp.GetExternalIpAsync(d, CancellationToken.None);
            // A null external IP is shown as "bilinmiyor" instead of an empty value.
            UpnpResult.Text = string.Format(L10n.T("Bulundu: {0}\nServis: {1}\nDış IP: {2}"), d.Location, d.ServiceType, ip ?? L10n.T("bilinmiyor"));
        }
        catch (Exception ex) { UpnpResult.Text = L10n.T("Hata: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void EdScheme_Changed(object s, SelectionChangedEventArgs e)
    {
        if (EdCustomGrid == null) return;
        bool sel = (EdScheme.SelectedItem as ComboBoxItem)?.Tag as string == "Custom";
        EdCustomGrid.Visibility = sel ? Visibility.Visible : Visibility.Collapsed;
        // Light scheme colors are seeded only when both Comment and Keyword are blank, so values
        // the user already typed are kept. Background and foreground are never seeded.
        if (sel && string.IsNullOrWhiteSpace(EcComment.Text) && string.IsNullOrWhiteSpace(EcKeyword.Text))
        {
            var l = EditorColorScheme.Light();
            EcComment.Text = l.Comment; EcString.Text = l.String; EcKeyword.Text = l.Keyword;
            EcTag.Text = l.Tag; EcAttr.Text = l.Attribute; EcNumber.Text = l.Number;
        }
        // EdColor_Changed ignores its arguments, so null is passed only to refresh the swatches.
        EdColor_Changed(this, null!);
    }

    private void EdColor_Changed(object s, TextChangedEventArgs e)
    {
        // Only SwBg is checked, as a sign that the swatch borders have been created.
        if (SwBg == null) return;
        // Each text box is paired with its swatch border. Text that does not parse as a color
        // gives a transparent swatch, not an error.
        foreach (var (box, sw) in new (WpfTextBox, Border)[]
        {
            (EcBg, SwBg), (EcFg, SwFg), (EcComment, SwComment), (EcString, SwString),
            (EcKeyword, SwKeyword), (EcTag, SwTag), (EcAttr, SwAttr), (EcNumber, SwNumber)
        })
            sw.Background = LogAppearance.TryParseColor(box.Text, out var c)
                ? new SolidColorBrush(c) : Brushes.Transparent;
    }

    private void BrowseSnippetDir_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L10n.T("Kod parçacığı klasörü") };
        if (dlg.ShowDialog(this) == true) SnippetDirBox.Text = dlg.FolderName;
    }

    // ---- OpenPGP anahtar halkası ----
    private void RefreshPgp()
    {
        try
        {
            // Items.Count is read after ItemsSource is set, so the status shows the count of the
            // list just loaded.
            PgpList.ItemsSource = PgpKeyRing.List();
            PgpStatus.Text = string.Format(L10n.T("{0} anahtar · {1}"),
                PgpList.Items.Count, PgpKeyRing.Dir);
        }
        catch (Exception ex) { PgpStatus.Text = L10n.T("Anahtarlık okunamadı: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void PgpGenerate_Click(object s, RoutedEventArgs e)
    {
        string? name = InputDialog.Ask(this, L10n.T("OpenPGP anahtarı üret"),
            L10n.T("Ad (kimlikte görünür):"), Environment.UserName);
        // Cancelling or leaving the name blank aborts before any other prompt.
        if (string.IsNullOrWhiteSpace(name)) return;
        // A cancelled e-mail prompt becomes an empty string, so an e-mail address is optional.
        string? email = InputDialog.Ask(this, L10n.T("OpenPGP anahtarı üret"),
            L10n.T("E-posta (isteğe bağlı):"), "") ?? "";
        string? pass = InputDialog.AskPassword(this, L10n.T("OpenPGP anahtarı üret"),
            L10n.T("Özel anahtar passphrase'i (saklanmaz, unutmayın):"));
        // An empty or cancelled passphrase stops generation and says so in the status line.
        if (string.IsNullOrEmpty(pass)) { PgpStatus.Text = L10n.T("Passphrase boş — anahtar üretilmedi."); return; }
        try
        {
            PgpStatus.Text = L10n.T("Üretiliyor (RSA 3072)…");
            // A 3072-bit RSA key pair is requested; the public and secret entries come back
            // together.
            var (pub, sec) = PgpKeyRing.Generate(name, email, pass, bits: 3072);
            // RefreshPgp runs first, and the success text then replaces the count line it wrote.
            RefreshPgp();
            PgpStatus.Text = string.Format(L10n.T("Üretildi: {0} — {1} (paylaşın) ve {2} (saklayın)."),
                pub.UserId, pub.Name, sec.Name);
        }
        catch (Exception ex) { PgpStatus.Text = L10n.T("Üretilemedi: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void PgpImport_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L10n.T("Anahtar dosyası al"),
            Filter = L10n.T("OpenPGP|*.asc;*.gpg;*.pgp|Tümü|*.*"),
        };
        if (dlg.ShowDialog(this) != true) return;
        try
        {
            // The imported entry is reported with its user ID and kind after the list is reloaded.
            var pk = PgpKeyRing.Import(dlg.FileName);
            RefreshPgp();
            PgpStatus.Text = string.Format(L10n.T("Alındı: {0} ({1})"), pk.UserId, pk.Kind);
        }
        catch (Exception ex) { PgpStatus.Text = L10n.T("Alınamadı: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void PgpExport_Click(object s, RoutedEventArgs e)
    {
        // Export needs a selected key entry; otherwise the user is prompted and nothing opens.
        if (PgpList.SelectedItem is not PgpKeyRing.Entry pk) { PgpStatus.Text = L10n.T("Önce bir anahtar seçin."); return; }
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = L10n.T("Anahtarı ver"), FileName = pk.Name,
            Filter = L10n.T("OpenPGP|*.asc|Tümü|*.*"),
        };
        if (dlg.ShowDialog(this) != true) return;
        // A secret key gets an extra caution appended to the status message.
        try { PgpKeyRing.Export(pk, dlg.FileName); PgpStatus.Text = L10n.T("Verildi: ") + dlg.FileName + (pk.IsSecret ? L10n.T("  (ÖZEL anahtar — dikkatli paylaşın)") : ""); }
        catch (Exception ex) { PgpStatus.Text = L10n.T("Verilemedi: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void PgpDelete_Click(object s, RoutedEventArgs e)
    {
        if (PgpList.SelectedItem is not PgpKeyRing.Entry pk) { PgpStatus.Text = L10n.T("Önce bir anahtar seçin."); return; }
        // Secret keys get an extra paragraph saying that files encrypted with them can no longer
        // be opened.
        string warn = pk.IsSecret
            ? L10n.T("\n\nBu ÖZEL anahtar. Silinirse onunla şifrelenmiş dosyalar bir daha açılamaz.") : "";
        // Only an explicit Yes continues; No or closing the box leaves the keyring unchanged.
        if (MessageBox.Show(this, string.Format(L10n.T("{0} ({1}) anahtarlıktan silinsin mi?{2}"),
                pk.UserId, pk.Kind, warn), "OpenPGP",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try { PgpKeyRing.Delete(pk); RefreshPgp(); PgpStatus.Text = L10n.T("Silindi."); }
        catch (Exception ex) { PgpStatus.Text = L10n.T("Silinemedi: ") + SessionSecretMask.UserMessage(ex); }
    }

    private void PgpOpenDir_Click(object s, RoutedEventArgs e)
    {
        // Any failure to start Explorer is silently ignored.
        try { Process.Start(new ProcessStartInfo(AppPaths.ExplorerExe, PgpKeyRing.Dir) { UseShellExecute = true }); } catch { }
    }

    private void BrowseViewer_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        { Filter = L10n.T("Program|*.exe|Tümü|*.*"), Title = L10n.T("Görüntüleyici seçin") };
        if (dlg.ShowDialog(this) == true) ViewerPath.Text = dlg.FileName;
    }

    // ---- Proxy ----
    private void ProxyType_Changed(object s, SelectionChangedEventArgs e)
    {
        if (ProxySysInfo == null) return;
        string? tag = (ProxyType.SelectedItem as ComboBoxItem)?.Tag as string;
        // A null tag counts as neither System nor None, so host and port stay enabled.
        bool sys = tag == "System", none = tag == "None";
        ProxyHost.IsEnabled = ProxyPort.IsEnabled = !sys && !none;
        if (sys)
        {
            // Bu bilgisayarın gerçek proxy'si.
            Uri? sp = ProxyResolver.SystemProxyFor(new Site { Host = "www.example.com",Port=80 });
            // A null result means Windows connects directly, and the text says so.
            ProxySysInfo.Text = sp == null
                ? L10n.T("Windows şu an proxy KULLANMIYOR (doğrudan bağlantı) — ayar etkinken de doğrudan bağlanılır.")
                : string.Format(L10n.T("Windows proxy'si (www.example.com için): {0}:{1}"), sp.Host, sp.Port);
        }
        else ProxySysInfo.Text = "";
    }

    // ---- Görünüm ----
    private void UpdatePanePreview()
    {
        if (PanePreview == null) return;
        // A blank font name falls back to the system message font.
        PanePreview.FontFamily = string.IsNullOrWhiteSpace(PaneFont.Text)
            ? SystemFonts.MessageFontFamily : new FontFamily(PaneFont.Text);
        // Unparsable text gives 13 and numbers are clamped to 9..24; "30" becomes 24.
        PanePreview.FontSize = ParseInt(PaneFontSize.Text, 13, 9, 24);
    }

    /// <summary>
    /// The sender's Tag holds the name of the target text box, looked up with FindName; a missing
    /// tag looks up an empty name.
    /// </summary>
    private WpfTextBox? SndBox(object sender)
        => FindName((sender as FrameworkElement)?.Tag as string ?? "") as WpfTextBox;

    private void SndBrowse_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        { Title = L10n.T("Ses dosyası"), Filter = L10n.T("WAV|*.wav|Tümü|*.*") };
        // The null-forgiving operator assumes the button's Tag names an existing text box.
        if (dlg.ShowDialog(this) == true) SndBox(s)!.Text = dlg.FileName;
    }

    private void SndPlay_Click(object s, RoutedEventArgs e)
    {
        string p = SndBox(s)?.Text.Trim() ?? "";
        try
        {
            // A file is played only if the path exists; otherwise, or for an empty path, the
            // Asterisk system sound plays.
            if (p.Length > 0 && IoFile.Exists(p)) { using var sp = new SoundPlayer(p); sp.Play(); return; }
            SystemSounds.Asterisk.Play();
        }
        catch { }
    }

    private void RenameTry_Changed(object s, TextChangedEventArgs e)
    {
        if (RenameTryOut == null || RenameTry == null) return;
        // The rules are parsed again on each keystroke, and parse or apply errors appear in the
        // output as "hata:" plus a masked message.
        try { RenameTryOut.Text = RenameRules.Apply(RenameRules.Parse(RenameRulesBox.Text), RenameTry.Text); }
        catch (Exception ex) { RenameTryOut.Text = L10n.T("hata: ") + SessionSecretMask.UserMessage(ex); }
    }

    /// <summary>
    /// Extensions are separated by semicolons and written without leading dots.
    /// </summary>
    private void AsciiDefault_Click(object s, RoutedEventArgs e)
        => AsciiList.Text = "txt;htm;html;xhtml;css;js;mjs;ts;json;xml;svg;csv;tsv;md;markdown;rst;log;ini;cfg;conf;config;yml;yaml;toml;php;phtml;pl;pm;py;rb;sh;bash;cgi;asp;aspx;jsp;tpl;twig;sql;htaccess;htpasswd;env;properties;bat;cmd;ps1;vbs;c;h;cpp;hpp;cs;java;go;rs;kt;swift;lua;r;m;tex;bib;srt;vtt;po;pot;csproj;sln;gitignore;editorconfig";

    private void AsciiClear_Click(object s, RoutedEventArgs e) => AsciiList.Text = "";

    // ---- Günlük renkleri: canlı önizleme ----
    private void LogColor_Changed(object s, TextChangedEventArgs e)
    {
        if (SwCommand == null) return;
        // Each swatch falls back to a fixed color when its text does not parse. Info has an empty
        // fallback, so it falls back to a theme brush.
        Swatch(SwCommand, LogColorCommand.Text, "#0078D4");
        Swatch(SwResponse, LogColorResponse.Text, "#2EA043");
        Swatch(SwWarn, LogColorWarn.Text, "#C58A00");
        Swatch(SwError, LogColorError.Text, "#D13A3A");
        Swatch(SwInfo, LogColorInfo.Text, "");
        // The preview reads the swatch backgrounds, so the swatches must be updated before it is
        // redrawn.
        UpdateLogPreview();
    }

    private void Swatch(Border b, string hex, string fallback)
    {
        // Order of fallback: typed hex, then the fallback hex, then TextFillColorPrimaryBrush,
        // then MutedTextBrush. For example, "#zz" on the command row gives #0078D4.
        if (LogAppearance.TryParseColor(hex, out var c)
            || LogAppearance.TryParseColor(fallback, out c))
            b.Background = new SolidColorBrush(c);
        else
            b.Background = TryFindResource("TextFillColorPrimaryBrush") as Brush
                ?? Themes.Res("MutedTextBrush");
    }

    private void UpdateLogPreview()
    {
        if (LogPreview == null) return;
        // A blank font binds to the UiFont resource dynamically, so it follows theme changes; a
        // typed font gets Cascadia Mono and Consolas as fallbacks.
        if (string.IsNullOrWhiteSpace(LogFont.Text))
            LogPreview.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        else
            LogPreview.FontFamily = new FontFamily(LogFont.Text + ", Cascadia Mono, Consolas");
        // Unparsable size gives 12, and numbers are clamped to 8..28.
        LogPreview.FontSize = ParseInt(LogFontSize.Text, 12, 8, 28);
        var muted = Themes.Res("MutedTextBrush");
        var mono = (FontFamily)FindResource("MonoFont");
        // Clearing first keeps repeated redraws from stacking sample lines.
        LogPreview.Inlines.Clear();
        Line("12:00:00", "→ LIST /var/www", SwCommand?.Background);
        Line("12:00:01", "← 226 Transfer complete", SwResponse?.Background);

        void Line(string time, string text, Brush? color)
        {
            // A line break is added only between lines, never before the first one.
            if (LogPreview.Inlines.Count > 0) LogPreview.Inlines.Add(new LineBreak());
            LogPreview.Inlines.Add(new Run(time + " ") { Foreground = muted });
            // Timestamps stay muted; the message text uses the mono font and the swatch color, or
            // muted when the swatch is missing.
            LogPreview.Inlines.Add(new Run(text) { Foreground = color ?? muted, FontFamily = mono });
        }
    }

    private void LogColorsDefault_Click(object s, RoutedEventArgs e)
    {
        // These values are the same literals as the fallbacks in LogColor_Changed, and the two
        // must be kept equal.
        LogColorCommand.Text = "#0078D4";
        LogColorResponse.Text = "#2EA043";
        LogColorWarn.Text = "#C58A00";
        LogColorError.Text = "#D13A3A";
        LogColorInfo.Text = "";
    }

    private void BrowseLogDir_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L10n.T("Günlük klasörü") };
        if (dlg.ShowDialog(this) == true) LogFileDir.Text = dlg.FolderName;
    }

    private void OpenLogDir_Click(object s, RoutedEventArgs e)
    {
        // A blank field opens the default log folder; typed paths are trimmed first.
        string dir = string.IsNullOrWhiteSpace(LogFileDir.Text) ? AppPaths.LogDir : LogFileDir.Text.Trim();
        try
        {
            // The folder is created first so that Explorer opens a folder that exists; errors are
            // ignored.
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(AppPaths.ExplorerExe, dir) { UseShellExecute = true });
        }
        catch { }
    }

    // ---- Yerel dosyalar ----
    private void BrowseLocal_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = L10n.T("Başlangıç klasörü") };
        if (dlg.ShowDialog(this) == true) LocalPath.Text = dlg.FolderName;
    }

    // ---- Dış düzenleyici seçici ----
    private void BrowseEditor_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = L10n.T("Program|*.exe|Tümü|*.*"),
            Title = L10n.T("Düzenleyici seçin"),
        };
        if (dlg.ShowDialog(this) == true)
        {
            EditorPath.Text = dlg.FileName;
            // Choosing a program also switches the editor option to external.
            EdExternal.IsChecked = true;
        }
    }

    // ---- Yardımcılar ----
    private static int ParseInt(string t, int def, int min, int max)
        => int.TryParse(t.Trim(), out int v) ? Math.Clamp(v, min, max) : def;

    // ---- Varsayılan dosya izni ----
    private void DefPerm_Changed(object s, TextChangedEventArgs e) => DefPermValid();
}
