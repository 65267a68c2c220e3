/*
 * Writes the login fields and file choices on the general page into the current site.
 * Password-type boxes are encrypted with Secrets.Protect on each change. After each file dialog
 * the path is set and the form is rebound by resetting DataContext. Choosing a login method,
 * password or key also lifts an import's identity lock through IdentityChosen.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using ObnoTra.Models;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Oturum açma bilgileri ile anahtar/sertifika/dosya gezinme kutularının <see cref="Site"/>'a yazımı.</summary>
public partial class SiteManagerWindow
{
    private void Login_Changed(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // Uses the same index-to-enum mapping as CommitForm.
        _current.Login = (LoginMethod)Math.Max(0, LoginBox.SelectedIndex);
        IdentityChosen();
    }

    private void Pass_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        _current.PasswordProtected = Secrets.Protect(PassBox.Password);
        // The site is marked with SecretsVersion 2 whenever the password is stored again.
        _current.SecretsVersion = 2;
        IdentityChosen();
    }

    private void Passphrase_Changed(object? s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        _current.KeyPassphraseProtected = Secrets.Protect(PassphraseBox.Password);
        _current.SecretsVersion = 2;
    }

    private void CertPass_Changed(object? s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        _current.ClientCertPasswordProtected = Secrets.Protect(CertPassBox.Password);
    }

    private void BrowseCert_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L10n.T("İstemci sertifikası (PKCS#12)"),
            Filter = L10n.T("Sertifika|*.pfx;*.p12|Tümü|*.*"),
        };
        // The path is written only if a site is still selected after the dialog closes.
        if (dlg.ShowDialog(this) == true && _current != null)
        {
            _current.ClientCertFile = dlg.FileName;
            // Resetting DataContext makes the bound path field show the new file.
            Props.DataContext = null;
            Props.DataContext = _current;
        }
    }

    private void GenKey_Click(object? sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // KeyGenWindow is given a key file name derived from the site name.
        var dlg = new KeyGenWindow(SafeKeyName(_current.Name)) { Owner = this };
        if (dlg.ShowDialog() == true && dlg.ChosenKeyFile != null)
        {
            _current.PrivateKeyFile = dlg.ChosenKeyFile;
            IdentityChosen();
            // A generated key implies SSH, so a non-SFTP site is switched to SFTP with SFTP's
            // default port, and the protocol combo is moved to match.
            if (_current.Protocol != Protocol.Sftp)
            {
                _current.Protocol = Protocol.Sftp;
                _current.Port = Site.DefaultPort(Protocol.Sftp);
                ProtoBox.SelectedIndex = 3;
            }
            Props.DataContext = null;
            Props.DataContext = _current;
        }
    }

    private static string SafeKeyName(string siteName)
    {
        // Non-ASCII and non-alphanumeric characters become '-', and only the ends are trimmed,
        // e.g. "Web Sunucu 1" gives "web-sunucu-1_ed25519". A name with nothing left gives
        // "obnotra_ed25519".
        var ascii = new string(siteName.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) && c < 128 ? c : '-').ToArray()).Trim('-');
        return (ascii.Length > 0 ? ascii : "obnotra") + "_ed25519";
    }

    private void BrowseKey_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L10n.T("Özel anahtar dosyası"),
            Filter = L10n.T("Anahtar|*.pem;*.key;id_*;*.ppk|Tümü|*.*"),
        };
        if (dlg.ShowDialog(this) == true && _current != null)
        {
            _current.PrivateKeyFile = dlg.FileName;
            IdentityChosen();
            // Once a key is picked, SuggestSshCert may fill in a certificate lying next to it.
            SuggestSshCert();
            Props.DataContext = null;
            Props.DataContext = _current;
        }
    }

    private void BrowseLocal_Click(object? sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = L10n.T("Yerel başlangıç klasörü"),
        };
        if (dlg.ShowDialog(this) == true && _current != null)
        {
            // Sets the local starting folder for the site.
            _current.LocalPath = dlg.FolderName;
            Props.DataContext = null;
            Props.DataContext = _current;
        }
    }
}
