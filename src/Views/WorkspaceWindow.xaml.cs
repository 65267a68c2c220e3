/*
 * Lets the user save the main window's open tabs as a named workspace, restore one, or delete one.
 * The WorkspaceStore is loaded once when the window is built. Each change is made in memory first
 * (Upsert or Remove) and then written with Save, and Refresh rebinds the grid from the store
 * afterwards. Restoring hands the chosen workspace to the main window and reports its opened,
 * missing and failed counts.
 */
using System;
using System.Linq;
using System.Windows;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

public partial class WorkspaceWindow : Window
{
    private readonly WorkspaceStore _store = new();
    private readonly MainWindow _main;

    public WorkspaceWindow(MainWindow main)
    {
        InitializeComponent();
        L10n.Apply(this);
        _main = main;
        _store.Load();
        // Load reports problems through LastError instead of throwing, so the window still opens
        // and shows the warning.
        if (_store.LastError != null)
            StatusText.Text = L10n.T("Uyarı: kayıt dosyası okunamadı, yedeği alındı — ") + _store.LastError;
        Refresh();
    }

    private void Refresh()
    {
        // Clearing the source first and then binding a fresh sorted copy makes the grid show the
        // store's current contents, with the most recently saved first.
        Grid.ItemsSource = null;
        Grid.ItemsSource = _store.Items.OrderByDescending(x => x.Saved).ToList();
    }

    private void Save_Click(object s, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0) { StatusText.Text = L10n.T("Bir ad yazın."); return; }
        var ws = _main.CaptureWorkspace(name);
        if (ws.Tabs.Count == 0)
        {
            StatusText.Text = L10n.T("Açık oturum yok — kaydedilecek bir şey bulunamadı.");
            return;
        }
        // The overwrite question comes up only when the name already exists; answering anything
        // but Yes returns before the store is touched.
        if (_store.Find(name) != null
            && GalnozoMessage.Show(this, string.Format(L10n.T("\"{0}\" zaten var. Üzerine yazılsın mı?"), name),
                                L10n.T("Çalışma alanı"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        _store.Upsert(ws);
        // If Save fails, the grid is not refreshed and the typed name is kept.
        if (!_store.Save())
        {
            GalnozoMessage.Show(this, L10n.T("Çalışma alanı KAYDEDİLEMEDİ:\n") + _store.LastError,
                L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error);
            StatusText.Text = L10n.T("Kaydedilemedi.");
            return;
        }
        Refresh();
        NameBox.Clear();
        StatusText.Text = string.Format(L10n.T("\"{0}\" kaydedildi ({1} sekme)."), ws.Name, ws.Tabs.Count);
    }

    private async void Restore_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Workspace ws)
        {
            StatusText.Text = L10n.T("Önce bir çalışma alanı seçin.");
            return;
        }
        // The window stays disabled for the whole await so no second restore or delete can start,
        // and finally turns it back on even when the restore throws.
        IsEnabled = false;
        StatusText.Text = L10n.T("Geri yükleniyor...");
        try
        {
            var (opened, missing, failed) = await _main.RestoreWorkspaceAsync(ws);
            var parts = new System.Collections.Generic.List<string>
            {
                string.Format(L10n.T("{0} sekme açıldı"), opened),
            };
            if (missing > 0) parts.Add(string.Format(L10n.T("{0} site artık kayıtlı değil"), missing));
            if (failed > 0) parts.Add(string.Format(L10n.T("{0} bağlantı başarısız"), failed));
            StatusText.Text = string.Join(", ", parts) + ".";
            // The window closes only when at least one tab opened. With opened 0 and missing 2 it
            // stays open and shows "0 sekme açıldı, 2 site artık kayıtlı değil.".
            if (opened > 0)
                Close();
        }
        catch (Exception ex)
        {
            StatusText.Text = L10n.T("Geri yüklenemedi: ") + SessionSecretMask.UserMessage(ex);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    private void Delete_Click(object s, RoutedEventArgs e)
    {
        if (Grid.SelectedItem is not Workspace ws)
        {
            StatusText.Text = L10n.T("Önce bir çalışma alanı seçin.");
            return;
        }
        if (GalnozoMessage.Show(this, string.Format(L10n.T("\"{0}\" silinsin mi?"), ws.Name), "Sil",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Remove changes only the in-memory list until Save succeeds.
        _store.Remove(ws.Name);
        if (!_store.Save())
        {
            GalnozoMessage.Show(this, L10n.T("Silme KAYDEDİLEMEDİ:\n") + _store.LastError,
                L10n.T("Kaydedilemedi"), MessageBoxButton.OK, MessageBoxImage.Error);
            _store.Load();          // restore the in-memory list to what is on disk
        }
        Refresh();
        StatusText.Text = L10n.T("Silindi.");
    }
}
