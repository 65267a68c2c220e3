/*
 * Dialog that sets, changes, unlocks or removes the master password. It shapes its fields from
 * MasterPassword.IsEnabled and Secrets.MasterLocked as read when it is built. Ok_Click first
 * proves the current password through TryUnlock, then either only unlocks, disables, or enables
 * with the new password, and reports how many secrets were re-encrypted or skipped. DialogResult
 * is set to true only on success; failed checks leave the window open.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>Ana parola kur/degistir/kilidini ac/kaldir.</summary>
public partial class MasterPasswordWindow : Window
{
    public MasterPasswordWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        bool on = MasterPassword.IsEnabled;
        Intro.Text = on
            ? Secrets.MasterLocked
                ? L10n.T("Ana parola kilitli. Mevcut parolayı girin; değiştirmek için yeni parolayı da doldurun, yalnız kilidi açmak için yeni alanları boş bırakın.")
                : L10n.T("Ana parola etkin. Değiştirmek için mevcut ve yeni parolayı girin ya da kaldırmayı seçin.")
            : L10n.T("Site parolaları şu an bu Windows hesabına bağlı (DPAPI) saklanıyor. Ana parola belirlerseniz AES-256 ile şifrelenir ve dosya başka bilgisayara/USB'ye taşınabilir; program açılırken parola sorulur.");
        // The current-password field is shown only when a master password is set, and removal is
        // offered only when it is also unlocked.
        CurLabel.Visibility = Cur.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        RemoveBox.Visibility = on && !Secrets.MasterLocked ? Visibility.Visible : Visibility.Collapsed;
        Loaded += (_, _) =>
        {
            if (on) Cur.Focus(); else New1.Focus();
            HisarArt.PlayEntrance(LockArt, HisarChrome.GetChrome(LockArt) == "Terminal");
        };
    }

    private void Remove_Changed(object s, RoutedEventArgs e)
    {
        // While removal is ticked, the new-password fields are disabled and Ok_Click takes the
        // Disable path without reading them.
        bool rm = RemoveBox.IsChecked == true;
        New1.IsEnabled = New2.IsEnabled = !rm;
        OkBtn.Content = rm ? L10n.T("Kaldır") : L10n.T("Uygula");
    }

    private void Ok_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // When locked, a correct current password unlocks first. Empty new fields then finish
            // as a plain unlock; otherwise the flow continues to change or remove.
            if (MasterPassword.IsEnabled && Secrets.MasterLocked)
            {
                if (!MasterPassword.TryUnlock(Cur.Password))
                { GalnozoMessage.Show(this, L10n.T("Mevcut parola yanlış."), "obnoTra", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                // Yalnız kilidi ac (yeni alanlar bos) — sifre olduğu gibi kalir.
                if (New1.Password.Length == 0 && RemoveBox.IsChecked != true)
                { DialogResult = true; return; }
            }
            else if (MasterPassword.IsEnabled && !MasterPassword.TryUnlock(Cur.Password))
            {
                // When already unlocked, TryUnlock serves only to verify the current password
                // before a change or removal.
                GalnozoMessage.Show(this, L10n.T("Mevcut parola yanlış."), "obnoTra", MessageBoxButton.OK, MessageBoxImage.Warning); return;
            }
            MasterPassword.Result r;
            if (RemoveBox.IsChecked == true)
            {
                r = MasterPassword.Disable();
            }
            else
            {
                // Length and match are checked before Enable, so nothing is re-encrypted for a
                // rejected password.
                if (!MasterPassword.IsAcceptableNew(New1.Password))
                { GalnozoMessage.Show(this, L10n.T("Parola en az 10 karakter olmalı."), "obnoTra"); return; }
                if (New1.Password != New2.Password)
                { GalnozoMessage.Show(this, L10n.T("Yeni parolalar aynı değil."), "obnoTra"); return; }
                r = MasterPassword.Enable(New1.Password);
            }
            string msg = string.Format(L10n.T("{0} sır yeniden şifrelendi."), r.Reencrypted);
            // Skipped counts entries that could not be decrypted; they are mentioned only when
            // there is at least one.
            if (r.Skipped > 0)
                msg += string.Format(L10n.T("\n{0} kayıt çözülemediği için ATLANDI (başka makineden gelmiş DPAPI değeri olabilir); o sitelerde parolayı yeniden girin."), r.Skipped);
            GalnozoMessage.Show(this, msg, L10n.T("Ana parola"), MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any exception keeps the dialog open and is shown through
            // SessionSecretMask.UserMessage.
            GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Ana parola"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
