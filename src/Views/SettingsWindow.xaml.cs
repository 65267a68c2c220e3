/*
 * Shows the current App.Settings values in the dialog's controls. On OK it writes them back,
 * applies the chosen theme, saves the settings and closes with a true dialog result. Nothing is
 * written to App.Settings before OK.
 */
using ObnoTra.Services;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace ObnoTra.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        L10n.Apply(this);
        var s = App.Settings;
        EdInternal.IsChecked = s.Editor == EditorChoice.Internal;
        EdExternal.IsChecked = s.Editor == EditorChoice.External;
        EditorPath.Text = s.ExternalEditorPath;
        AutoUpload.IsChecked = s.AutoUploadOnSave;
        LocalPath.Text = s.DefaultLocalPath;
        ShowHidden.IsChecked = s.ShowHiddenLocal;
        // Theme names map to combo positions: "Light" is 1, "Dark" is 2, and any other value
        // selects 0.
        ThemeBox.SelectedIndex = s.Theme switch { "Light" => 1, "Dark" => 2, _ => 0 };
    }

    private void BrowseEditor_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = L10n.T("Program|*.exe|Tümü|*.*"), Title = L10n.T("Düzenleyici seçin") };
        // Picking a program also switches the choice to the external editor.
        if (dlg.ShowDialog(this) == true) { EditorPath.Text = dlg.FileName; EdExternal.IsChecked = true; }
    }

    private void BrowseLocal_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog { Title = L10n.T("Başlangıç klasörü") };
        if (dlg.ShowDialog(this) == true) LocalPath.Text = dlg.FolderName;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var s = App.Settings;
        s.Editor = EdExternal.IsChecked == true ? EditorChoice.External : EditorChoice.Internal;
        s.ExternalEditorPath = EditorPath.Text.Trim();
        s.AutoUploadOnSave = AutoUpload.IsChecked == true;
        s.DefaultLocalPath = LocalPath.Text.Trim();
        s.ShowHiddenLocal = ShowHidden.IsChecked == true;
        // The theme name comes from the selected item's Tag, and a null Tag falls back to
        // "System".
        s.Theme = ((ComboBoxItem)ThemeBox.SelectedItem).Tag as string ?? "System";
        // The theme is applied to the running app before the settings are saved.
        App.ApplyTheme(s.Theme);
        s.Save();
        DialogResult = true;
    }
}
