/*
 * Loads a Hestia export from a URL or a local file and turns it into an import batch. Sites
 * already in the tree are flagged as duplicates, and the batch is shown in a preview window where
 * the import is confirmed. Counts for the caller are derived from the change in the total site
 * count across that preview. A URL is saved to settings only after it has been fetched.
 */
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using ObnoTra.Services;
using ObnoTra.Services.Importers;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

public partial class HestiaImportDialog : Window
{
    /// <summary>
    /// Stays null unless the preview is confirmed.
    /// </summary>
    public HestiaImporter.Result? Result { get; private set; }

    public HestiaImportDialog()
    {
        InitializeComponent();
        L10n.Apply(this);
        UrlBox.Text = App.Settings.LastHestiaUrl;
    }

    private void Mode_Changed(object s, RoutedEventArgs e)
    {
        // Radio button events can fire while InitializeComponent is still running, before the
        // named panels exist.
        if (UrlPanel is null || FilePanel is null) { return; }
        UrlPanel.IsEnabled = ModeUrl.IsChecked == true;
        FilePanel.IsEnabled = ModeFile.IsChecked == true;
    }

    private void Browse_Click(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = L10n.T("JSON|*.json|Tümü|*.*"), Title = L10n.T("Hestia dışa aktarma dosyası") };
        if (dlg.ShowDialog(this) == true) { FileBox.Text = dlg.FileName; }
    }

    private async void Ok_Click(object s, RoutedEventArgs e)
    {
        // Disabled while awaiting so the handler cannot start twice; the finally block re-enables
        // it on every path, including the early returns.
        OkBtn.IsEnabled = false;
        StatusText.Text = L10n.T("Alınıyor...");
        try
        {
            HestiaImporter.HestiaExport export;
            if (ModeUrl.IsChecked == true)
            {
                var url = UrlBox.Text.Trim();
                if (url.Length == 0) { StatusText.Text = L10n.T("Adres girin."); return; }
                export = await HestiaImporter.FetchAsync(url, TokenBox.Password,
                    System.Threading.CancellationToken.None);
                // Reached only when the fetch did not throw, so a failing address is never
                // remembered.
                App.Settings.LastHestiaUrl = url;
                App.Settings.Save();
            }
            else
            {
                if (FileBox.Text.Trim().Length == 0) { StatusText.Text = L10n.T("Dosya seçin."); return; }
                export = HestiaImporter.ParseFile(FileBox.Text.Trim());
            }
            var batch = HestiaImporter.ToBatch(export);
            ExternalImport.MarkDuplicates(batch, App.Sites.Root);
            var before = App.Sites.Root.AllSites().Count();
            var preview = new ImportPreviewWindow(batch, batch.Label) { Owner = this };
            if (preview.ShowDialog() != true) { return; }
            // For example, 40 sites before and 43 after with 5 exported gives Result(3, 0, 2,
            // label).
            var added = App.Sites.Root.AllSites().Count() - before;
            Result = new HestiaImporter.Result(added, 0, export.Sites.Count - added, batch.Label);
            StatusText.Text = preview.ResultMessage ?? "";
            // Shown before DialogResult closes the window, so the outcome is reported rather than
            // the dialog just vanishing.
            GalnozoMessage.Show(this, StatusText.Text, "Hestia", MessageBoxButton.OK, MessageBoxImage.Information);   // sessiz kapanma değil
            DialogResult = true;
        }
        catch (System.Exception ex)
        {
            // Any failure in fetching, parsing, conversion or preview leaves the dialog open with
            // the error text.
            StatusText.Text = L10n.T("Hata: ") + SessionSecretMask.UserMessage(ex);
        }
        finally
        {
            OkBtn.IsEnabled = true;
        }
    }
}
