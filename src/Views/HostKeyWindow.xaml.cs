/*
 * Shows a server's host key type and SHA256 fingerprint on first contact and returns whether the
 * user accepted it.
 */
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using System.Windows;
using System.Linq;
using static ObnoTra.Services.L10n;

namespace ObnoTra.Views;

public partial class HostKeyWindow : Window
{
    public bool Accepted { get; private set; }

    /// <summary>İlk bağlantıda sunucu anahtarını gösterir; kullanıcının kararı Accepted ile döner.</summary>
    public HostKeyWindow(HostKeyTrust.FirstContact info)
    {
        InitializeComponent();
        L10n.Apply(this);
        HostText.Text = info.HostPort;
        TypeText.Text = info.KeyType;
        FpText.Text = "SHA256:" + info.Fingerprint;
    }

    public static bool Ask(HostKeyTrust.FirstContact info)
    {
        // The active window is preferred as owner, with the main window as the fallback. The owner
        // is only set once loaded, since an unloaded owner can't host the modal dialog.
        var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                    ?? Application.Current?.MainWindow;
        var dlg = new HostKeyWindow(info);
        if (owner is { IsLoaded: true }) dlg.Owner = owner;
        dlg.ShowDialog();
        // Accepted starts false, so closing the dialog without clicking either button counts as a
        // rejection.
        return dlg.Accepted;
    }

    private void Reject_Click(object s, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
    }

    private void Accept_Click(object s, RoutedEventArgs e)
    {
        Accepted = true;
        DialogResult = true;
    }
}
