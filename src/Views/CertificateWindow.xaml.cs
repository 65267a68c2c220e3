/*
 * Fills a dialog from a certificate's details and returns the user's trust choice. Ask picks an
 * owner window, shows the dialog modally, and returns the Decision that one of the three button
 * handlers sets before closing it.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>Dialog shown when a server certificate fails validation: it lists the certificate's
/// details and lets the user reject it, trust it once, or trust it always.</summary>
public partial class CertificateWindow : Window {
    /// <summary>
    /// If the dialog is closed without pressing a button, this keeps its type's default value.
    /// </summary>
    public CertTrust.Decision Decision { get; private set; }

    public CertificateWindow(CertTrust.Info info) {
        InitializeComponent();
        ObnoTra.Services.L10n.Apply(this);
        Headline.Text = string.Format(ObnoTra.Services.L10n.T("{0} sunucusunun sertifikası Windows'un güvendiği bir kurumca doğrulanamadı."), info.HostKey);
        if (info.PreviousThumbprint != null) {
            Changed.Visibility = Visibility.Visible;
            // The range slice needs a thumbprint of at least 16 characters and shows only those
            // first 16.
            Changed.Text = string.Format(ObnoTra.Services.L10n.T("DİKKAT: Bu sunucu için daha önce güvenilen sertifika farklıydı (SHA256 {0}…). Sertifika yenilenmiş olabilir — ya da araya biri girmiş olabilir."), info.PreviousThumbprint[..16]);
        }
        HostText.Text = info.HostKey;
        SubjectText.Text = info.Subject;
        IssuerText.Text = info.Issuer;
        // Expiry is checked before not-yet-valid, both against local DateTime.Now.
        ValidText.Text = $"{ObnoTra.Services.DateFmt.Date(info.NotBefore)} – {ObnoTra.Services.DateFmt.Date(info.NotAfter)}"
            + (info.NotAfter < DateTime.Now ? ObnoTra.Services.L10n.T("  (SÜRESİ DOLMUŞ)") : info.NotBefore > DateTime.Now ? ObnoTra.Services.L10n.T("  (henüz geçerli değil)") : "");
        // Splits the thumbprint into two-character pairs joined by colons, e.g. "AB12CD" becomes
        // "AB:12:CD"; an odd trailing character is dropped.
        ThumbText.Text = string.Join(":", Enumerable.Range(0, info.Thumbprint.Length / 2).Select(i => info.Thumbprint.Substring(i * 2, 2)));
        // Only two known error names get localized explanations; any other value is shown as it
        // is.
        ErrorText.Text = info.Errors switch {
            "RemoteCertificateChainErrors" => ObnoTra.Services.L10n.T("Zincir doğrulanamadı — öz imzalı ya da bilinmeyen kurum (RemoteCertificateChainErrors)"),
            "RemoteCertificateNameMismatch" => ObnoTra.Services.L10n.T("Sertifika başka bir sunucu adı için düzenlenmiş (RemoteCertificateNameMismatch)"),
            _ => info.Errors,
        };
    }

    public static CertTrust.Decision Ask(CertTrust.Info info) {
        // Owner is the active window, falling back to the main window; a window that was never
        // shown (IsLoaded false) is not used as the owner.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;
        var w = new CertificateWindow(info);
        if (owner != null && owner.IsLoaded) w.Owner = owner;
        // Blocks until a handler sets DialogResult or the window is closed.
        w.ShowDialog();
        return w.Decision;
    }

    /// <summary>
    /// Setting DialogResult also closes the modal dialog.
    /// </summary>
    void Reject_Click(object s, RoutedEventArgs e) { Decision = CertTrust.Decision.Reject; DialogResult = false; }
    void Once_Click(object s, RoutedEventArgs e) { Decision = CertTrust.Decision.Once; DialogResult = true; }
    void Always_Click(object s, RoutedEventArgs e) { Decision = CertTrust.Decision.Always; DialogResult = true; }
}
