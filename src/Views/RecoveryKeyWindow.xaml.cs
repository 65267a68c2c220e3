/*
 * Shows a recovery key once so the user can copy or print it, and keeps the window from closing by
 * accident until the key is confirmed as saved. OK stays disabled until the "saved" checkbox is
 * ticked. OK then sets DialogResult to true, which lets the Closing handler let the window close
 * without asking.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class RecoveryKeyWindow : Window
{
    private readonly string _vaultLabel;

    public RecoveryKeyWindow(string key, string vaultLabel)
    {
        InitializeComponent();
        L10n.Apply(this);
        KeyBox.Text = key;
        // Used only as the second line of the printed page.
        _vaultLabel = vaultLabel;
        // Anahtar gösterildiği anda bir daha üretilemez — kullanıcı "Tamam"a
        // basmadan pencere X ile kapanırsa anahtarın tek sureti kaybolur. (Yalnız
        // "Tamam" DialogResult true yapar; kontrol onu ve "kaydettim" işaretini atlar.
        // GalnozoMessage.Show modal olduğundan Closing tekrar yayınlanmaz — özyinelenme yok.)
        Closing += (_, e) =>
        {
            if (DialogResult == true || SavedBox.IsChecked == true) return;
            if (GalnozoMessage.Show(this, L10n.T("Anahtarı kaydetmeden kapatırsanız bir daha gösterilemez. Yine de kapatılsın mı?"),
                                 Title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                                 MessageBoxResult.No) != MessageBoxResult.Yes)
                e.Cancel = true;
        };
    }

    /// <summary>
    /// Unticking the box disables OK again, so DialogResult can only become true while the box is
    /// ticked.
    /// </summary>
    private void Saved_Changed(object s, RoutedEventArgs e) => OkBtn.IsEnabled = SavedBox.IsChecked == true;

    private void Copy_Click(object s, RoutedEventArgs e)
    {
        // Any exception from the clipboard call is swallowed, so a failed copy shows no message.
        try { SecureClipboard.SetText(KeyBox.Text); } catch { }
    }

    private void Print_Click(object s, RoutedEventArgs e)
    {
        var dlg = new PrintDialog();
        // If the print dialog is cancelled or closed, nothing is built or printed.
        if (dlg.ShowDialog() != true) return;
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(60), FontFamily = new FontFamily("Segoe UI"), FontSize = 14,
            ColumnWidth = double.PositiveInfinity,
        };
        doc.Blocks.Add(new Paragraph(new Run(L10n.T("obnoTra şifreli yedek kasası — kurtarma anahtarı"))) { FontSize = 20, FontWeight = FontWeights.SemiBold });
        doc.Blocks.Add(new Paragraph(new Run(_vaultLabel)));
        doc.Blocks.Add(new Paragraph(new Run(KeyBox.Text))
            { FontFamily = new FontFamily("Consolas"), FontSize = 26, Margin = new Thickness(0, 20, 0, 20) });
        doc.Blocks.Add(new Paragraph(new Run(L10n.T("Parolanızı unutursanız kasayı bu anahtarla açabilirsiniz. Güvenli bir yerde saklayın; anahtarı eline geçiren herkes yedeklerinizi okuyabilir."))));
        // The print time is set in grey beneath the warning text.
        doc.Blocks.Add(new Paragraph(new Run(DateFmt.CultureDateTime(DateTime.Now))) { Foreground = Brushes.Gray });
        // FlowDocument exposes its paginator only through the IDocumentPaginatorSource interface,
        // so the cast is required; "obnoTra" is the print job description.
        dlg.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, "obnoTra");
    }

    private void Ok_Click(object s, RoutedEventArgs e) => DialogResult = true;
}
