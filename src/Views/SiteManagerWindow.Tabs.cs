/*
 * Covers the advanced options: SFTP POSIX rename, WebDAV cross-host redirects and the SSH user
 * certificate. Values live in the site's options object, which Opts creates on first write; a null
 * value means the effective default applies. The certificate can be browsed for, with the dialog
 * starting in the key's folder, or suggested from the key file's name.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using Microsoft.Win32;

namespace ObnoTra.Views;

/// <summary>Gelişmiş seçenekler: SFTP/WebDAV ince ayarları ve SSH kullanıcı sertifikası.</summary>
public partial class SiteManagerWindow
{
    // ---------------------------------------------------------------- İnce ayarlar

    /// <summary>SFTP POSIX yeniden adlandırma ve WebDAV sunucular arası yönlendirme
    /// seçeneklerini sitenin etkin değerleriyle doldurur.</summary>
    private void LoadInce()
    {
        var s = _current; if (s == null) return;
        var e = SiteOptions.Effective(s, App.Settings);
        Quiet(() =>
        {
            // Controls are filled from effective values inside Quiet, so no write-back happens.
            SelectTag(PosixRenameBox, e.SftpPosixRename);
            DavRedirectBox.IsChecked = e.WebDavCrossHostRedirect;
        });
        ApplyInceUi();
    }

    private void ApplyInceUi()
    {
        var s = _current; if (s == null) return;
        var sftp = s.Protocol == Protocol.Sftp;
        // Yalnız WebDAV (HTTP/HTTPS) siteleri.
        var dav = s.Protocol is Protocol.Http or Protocol.WebDav;
        // The option groups are faded rather than hidden. The certificate row, by contrast, is
        // hidden outside SFTP.
        GrpSftp236.IsEnabled = sftp; GrpSftp236.Opacity = sftp ? 1 : 0.45;
        GrpDav236.IsEnabled = dav; GrpDav236.Opacity = dav ? 1 : 0.45;
        // The redirect warning follows the checkbox, whatever the protocol.
        DavRedirectWarn.Visibility = DavRedirectBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SshCertLabel.Visibility = SshCertRow.Visibility = SshCertNote.Visibility = sftp ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Ince_Selected(object s, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null || !ReferenceEquals(e.OriginalSource, s)) return;
        var tag = TagOf(PosixRenameBox);
        // Only "Off" is stored. Any other choice stores null and falls back to the effective
        // default.
        Opts(_current).SftpPosixRename = tag == "Off" ? "Off" : null;
    }

    private void Ince_Changed(object s, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // Likewise, only true is stored; unchecking stores null.
        Opts(_current).WebDavCrossHostRedirect = DavRedirectBox.IsChecked == true ? true : null;
        ApplyInceUi();
    }

    /// <summary>
    /// Creates the options object on first use, so the setters never run into a null Options.
    /// </summary>
    private static SiteOptions Opts(Site s) => s.Options ??= new SiteOptions();

    /// <summary>Gezinme, anahtar dosyasının klasöründen başlar.</summary>
    private void BrowseSshCert_Click(object? s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = L10n.T("SSH kullanıcı sertifikası"),
            Filter = L10n.T("OpenSSH sertifikası|*-cert.pub|Tümü|*.*"),
        };
        var keyDir = _current?.PrivateKeyFile;
        if (!string.IsNullOrWhiteSpace(keyDir))
        {
            // A key path that cannot be parsed just leaves the dialog's default folder.
            try { dlg.InitialDirectory = System.IO.Path.GetDirectoryName(keyDir); } catch { }
        }
        if (dlg.ShowDialog(this) == true && _current != null)
        {
            _current.SshCertificateFile = dlg.FileName;
            Props.DataContext = null;
            Props.DataContext = _current;
        }
    }

    /// <summary>Anahtarın yanında ssh-keygen'in varsayılan adıyla (-cert.pub) bir sertifika
    /// varsa, sertifika alanı boşken onu önerir.</summary>
    private void SuggestSshCert()
    {
        var s = _current;
        // Suggests only for SFTP sites that have a key and no certificate yet, so a certificate
        // already chosen is never replaced.
        if (s == null || s.Protocol != Protocol.Sftp || !string.IsNullOrWhiteSpace(s.SshCertificateFile)
            || string.IsNullOrWhiteSpace(s.PrivateKeyFile)) return;
        try
        {
            // For example, key "C:\keys\id_ed25519" gives the candidate
            // "C:\keys\id_ed25519-cert.pub".
            var candidate = s.PrivateKeyFile + "-cert.pub";
            // File-system errors are ignored and leave the field empty.
            if (System.IO.File.Exists(candidate)) s.SshCertificateFile = candidate;
        }
        catch { }
    }
}
