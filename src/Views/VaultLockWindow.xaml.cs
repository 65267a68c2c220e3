/*
 * Asks for the password in a modal dialog and hands it back through Ask, with a warning-coloured
 * prompt on retries. Unlock sets DialogResult to true, and any other way of closing yields null.
 * Complete clears the password box in every case, even if reading it throws.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;

namespace ObnoTra.Views;

/// <summary>Kasanın kilidini açmak için ana parolayı soran pencere.</summary>
public partial class VaultLockWindow : Window
{
    public VaultLockWindow(bool retry)
    {
        InitializeComponent();
        L10n.Apply(this);
        if (retry)
        {
            Prompt.Text = L10n.T("Parola yanlış. Yeniden deneyin:");
            // A resource reference is used instead of a fixed brush, so the colour follows the
            // resource named DangerBrush if it changes.
            Prompt.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        }
        if (HisarChrome.GetChrome(LockFrame) == "Terminal")
            LockFrame.Label = HisarChrome.FrameCaps(L10n.T("Ana parola"));
        Loaded += (_, _) =>
        {
            Pass.Focus();
            // Focus and the entrance animation wait for Loaded, when the controls are in the
            // visual tree.
            HisarArt.PlayEntrance(Art, HisarChrome.GetChrome(Art) == "Terminal");
        };
    }

    private void Unlock_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    /// <summary>Parola kutusunu her durumda temizler.</summary>
    public static string? Ask(bool retry)
    {
        var dlg = new VaultLockWindow(retry);
        return dlg.Complete(dlg.ShowDialog());
    }

    // Kapanış yolu ne olursa olsun parola kutusu temizlenir.
    internal string? Complete(bool? dialogResult)
    {
        try
        {
            return dialogResult == true ? TakePassword() : null;
        }
        finally { Pass.Clear(); }
    }

    internal string TakePassword()
    {
        var value = Pass.Password;
        Pass.Clear();
        return value;
    }
}
