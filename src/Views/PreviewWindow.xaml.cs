/*
 * Shows a read-only preview of a remote file as text or an image, downloading it into memory with
 * a size cap once the window has loaded. The entry's name and listed size decide the kind first,
 * and content is inspected only when the name gives no answer. The bytes are also written to a
 * uniquely named temporary file. The Closed handler cancels any running download and deletes that
 * file in the background. The edit button passes the entry to the caller's callback and closes the
 * window.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ICSharpCode.AvalonEdit.Highlighting;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views
{
    /// <summary>Uzak dosyanın indirilip düzenleyiciye alınmadan önizlemesi (metin ya da resim).
    /// İndirme bir ağ işlemidir; pencere kapanınca iptal edilir.</summary>
    public partial class PreviewWindow : Window
    {
        /// <summary>
        /// 4 × 1024 × 1024 = 4,194,304 bytes, used as the download limit and shown in the too-large
        /// messages.
        /// </summary>
        private const long MaxPreviewBytes = 4L * 1024 * 1024;

        private readonly Session _session;
        private readonly RemoteEntry _entry;
        private readonly Action<RemoteEntry>? _openInEditor;
        /// <summary>
        /// Set in LoadAsync before the download starts, and taken and cleared by the Closed handler
        /// so it can delete the file.
        /// </summary>
        private string? _temp;
        private CancellationTokenSource? _cts;

        public PreviewWindow(Session session, RemoteEntry entry, Action<RemoteEntry>? openInEditor = null)
        {
            InitializeComponent();
            L10n.Apply(this);
            _session = session;
            _entry = entry;
            _openInEditor = openInEditor;
            // Düzenleyicide açma verilmediyse düğme kapalı kalır.
            EditBtn.IsEnabled = openInEditor != null;

            Title = L10n.T("Önizleme — ") + entry.Name;
            InfoText.Text = entry.FullPath + "  ·  " + Format.Size(entry.Size)
                            + (entry.Modified is { } t
                                ? "  ·  " + DateFmt.DateTime(t)
                                : "");
            Loaded += async (_, _) => await LoadAsync();
            Closed += (_, _) =>
            {
                // Süren indirme iptal edilir.
                _cts?.Cancel();
                // Copying the path and nulling the field hands the file to the background task
                // alone.
                var tmp = _temp; _temp = null;
                if (tmp != null)
                    // Geçici dosya kilitli kalabileceği için arka planda birkaç kez denenerek silinir.
                    _ = Task.Run(async () =>
                    {
                        // Up to 20 attempts spaced 250 ms apart, so deletion gets about five
                        // seconds; a file that no longer exists ends the loop at once.
                        for (int i = 0; i < 20; i++)
                        {
                            try { if (!File.Exists(tmp)) break; File.Delete(tmp); break; }
                            catch { await Task.Delay(250); }
                        }
                    });
                _cts?.Dispose(); _cts = null;
            };
        }

        /// <summary>
        /// Each view appears only for its own kind and the message only when non-null, so
        /// Unsupported with a message shows the message alone.
        /// </summary>
        private void Show(PreviewType kind, string? message)
        {
            TextView.Visibility = kind == PreviewType.Text ? Visibility.Visible : Visibility.Collapsed;
            ImageHost.Visibility = kind == PreviewType.Image ? Visibility.Visible : Visibility.Collapsed;
            MessageText.Visibility = message == null ? Visibility.Collapsed : Visibility.Visible;
            MessageText.Text = message ?? "";
        }

        private async Task LoadAsync()
        {
            // TooLarge is decided from the listed size, so nothing is downloaded in that case.
            var kind = PreviewKind.FromName(_entry.Name, _entry.Size);
            if (kind == PreviewType.TooLarge)
            {
                Show(PreviewType.Unsupported,
                    string.Format(L10n.T(
                            "Dosya önizleme için fazla büyük ({0}).\nSınır {1} — önizleme, büyük dosyaları indirmek anlamına gelmemeli.\nİndirip açabilir ya da düzenleyicide deneyebilirsiniz."),
                        Format.Size(_entry.Size), Format.Size(MaxPreviewBytes)));
                StatusText.Text = L10n.T("Önizlenmedi.");
                return;
            }

            Show(PreviewType.Unsupported, L10n.T("Yükleniyor…"));
            StatusText.Text = L10n.T("İndiriliyor…");
            _cts = new CancellationTokenSource();
            var ext = Path.GetExtension(EditorService.SafeLocalName(_entry.Name));
            // The name uses the first 12 hex digits of a new GUID plus the extension of the
            // sanitised name, so previews of files with the same name don't collide.
            var temp = _temp = Path.Combine(AppPaths.PreviewTempDir,
                Guid.NewGuid().ToString("N")[..12] + ext);
            try
            {
                // A null result becomes an IOException with the too-large text, which the general
                // catch below shows.
                var bytes = await RemoteRead.AllBytesAsync(_session.Client, _entry.FullPath,
                                                           MaxPreviewBytes, _cts.Token)
                    ?? throw new IOException(string.Format(
                        L10n.T("Dosya önizleme için fazla büyük (sınır {0})."),
                        Format.Size(MaxPreviewBytes)));
                // Geçici dosya Mark-of-the-Web ile işaretlenir; yazma başarısız olursa da işaretlenmeye çalışılır.
                try { await File.WriteAllBytesAsync(temp, bytes, _cts.Token); }
                catch { Motw.MarkIfSafe(AppPaths.PreviewTempDir, temp, _session.Site); throw; }
                Motw.Mark(temp, _session.Site);

                // Tür adından belirlenemediyse içeriğe bakılır.
                if (kind == PreviewType.Unknown) kind = PreviewKind.FromContent(bytes);

                if (kind == PreviewType.Image)
                {
                    // OnLoad: görüntü hemen çözülüp bellekte tutulur.
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.StreamSource = new MemoryStream(bytes);
                    img.EndInit();
                    // Freeze makes the bitmap read-only and usable from any thread.
                    img.Freeze();
                    ImageView.Source = img;
                    Show(PreviewType.Image, null);
                    StatusText.Text = string.Format(L10n.T("{0} × {1} piksel"), img.PixelWidth, img.PixelHeight);
                }
                else if (kind == PreviewType.Text)
                {
                    // Bytes are decoded as UTF-8 whatever their real encoding; an unrecognised
                    // extension yields no highlighting definition, which leaves plain text.
                    TextView.Text = Encoding.UTF8.GetString(bytes);
                    TextView.SyntaxHighlighting = HighlightingManager.Instance.GetDefinitionByExtension(ext);
                    Show(PreviewType.Text, null);
                    StatusText.Text = string.Format(L10n.T("{0:N0} satır"), TextView.LineCount);
                }
                else
                {
                    Show(PreviewType.Unsupported, L10n.T("Bu dosya türü önizlenemiyor (ikili içerik).\nİndirip uygun bir programla açabilirsiniz."));
                    StatusText.Text = L10n.T("Önizlenemedi.");
                }
            }
            catch (OperationCanceledException) { /* pencere kapandı */ }
            catch (Exception ex)
            {
                // Replaces the loading message with the error text, including the too-large case
                // raised above.
                Show(PreviewType.Unsupported, L10n.T("Önizleme alınamadı:\n") + SessionSecretMask.UserMessage(ex));
                StatusText.Text = L10n.T("Hata.");
            }
        }

        private void Edit_Click(object s, RoutedEventArgs e)
        {
            _openInEditor?.Invoke(_entry);
            // Closing runs the Closed handler, which cancels any download and schedules removal of
            // the temporary file.
            Close();
        }
    }
}
