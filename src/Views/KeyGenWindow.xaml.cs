/*
 * Generates an SSH key pair through SshKeyGen, encrypts the private key file with KeyFiles, and
 * shows its fingerprint and public key line. Generation stays disabled when no ssh-keygen path was
 * found. After a successful run, the passphrase boxes are cleared and the Use button appears.
 * Use_Click returns the private key path through ChosenKeyFile and closes with DialogResult true.
 * The handlers share _result, which stays null until a key has been both generated and encrypted.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>
/// Native SSH key generation — uses the built-in OpenSSH client's ssh-keygen.
/// The private key is encrypted with the passphrase; its path is returned.
/// </summary>
public partial class KeyGenWindow : Window
{
    public string? ChosenKeyFile { get; private set; }
    /// <summary>
    /// Set back to null when encryption fails, so the copy and use handlers never see an
    /// unencrypted key.
    /// </summary>
    private SshKeyGen.Result? _result;

    public KeyGenWindow(string? suggestedName = null)
    {
        InitializeComponent();
        L10n.Apply(this);
        // A blank or whitespace suggestion falls back to the default file name.
        NameBox.Text = string.IsNullOrWhiteSpace(suggestedName) ? "obnotra_ed25519" : suggestedName;
        CommentBox.Text = Environment.UserName + "@" + Environment.MachineName + " obnoTra";
        if (SshKeyGen.KeygenPath == null)
        {
            Hint.Text = L10n.T("ssh-keygen bulunamadı. Windows Ayarlar → Uygulamalar → İsteğe bağlı özellikler → 'OpenSSH İstemcisi' kurun.");
            GenBtn.IsEnabled = false;
        }
    }

    private async void Gen_Click(object s, RoutedEventArgs e)
    {
        // Mismatched passphrases return before anything is written to disk.
        if (Pass1.Password != Pass2.Password)
        {
            GalnozoMessage.Show(this, L10n.T("Parolalar aynı değil."));
            return;
        }
        // Stays disabled during the await so a second click cannot start another run; it is
        // re-enabled only on the error path, so after a success it remains off.
        GenBtn.IsEnabled = false;
        try
        {
            // Index 1 means RSA; any other selection, including none, gives ed25519.
            var type = TypeBox.SelectedIndex == 1 ? "rsa" : "ed25519";
            _result = await SshKeyGen.GenerateAsync(NameBox.Text.Trim(), type, Pass1.Password,
                CommentBox.Text.Trim(), CancellationToken.None);
            // encrypt the private key file in place; on failure no
            // plaintext key is left behind
            try
            {
                // Counts as encrypted if EncryptInPlace reports success or the file already checks
                // as encrypted; otherwise the throw below triggers cleanup.
                if (!KeyFiles.EncryptInPlace(_result.PrivateKeyFile) && !KeyFiles.IsEncrypted(_result.PrivateKeyFile))
                    throw new InvalidOperationException(L10n.T("anahtar şifrelenemedi"));
            }
            catch
            {
                // delete the key and its temp file; never return the plaintext path
                try
                {
                    File.Delete(_result.PrivateKeyFile);
                    File.Delete(_result.PrivateKeyFile + ".tmp");
                }
                catch { }
                _result = null;
                // Rethrows into the outer catch, which reports the error and re-enables the
                // button.
                throw;
            }
            ResultInfo.Text = string.Format(L10n.T("Üretildi: {0}\nParmak izi: {1}"), _result.PrivateKeyFile, _result.Fingerprint);
            PubText.Text = _result.PublicKeyLine;
            ResultBox.Visibility = Visibility.Visible;
            UseBtn.Visibility = Visibility.Visible;
            // don't keep the passphrase in the password boxes
            Pass1.Clear();
            Pass2.Clear();
        }
        catch (Exception ex)
        {
            // The text comes from SessionSecretMask.UserMessage rather than from the exception
            // message directly.
            GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex), L10n.T("Anahtar üretilemedi"), MessageBoxButton.OK, MessageBoxImage.Error);
            GenBtn.IsEnabled = true;
        }
    }

    private void CopyPub_Click(object s, RoutedEventArgs e)
    {
        if (_result != null)
            try { Clipboard.SetText(_result.PublicKeyLine); } catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void OpenDir_Click(object s, RoutedEventArgs e)
    {
        // Opens the keys folder in Explorer; any start failure is swallowed because the action is
        // informational.
        try { Process.Start(new ProcessStartInfo(AppPaths.ExplorerExe, SshKeyGen.KeysDir) { UseShellExecute = true }); }
        catch { /* informational */ }
    }

    private void Use_Click(object s, RoutedEventArgs e)
    {
        // UseBtn only appears after a successful run, so _result is normally set here; otherwise
        // ChosenKeyFile stays null.
        ChosenKeyFile = _result?.PrivateKeyFile;
        DialogResult = true;
    }
}
