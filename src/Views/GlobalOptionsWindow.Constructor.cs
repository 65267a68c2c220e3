/*
 * Code-behind for the global options window. The constructor requires InitializeComponent first so
 * named controls exist; it then turns each navigation item that has a text header and a known
 * glyph into an icon-plus-text panel. After that it localizes the window, loads the current
 * settings and shows the data directory. HeaderText reads the label back out of that panel. The
 * master password section shows one of three states and refreshes after its dialog closes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Models;
using System.Linq;

namespace ObnoTra.Views;

public partial class GlobalOptionsWindow : Window
{
    /// <summary>
    /// The readonly collections keep one instance for the window's lifetime; the other fields may
    /// be reassigned wholesale.
    /// </summary>
    private readonly ObservableCollection<ColItem> _localCols = new();
    private readonly ObservableCollection<ColItem> _remoteCols = new();
    private Dictionary<string, double> _localWidths = new();
    private Dictionary<string, double> _remoteWidths = new();
    private List<ShortcutRow> _scRows = new();
    private List<SshCertAuthority> _caPending = new();
    private List<string> _revokedPending = new();
    private List<ExternalCommand> _ext = new();
    /// <summary>
    /// Sets, so removing the same entry twice records it only once.
    /// </summary>
    private readonly HashSet<string> _removedHostKeys = new();
    private readonly HashSet<string> _removedCerts = new();
    private readonly Dictionary<string, string> _pageText = new();
    private List<TransferPreset> _presets = new();

    public GlobalOptionsWindow()
    {
        InitializeComponent();
        ExcludeUnicodeNote.Text = L10n.T(
            "Joker maskeler aynı görünen Unicode ad biçimlerini (NFC/NFD) eşdeğer sayar. " +
            "re: ifadeleri ise dosya adının özgün karakter dizisine uygulanır; aynı görünen " +
            "adlar eşleşmeyebilir. Hassas dosyaları dışlarken mümkünse joker kullanın; " +
            "regex gerekiyorsa iki biçimi de açıkça kapsayın (ör. re:^M(?:\\u00fc|u\\u0308)ller$) " +
            "ve gerçek dosya adıyla Dene bölümünde kontrol edin.");
        foreach (var tvi in Nav.Items.OfType<System.Windows.Controls.TreeViewItem>())
        {
            // Headers that are not plain strings are skipped, so an item already turned into a
            // panel is never wrapped twice.
            if (tvi.Header is not string t) continue;
            // A null Tag becomes an empty key; items with no matching glyph keep their plain text
            // header.
            if (!NavGlyphs.TryGetValue(tvi.Tag as string ?? "", out var g)) continue;
            var sp = new System.Windows.Controls.StackPanel
            { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var ic = Icons.Bind(new System.Windows.Controls.TextBlock
            {
                FontSize = 13, Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            }, g);
            SiteTreeView.RefFg(ic, "BrandBlue", "AccentTextFillColorPrimaryBrush");
            sp.Children.Add(ic);
            sp.Children.Add(new System.Windows.Controls.TextBlock
            { Text = t, VerticalAlignment = VerticalAlignment.Center });
            // The icon goes in as the first TextBlock and the label second; HeaderText depends on
            // this order when it skips the first child.
            tvi.Header = sp;
        }
        L10n.Apply(this);
        LoadFrom(App.Settings);
        // Veri konumu salt okunur göstergesi.
        DataDirText.Text =
            (AppPaths.IsPortable ? L10n.T("TAŞINABİLİR KİP — ") : "") + AppPaths.DataDir;
        FooterInfo.Text = "obnoTra 2.37.0-rc.1";
    }

    /// <summary>Gezinti sekmesi başlığı — ikon varsa atla.</summary>
    private static string HeaderText(System.Windows.Controls.TreeViewItem item) =>
        item.Header is System.Windows.Controls.StackPanel sp
            ? string.Concat(
                sp.Children.OfType<System.Windows.Controls.TextBlock>().Skip(1)
                  .Select(t => t.Text))
            : item.Header?.ToString() ?? "";

    private void ExtBrowse_Click(object s, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = L10n.T("Program seçin"),
            Filter = L10n.T("Programlar") + " (*.exe)|*.exe"
        };
        // ShowDialog returns a nullable bool, so cancelling or closing leaves the current path
        // unchanged.
        if (dlg.ShowDialog(this) == true) ExtProgram.Text = dlg.FileName;
    }

    // ----- Ana parola ---------------------------------------------------

    private void RefreshMasterStatus()
    {
        // IsEnabled is checked first, so the lock state matters only when a master password is
        // enabled.
        MasterStatus.Text = !MasterPassword.IsEnabled
            ? L10n.T("Kapalı — parolalar bu Windows hesabına bağlı (DPAPI) saklanıyor; dosya başka makinede çözülemez.")
            : Secrets.MasterLocked
                ? L10n.T("Etkin ama KİLİTLİ — bu oturumda parola girilmedi; kayıtlı parolalar çözülemiyor.")
                : L10n.T("Etkin — parolalar AES-256 ile, makineden bağımsız saklanıyor (taşınabilir).");
        // The button label follows the same three-way order as the status text above.
        MasterBtn.Content = !MasterPassword.IsEnabled ? L10n.T("Ana parola belirle...")
            : Secrets.MasterLocked ? L10n.T("Kilidi aç / değiştir...")
            : L10n.T("Değiştir / kaldır...");
    }

    private void Master_Click(object s, RoutedEventArgs e)
    {
        // ShowDialog blocks until the dialog closes and its result is ignored, so the status
        // refreshes even after a cancel.
        new MasterPasswordWindow { Owner = this }.ShowDialog();
        RefreshMasterStatus();
    }
}
