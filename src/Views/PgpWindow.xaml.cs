/*
 * Runs a window that encrypts a file to an OpenPGP public key and decrypts one with a secret key
 * and its passphrase, leaving the cryptography to PgpService. On opening, it fills blank key
 * fields from the first public and first secret entry in PgpKeyRing and shows what each key file
 * holds. Output names are proposed from the input path as it is typed. Both actions pass through
 * Guard, then run the crypto call on a worker thread while the whole window is disabled, and
 * report the result in StatusText.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views
{
    /// <summary>OpenPGP ile dosya şifreleme (genel anahtarla) ve çözme (özel anahtar ve
    /// parolasıyla) penceresi.</summary>
    public partial class PgpWindow : System.Windows.Window
    {
        public PgpWindow()
        {
            InitializeComponent();
            L10n.Apply(this);

            // Anahtar yolu elle yapıştırıldığında da bilgisi görünsün diye alan terk edilince okunur.
            PubKey.LostFocus += (_, _) => Describe(PubKey.Text, PubInfo, pub: true);
            SecKey.LostFocus += (_, _) => Describe(SecKey.Text, SecInfo, pub: false);

            // Anahtar defterindeki ilk genel ve ilk özel anahtar, alan boşsa başlangıçta verilir.
            try
            {
                // Any failure while listing or describing keys is swallowed, so a broken key ring
                // leaves both fields as they were instead of stopping the window from opening.
                var keys = PgpKeyRing.List();
                var pub = keys.FirstOrDefault(e => !e.IsSecret);
                var sec = keys.FirstOrDefault(e => e.IsSecret);
                if (pub != null && string.IsNullOrWhiteSpace(PubKey.Text))
                {
                    PubKey.Text = pub.File;
                    // Setting Text from code raises no LostFocus, so Describe is called explicitly
                    // here and after each browse.
                    Describe(pub.File, PubInfo, true);
                }
                if (sec != null && string.IsNullOrWhiteSpace(SecKey.Text))
                {
                    SecKey.Text = sec.File;
                    Describe(sec.File, SecInfo, false);
                }
            }
            catch { }

            // Girdi değişince çıktı adı önerilir (elle değiştirilebilir)
            EncIn.TextChanged += (_, _) => SuggestEncOut();
            // Toggling armour switches the proposed extension: doc.pdf becomes doc.pdf.asc when
            // checked and doc.pdf.pgp when unchecked.
            ArmorBox.Checked += (_, _) => SuggestEncOut();
            ArmorBox.Unchecked += (_, _) => SuggestEncOut();
            DecIn.TextChanged += (_, _) => SuggestDecOut();
        }

        /// <summary>Girilen anahtar dosyasını okuyup ne olduğunu ve geçerli olup olmadığını
        /// gösterir — anahtar yanlış alanda verildiyse (genel yerine özel gibi) ya da hiç anahtar
        /// olmayan bir şey seçildiyse bu geç değil, hemen görünür.</summary>
        private void Describe(string path, System.Windows.Controls.TextBlock target, bool pub)
        {
            // Clearing first means a blank or missing path shows nothing rather than a stale
            // verdict from an earlier key.
            target.Text = "";
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
            try
            {
                // pub picks which reader parses the file, and whatever that reader throws is shown
                // after the ✗ prefix instead of a description.
                target.Text = "✓ " + (pub ? PgpService.DescribePublicKey(path)
                                          : PgpService.DescribeSecretKey(path));
            }
            catch (Exception ex) { target.Text = L10n.T("✗ Anahtar okunamadı: ") + SessionSecretMask.UserMessage(ex); }
        }

        /// <summary>
        /// Reruns on every input change or armour toggle, so a hand-edited output name is replaced
        /// by the next such change; an empty input leaves the output alone.
        /// </summary>
        private void SuggestEncOut()
        {
            if (string.IsNullOrWhiteSpace(EncIn.Text)) return;
            var armored = ArmorBox.IsChecked == true;
            EncOut.Text = EncIn.Text + (armored ? ".asc" : ".pgp");
        }

        /// <summary>
        /// Strips a known OpenPGP extension, matched ignoring case, or else appends .cozulmus:
        /// secret.txt.GPG gives secret.txt, while data.bin gives data.bin.cozulmus.
        /// </summary>
        private void SuggestDecOut()
        {
            if (string.IsNullOrWhiteSpace(DecIn.Text)) return;
            var input = DecIn.Text;
            var ext = Path.GetExtension(input).ToLowerInvariant();
            DecOut.Text = ext == ".pgp" || ext == ".gpg" || ext == ".asc"
                ? input[..^ext.Length]
                : input + ".cozulmus";
        }

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled.
        /// </summary>
        private static string? PickOpen(string title, string filter)
        {
            var d = new OpenFileDialog { Title = title, Filter = filter };
            return d.ShowDialog() == true ? d.FileName : null;
        }

        /// <summary>
        /// For C:\out\a.pgp the name box shows a.pgp and the dialog opens in C:\out, but only when
        /// that folder exists; otherwise the dialog keeps its default folder.
        /// </summary>
        private static string? PickSave(string title, string suggested)
        {
            var d = new SaveFileDialog
            {
                Title = title,
                FileName = Path.GetFileName(suggested),
                Filter = L10n.T("Tüm dosyalar|*.*"),
            };
            var dir = Path.GetDirectoryName(suggested);
            if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) d.InitialDirectory = dir;
            return d.ShowDialog() == true ? d.FileName : null;
        }

        private void BrowseEncIn_Click(object s, System.Windows.RoutedEventArgs e)
        {
            var p = PickOpen(L10n.T("Şifrelenecek dosya"), L10n.T("Tüm dosyalar|*.*"));
            if (p != null) EncIn.Text = p;
        }

        private void BrowseEncOut_Click(object s, System.Windows.RoutedEventArgs e)
        {
            var p = PickSave(L10n.T("Çıktı"), EncOut.Text);
            if (p != null) EncOut.Text = p;
        }

        private void BrowsePub_Click(object s, System.Windows.RoutedEventArgs e)
        {
            var p = PickOpen("Genel anahtar", L10n.T("OpenPGP anahtarı|*.asc;*.gpg;*.pgp;*.key|Tüm dosyalar|*.*"));
            if (p != null) { PubKey.Text = p; Describe(p, PubInfo, true); }
        }

        private void BrowseDecIn_Click(object s, System.Windows.RoutedEventArgs e)
        {
            var p = PickOpen(L10n.T("Şifreli dosya"), L10n.T("OpenPGP|*.pgp;*.gpg;*.asc|Tüm dosyalar|*.*"));
            if (p != null) DecIn.Text = p;
        }

        private void BrowseDecOut_Click(object s, System.Windows.RoutedEventArgs e)
        {
            var p = PickSave(L10n.T("Çıktı"), DecOut.Text);
            if (p != null) DecOut.Text = p;
        }

        private void BrowseSec_Click(object s, System.Windows.RoutedEventArgs e)
        {
            var p = PickOpen(L10n.T("Özel anahtar"), L10n.T("OpenPGP anahtarı|*.asc;*.gpg;*.pgp;*.key|Tüm dosyalar|*.*"));
            if (p != null) { SecKey.Text = p; Describe(p, SecInfo, false); }
        }

        /// <summary>
        /// Checks stop at the first problem and return false: the input must exist, the key file
        /// must exist, the output must be named, and the output must not resolve to the input
        /// (compared ignoring case). An existing output is overwritten only after a Yes answer, and
        /// declining returns false without a further warning.
        /// </summary>
        private bool Guard(string input, string key, string output, string keyLabel)
        {
            if (!File.Exists(input)) { Warn(L10n.T("Girdi dosyası bulunamadı.")); return false; }
            if (!File.Exists(key)) { Warn(string.Format(L10n.T("{0} bulunamadı."), keyLabel)); return false; }
            if (string.IsNullOrWhiteSpace(output)) { Warn(L10n.T("Çıktı dosyası belirtilmedi.")); return false; }
            if (Path.GetFullPath(input).Equals(Path.GetFullPath(output), StringComparison.OrdinalIgnoreCase))
            { Warn(L10n.T("Çıktı, girdiyle aynı dosya olamaz.")); return false; }
            if (File.Exists(output) && GalnozoMessage.Show(this,
                    string.Format(L10n.T("{0} zaten var. Üzerine yazılsın mı?"),
                        Path.GetFileName(output)),
                    L10n.T("Dosya var"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return false;
            return true;
        }

        /// <summary>
        /// The message goes to the status line as well as the box, so it stays visible after the
        /// box is dismissed.
        /// </summary>
        private void Warn(string m)
        {
            StatusText.Text = m;
            GalnozoMessage.Show(this, m, "OpenPGP", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private async void Encrypt_Click(object s, System.Windows.RoutedEventArgs e)
        {
            if (!Guard(EncIn.Text, PubKey.Text, EncOut.Text, "Genel anahtar")) return;
            StatusText.Text = L10n.T("Şifreleniyor...");
            // Disabling the window blocks a second click and field edits while the worker runs;
            // finally re-enables it after success or failure.
            IsEnabled = false;
            try
            {
                // Field values are read into locals on the UI thread because WPF controls can't be
                // accessed from the Task.Run worker.
                var input = EncIn.Text; var output = EncOut.Text; var key = PubKey.Text;
                var armor = ArmorBox.IsChecked == true;
                await System.Threading.Tasks.Task.Run(() =>
                    PgpService.Encrypt(input, output, key, armor, true));
                // The reported size is read from the written output, so it reflects the armoured
                // or binary result.
                StatusText.Text = string.Format(L10n.T("Şifrelendi → {0} ({1})"),
                    Path.GetFileName(output), Format.Size(new FileInfo(output).Length));
            }
            catch (Exception ex)
            {
                StatusText.Text = L10n.T("Şifrelenemedi.");
                GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex),
                    L10n.T("Şifrelenemedi"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; }
        }

        private async void Decrypt_Click(object s, System.Windows.RoutedEventArgs e)
        {
            if (!Guard(DecIn.Text, SecKey.Text, DecOut.Text, L10n.T("Özel anahtar"))) return;
            // Guard runs first, so any overwrite question comes before this passphrase check.
            if (PassBox.Password.Length == 0) { Warn(L10n.T("Anahtar parolası gerekli.")); return; }
            StatusText.Text = L10n.T("Çözülüyor...");
            IsEnabled = false;
            try
            {
                var input = DecIn.Text; var output = DecOut.Text;
                var key = SecKey.Text; var pass = PassBox.Password;
                await System.Threading.Tasks.Task.Run(() =>
                    PgpService.Decrypt(input, output, key, pass, true));
                StatusText.Text = string.Format(L10n.T("Çözüldü → {0} ({1})"),
                    Path.GetFileName(output), Format.Size(new FileInfo(output).Length));
            }
            catch (Exception ex)
            {
                StatusText.Text = L10n.T("Çözülemedi.");
                GalnozoMessage.Show(this, SessionSecretMask.UserMessage(ex),
                    L10n.T("Çözülemedi"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { IsEnabled = true; PassBox.Clear(); }
        }
    }
}
