/*
 * Hosts the site manager window: a tree of folders and sites on the left, and a property form for
 * the selected site on the right, with _current as the site being edited. Selecting a node first
 * commits the form into the previous site, then LoadForm fills every tab with _loadingForm set, so
 * events raised while filling do not write back. Tree actions (new, copy, rename, delete, drag and
 * drop, import, export) change App.Sites and rebuild the tree through SiteTreeView. Closing
 * commits and saves. Connect commits, saves and hands the site back through SiteToConnect with
 * DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Importers;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

public partial class SiteManagerWindow : Window
{
    /// <summary>Dosya adı maskeli ön ayarlar için özel (etiketsiz). Ayarlar dosyasında
    /// "Auto" da olabilen ön ayar adıyla çakışmasın diye seyrek bir değer.</summary>
    private const string AutoPresetTag = "\u0001auto";

    /// <summary>
    /// The tree is built in the constructor. Selection waits for Loaded so the chosen node can be
    /// shown once the window exists.
    /// </summary>
    public SiteManagerWindow(Site? preselect = null)
    {
        InitializeComponent();
        HisarChrome.Track(this);
        L10n.Apply(this);
        _preselect = preselect;
        _tv = new SiteTreeView(Tree);
        // Menü onayı değil, API durumu: MainWindow'dan gruplama değişirse
        // işaret kendiliğinden düzelsin (iki düğmenin de).
        GroupToggle.IsChecked = CtxGroupToggle.IsChecked = App.Settings.GroupSitesByType;
        // The window subscribes to a static event, so it unsubscribes on Closed; otherwise the
        // static event would keep the closed window referenced and updating.
        SiteTreeView.GroupingChanged += OnGroupingChanged;
        Closed += (_, _) => SiteTreeView.GroupingChanged -= OnGroupingChanged;
        BuildTree();
        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            if (_preselect != null) SelectSite(_preselect);
            else SelectFirstSite();
        };
        // Closing commits the open form and saves everything, so edits are kept even without
        // pressing Save.
        Closing += (_, _) =>
        {
            CommitForm();
            App.Sites.Save();
        };
    }

    /// <summary>
    /// Set only by Connect_Click, just before the dialog closes with true.
    /// </summary>
    public Site? SiteToConnect { get; private set; }

    private Site? _current;

    /// <summary>Form doldurulurken kontrol olayları siteye geri yazmasın — aksi hâlde
    /// yeni sitenin değerleri yarım yüklenmiş kontrollerle ezilirdi.</summary>
    private bool _loadingForm;

    /// <summary>
    /// Drag state: the point where the left button went down, and the site or folder under it. The
    /// item is cleared once a drag starts.
    /// </summary>
    private Point _dragStart;
    private object? _dragItem;

    /// <summary>OAuth bekleme süresince bağlantı ve son bağlanan site — yarışları
    /// ayıklamak ve iptali o siteye basmak için.</summary>
    private Site? _oauthLinkSite;
    private Protocol? _oauthLinkProtocol;
    private string? _oauthLink;

    private readonly Site? _preselect;
    /// <summary>Sol ağacın tek doğruluk kaynağı — bkz. <see cref="SiteTreeView"/>.</summary>
    private readonly SiteTreeView _tv;

    // ---- Ağaç ------------------------------------------------------------

    private void BuildTree(string? filter = null, object? select = null)
    {
        // Without an explicit target, the rebuild tries to keep the current site, then whatever
        // node was selected.
        object? want = select ?? _current ?? (SelectedNode?.Tag);
        _tv.Rebuild(filter, want);

        // The count always covers all sites, not just the filtered view.
        var total = App.Sites.Root.AllSites().Count();
        CountText.Text = string.Format(L10n.T("{0} site"), total);
        // The empty-result text appears only when a filter is active and nothing matches.
        EmptyText.Visibility = _tv.IsEmpty && _tv.Filter is not null
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Ağacı arama kutusundaki filtreyle yeniden kurar.</summary>
    private void Rebuild(object? select = null) =>
        BuildTree(SearchBox.Text.Trim(), select);

    private void OnGroupingChanged()
    {
        // Both toggles follow the shared setting, however the grouping was changed.
        GroupToggle.IsChecked = CtxGroupToggle.IsChecked = App.Settings.GroupSitesByType;
        Rebuild();
    }

    /// <summary>
    /// Grouping is turned on only by a MenuItem that is checked after the click; any other sender
    /// turns it off.
    /// </summary>
    private void GroupToggle_Click(object sender, RoutedEventArgs e) =>
        SiteTreeView.SetGrouping(sender is MenuItem { IsChecked: true });

    /// <summary>Düğmeye tıklanınca menüsünü açar (açılır düğme işlevi).</summary>
    private void GroupBtn_Click(object sender, RoutedEventArgs e)
    {
        GroupBtn.ContextMenu.PlacementTarget = GroupBtn;
        GroupBtn.ContextMenu.IsOpen = true;
    }

    private TreeViewItem? SelectedNode => Tree.SelectedItem as TreeViewItem;

    /// <summary>Yeni site/klasörün geleceği hedef: seçili klasör, seçili sitenin klasörü
    /// ya da kök.</summary>
    private SiteFolder SelectedFolderOrRoot
    {
        get
        {
            var node = SelectedNode;
            // A selected site leads to its parent folder, or to the root if none is found. A
            // virtual group, or no selection, gives the root.
            if (node?.Tag is SiteFolder f) return f;
            if (node?.Tag is Site s) return App.Sites.Root.FindParentFolder(s) ?? App.Sites.Root;
            return App.Sites.Root;
        }
    }

    /// <summary>Seçili düğüm hangi türün klasöründe? (Etiket veya içindeki bir satırdan.)</summary>
    private SiteGroup? SelectedGroup
    {
        get
        {
            // Walks up from the selected node through its parent containers until it finds a node
            // tagged with a SiteGroup.
            for (var d = SelectedNode; d != null; d = ItemsControl.ItemsControlFromItemContainer(d) as TreeViewItem)
                if (d.Tag is SiteGroup g) return g;
            return null;
        }
    }

    private void SelectFirstSite()
    {
        var first = _tv.FirstSite();
        if (first != null)
        {
            first.IsSelected = true;
            first.BringIntoView(); // sayfa ilk açılışta görünür olsun
        }
    }

    private void SelectSite(Site s) => _tv.Select(s);

    // ---- Arama -----------------------------------------------------------

    private void Search_Changed(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0
            ? Visibility.Visible : Visibility.Collapsed;
        Rebuild();
    }

    // ---- Seçim / form ---------------------------------------------------

    private void Tree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_tv.Building) return; // geçici (filtreyle değişen) seçime dokunma
        // The form is committed to the site it was showing before _current moves to the new
        // selection.
        CommitForm();
        _current = SelectedNode?.Tag as Site;
        LoadForm();
    }

    private void LoadForm()
    {
        // The flag is cleared in finally, so an exception while loading cannot leave every handler
        // muted.
        _loadingForm = true;
        try
        {
            if (_current == null)
            {
                Props.Visibility = Visibility.Collapsed;
                NoSelectionText.Visibility = Visibility.Visible;
                Props.DataContext = null;
                ConnectBtn.IsEnabled = false;
                return;
            }

            Props.DataContext = _current;
            Props.Visibility = Visibility.Visible;
            NoSelectionText.Visibility = Visibility.Collapsed;
            ConnectBtn.IsEnabled = true;

            // Combo indexes equal the enum values, the same mapping that CommitForm and
            // Proto_Changed use to read them back.
            ProtoBox.SelectedIndex = (int)_current.Protocol;
            ApplyProtoUi(_current.Protocol);
            LoginBox.SelectedIndex = (int)_current.Login;
            EncBox.Text = _current.Encoding;
            PassBox.Password = Secrets.Unprotect(_current.PasswordProtected) ?? "";
            PassphraseBox.Password = Secrets.Unprotect(_current.KeyPassphraseProtected) ?? "";
            AgentSourceBox.SelectedIndex = (int)_current.SshAgentSource;
            // Agent keys are not listed on load; only the saved fingerprint is shown until the
            // user lists the agent.
            FillAgentKeyBox(null);
            ApplyAgentUi();
            FillJumpBox();
            LoadConnAndFilter();
            LoadConnOptions();
            LoadXfer();
            LoadNav();
            LoadInce();
            LoadIdentity();
            CertPassBox.Password = Secrets.Unprotect(_current.ClientCertPasswordProtected) ?? "";

            // Source and last-connected text are joined with spaces, leaving out empty parts. For
            // SFTP, an import lock message replaces both, with the route lock checked first.
            var src = _current.Source switch { "hestia" => L10n.T("Hestia panelden alındı"), "filezilla" => L10n.T("FileZilla'dan içe aktarıldı"), _ => "" };
            var last = _current.LastConnected.HasValue ? string.Format(DateFmt.Provider, L10n.T("Son bağlantı: {0:dd.MM.yyyy HH:mm}"), _current.LastConnected) : "";
            InfoText.Text = string.Join("   ", new[] { src, last }.Where(x => x.Length > 0));
            if (_current.RouteNeedsSetup && _current.Protocol == Protocol.Sftp)
                InfoText.Text = L10n.T("İçe aktarıldı: kaynağındaki rota (atlama sunucusu/proxy/komut) alınamadı. Bağlanmak için atlama sunucusunu ya da proxy'yi seçin; parola girmek bu kilidi açmaz (ayrıntı Notlar'da).");
            else if (_current.IdentityNeedsSetup && _current.Protocol == Protocol.Sftp)
                InfoText.Text = L10n.T("İçe aktarıldı: kimlik güvenlik için temizlendi. Bağlanmak için parolayı, anahtarı, agent'ı ya da atlama sunucusunu yeniden seçin (ayrıntı Notlar'da).");
        }
        finally { _loadingForm = false; }
    }

    // ---- Bağlantı & Filtre --------------------------------------------------

    /// <summary>Eşzamanlı bağlantı kutusu: site sayfasındaki uygulama genel varsayılanı ve sayı kutusu.</summary>
    private void LoadConnAndFilter()
    {
        if (_current == null) return;
        // The global limit is shown as at least 1.
        var global = Math.Max(1, App.Settings.PerSiteMaxConcurrent);
        ConnGlobalBox.Content = string.Format(L10n.T("Genel ayarı kullan ({0})"), global);
        // MaxConnections of 0 or less means follow the global limit. A site's own value is
        // displayed capped at 32, so 50 shows as 32.
        var atGlobal = _current.MaxConnections <= 0;
        ConnGlobalBox.IsChecked = atGlobal;
        ConnBox.Text = (atGlobal ? global : Math.Min(_current.MaxConnections, 32)).ToString();
        ConnBox.IsEnabled = !atGlobal;
        ConnBox.Opacity = atGlobal ? 0.45 : 1;
        UpdateFilterStatus();
    }

    private void UpdateFilterStatus()
    {
        // The same text serves as the tooltip, so a long description can be read in full.
        FilterStatus.Text = FilterForm.Describe(_current);
        FilterStatus.ToolTip = FilterStatus.Text;
    }

    private void ConnGlobal_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        var atGlobal = ConnGlobalBox.IsChecked == true;
        ConnBox.IsEnabled = !atGlobal;
        ConnBox.Opacity = atGlobal ? 0.45 : 1;
        // Turning global off takes the box's number, or the global limit if the box does not
        // parse.
        if (atGlobal) _current.MaxConnections = 0;
        else _current.MaxConnections = FilterForm.ParseMaxConnections(ConnBox.Text)
                ?? Math.Max(1, App.Settings.PerSiteMaxConcurrent);
    }

    private void ConnBox_Changed(object sender, TextChangedEventArgs e)
    {
        if (_loadingForm || _current == null || ConnGlobalBox.IsChecked == true) return;
        // Text that does not parse leaves the stored limit unchanged.
        if (FilterForm.ParseMaxConnections(ConnBox.Text) is { } m) _current.MaxConnections = m;
    }

    /// <summary>Forma yazarken olayların geri ezilmesini engelle.</summary>
    private void Quiet(Action a)
    {
        // The previous flag value is restored rather than cleared, so a Quiet nested inside
        // LoadForm leaves the flag set for the rest of that load.
        var was = _loadingForm;
        _loadingForm = true;
        try { a(); } finally { _loadingForm = was; }
    }

    /// <summary>
    /// Returns null when nothing is selected or the item has no string tag.
    /// </summary>
    private static string? TagOf(ComboBox c) => (c.SelectedItem as ComboBoxItem)?.Tag as string;

    private static void SelectTag(ComboBox c, string? tag)
    {
        // Tags are compared ordinally. With no matching item, the combo is left with no selection.
        c.SelectedItem = c.Items.OfType<ComboBoxItem>().FirstOrDefault(i => string.Equals(i.Tag as string, tag, StringComparison.Ordinal));
    }

    private static string GlobalLabel(string value) => string.Format(L10n.T("Genel ayarı kullan ({0})"), value);

    /// <summary>
    /// Maps stored option names to short captions for the global labels; anything unrecognized
    /// reads as automatic.
    /// </summary>
    private static string ShortData(string v) => v switch
    { "Passive" => L10n.T("Pasif"), "Epsv" => "EPSV", "Active" => L10n.T("Etkin"), "Eprt" => "EPRT", _ => L10n.T("Otomatik") };
    private static string ShortTransfer(string v) => v switch { "Ascii" => "ASCII", "Binary" => L10n.T("İkili"), _ => L10n.T("Otomatik") };
    private static string ShortAddr(string v) => v switch { "IPv4" => "IPv4", "IPv6" => "IPv6", "IPv4First" => L10n.T("önce IPv4"), _ => L10n.T("Otomatik") };
    /// <summary>
    /// Any value other than "Physical" reads as logical.
    /// </summary>
    private static string ShortParent(string v) => v == "Physical" ? L10n.T("Fiziksel") : L10n.T("Mantıksal");

    /// <summary>
    /// Port text becomes a number from 1 to 65535. A zero result, or no result from ParseBounded,
    /// gives null.
    /// </summary>
    private static int? ParsePort(string text) =>
        SiteConnForm.ParseBounded(text, 65535) is > 0 and var p ? p : null;

    // ---- Form değişiklikleri ----

    private void Proto_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingForm || _current == null) return;
        // The index is cast straight to the enum, the reverse of LoadForm's mapping.
        var p = (Protocol)ProtoBox.SelectedIndex;

        // Standart bağlantı noktasındaysa yeni protokolün default'una geç (FileZilla'daki gibi).
        if (_current.Port == Site.DefaultPort(_current.Protocol, _current.UseTls))
            _current.Port = Site.DefaultPort(p, _current.UseTls);

        // The protocol is set only after the port check above, which still needs the old protocol.
        _current.Protocol = p;
        // After the reset, every binding re-reads the site, including the port that may have
        // changed.
        Props.DataContext = null;         // arayüzü tüm değişikliklerde yeniden çiz
        Props.DataContext = _current;
        ApplyProtoUi(p);
        if (SelectedNode != null && ReferenceEquals(SelectedNode.Tag, _current))
        {
            // When grouping by type, a node nested under a type group has to move, so the tree is
            // rebuilt. Otherwise only that node's protocol display is updated.
            if (App.Settings.GroupSitesByType && SelectedNode.Parent is TreeViewItem)
                Rebuild(_current); // site artık başka bir tür klasöründe
            else
                SiteTreeView.SetSiteProtocol(SelectedNode, p);
        }
    }

    private void Tls_Changed(object sender, RoutedEventArgs e)
    {
        // Applies only to HTTP-based sites, whose default port depends on TLS.
        if (_loadingForm || _current == null || !_current.IsHttpBased) return;
        // Önceki TLS durumunun varsayılan portundaysa yeni duruma uygun varsayılana geç.
        var wantedOld = Site.DefaultPort(_current.Protocol, !_current.UseTls);
        // UseTls has already flipped, so the old default is computed with its negation. A custom
        // port that differs from it is left alone.
        if (_current.Port == wantedOld)
        {
            _current.Port = Site.DefaultPort(_current.Protocol, _current.UseTls);
            Props.DataContext = null;
            Props.DataContext = _current;
        }
    }

    internal static string ProtocolGlyph(Protocol p) => SiteTreeBuilder.ProtocolGlyph(p);

    // ---- Ağaç eylemleri -------------------------------------------------

    private void NewSite_Click(object sender, RoutedEventArgs e)
    {
        // The edited site is committed before the selection moves to the new one.
        CommitForm();
        var folder = SelectedFolderOrRoot;
        // Bir türün klasöründe ya da o türün satırındaysa yeni site onun protokolüyle açılır.
        var p = SiteTreeBuilder.NewSiteProtocol((object?)SelectedGroup ?? SelectedNode?.Tag);
        // The new site gets the default port of the protocol taken from the selected group or
        // node.
        var site = new Site { Name = "Yeni Site", Protocol = p, Port = Site.DefaultPort(p) };
        folder.Sites.Add(site);
        // The search is cleared so the filter does not hide the new site.
        if (SearchBox.Text.Length > 0) SearchBox.Clear();
        Rebuild(site);
        NameBox.Focus();
        NameBox.SelectAll();
    }

    private void NewFolder_Click(object sender, RoutedEventArgs e)
    {
        var name = InputDialog.Ask(this, L10n.T("Yeni klasör"), L10n.T("Klasör adı:"), L10n.T("Yeni Klasör"));
        CreateFolder(name);
    }

    /// <summary>Seçili klasöre (ya da köke) yeni klasör ekler ve onu seçer.</summary>
    internal void CreateFolder(string? name)
    {
        // A blank or cancelled name creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        CommitForm();
        var parent = SelectedFolderOrRoot;
        var folder = new SiteFolder { Name = name };
        parent.Folders.Add(folder);
        if (SearchBox.Text.Length > 0) SearchBox.Clear();
        // A folder has no form, so _current is cleared before the folder is selected.
        _current = null;
        Rebuild(folder);
    }

    private void Duplicate_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        CommitForm();
        // The copy gets a new Id, is marked as manual, and loses its SourceKey.
        var copy = _current.Clone();
        copy.Id = Guid.NewGuid();
        copy.Name += " (kopya)";
        copy.Source = "manual";
        copy.SourceKey = null;
        if (copy.IsOAuthCloud) { copy.PasswordProtected = null; copy.Username = ""; } // bulut belirteçleri kopyalanmaz; kopya yeniden yetkilendirilmeli
        var parent = App.Sites.Root.FindParentFolder(_current) ?? App.Sites.Root;
        parent.Sites.Add(copy);
        Rebuild(copy);
        // Selects the copy after the rebuild so its form is shown.
        SelectSite(copy);
    }

    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNode?.Tag is SiteFolder f)
        {
            var name = InputDialog.Ask(this, L10n.T("Klasörü yeniden adlandır"), L10n.T("Yeni ad:"), f.Name);
            if (!string.IsNullOrWhiteSpace(name)) { f.Name = name; Rebuild(f); }
        }
        else if (SelectedNode?.Tag is Site)
        {
            NameBox.Focus();
            NameBox.SelectAll();
        }
    }

    /// <summary>
    /// Returns an empty string when no site depends on those being deleted. Otherwise it adds two
    /// line breaks and a count of the sites that use them as jump host.
    /// </summary>
    private static string JumpWarning(int dependents) => dependents == 0 ? ""
        : Environment.NewLine + Environment.NewLine + string.Format(L10n.T("DİKKAT: {0} site bunu atlama sunucusu olarak kullanıyor; silinirse o sitelere bağlanılamaz (Gelişmiş sekmesinden yeni bastion seçilmeli)."), dependents);

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        var node = SelectedNode;
        if (node == null) return;
        // Sanal gruplar silinemez.
        if (SiteTreeBuilder.IsVirtual(node.Tag)) return;
        // Commits before deleting, so a site that survives keeps its edits.
        CommitForm();

        if (node.Tag is SiteFolder f)
        {
            int count = f.AllSites().Count();
            // Dependents are counted across all sites, against every site inside the folder,
            // including nested ones.
            var dependents = JumpHost.DependentsOf(App.Sites.Root.AllSites(), f.AllSites().Select(x => x.Id).ToList());
            if (GalnozoMessage.Show(this, string.Format(L10n.T("\"{0}\" klasörü ve içindeki {1} site silinsin mi?"), f.Name, count) + JumpWarning(dependents), L10n.T("Sil"),
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            App.Sites.Remove(f);
            _current = null;
        }
        else if (node.Tag is Site s)
        {
            var dependents = JumpHost.DependentsOf(App.Sites.Root.AllSites(), [s.Id]);
            // The icon becomes a warning when other sites depend on this one.
            if (GalnozoMessage.Show(this, string.Format(L10n.T("\"{0}\" silinsin mi?"), s.Name) + JumpWarning(dependents), "Sil",
                MessageBoxButton.YesNo, dependents > 0 ? MessageBoxImage.Warning : MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            App.Sites.Remove(s);
            _current = null;
        }

        // A deletion is saved at once, then the tree and the now empty form are refreshed.
        App.Sites.Save();
        Rebuild();
        LoadForm();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        CommitForm();
        App.Sites.Save();
        // Counts all sites, whatever the filter.
        CountText.Text = string.Format(L10n.T("{0} site — kaydedildi"), App.Sites.Root.AllSites().Count());
    }

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        CommitForm();
        // An empty host blocks connecting, and the dialog stays open.
        if (string.IsNullOrWhiteSpace(_current.Host))
        {
            GalnozoMessage.Show(this, L10n.T("Sunucu adresi boş."), "obnoTra");
            return;
        }
        App.Sites.Save();
        SiteToConnect = _current;
        // Setting DialogResult closes the modal window.
        DialogResult = true;
    }

    private void Tree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a folder does nothing; only sites connect.
        if (SelectedNode?.Tag is Site) Connect_Click(sender, e);
    }

    private void Tree_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (SelectedNode?.Tag is Site) Connect_Click(sender, e);
            else if (SelectedNode != null) SelectedNode.IsExpanded = !SelectedNode.IsExpanded;
            e.Handled = true;
        }
        else if (e.Key == Key.Delete) { Delete_Click(sender, e); e.Handled = true; }
        else if (e.Key == Key.F2) { Rename_Click(sender, e); e.Handled = true; }
    }

    // ---- İçe/dışa aktar -------------------------------------------------

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        // The button opens its own context menu as a drop-down.
        ImportBtn.ContextMenu.PlacementTarget = ImportBtn;
        ImportBtn.ContextMenu.IsOpen = true;
    }

    private void ImportFileZilla_Click(object sender, RoutedEventArgs e) =>
        RunFileZillaImportDialog(this, () => Rebuild());

    /// <summary>Paylaşılan FileZilla içe aktarma akışı: dosya seçimi, önizleme ve sonuç iletisi.</summary>
    internal static void RunFileZillaImportDialog(Window owner, Action onImported)
    {
        var dlg = new OpenFileDialog
        {
            Title = L10n.T("FileZilla sitemanager.xml seçin"),
            Filter = L10n.T("sitemanager.xml|sitemanager.xml|XML|*.xml|Tümü|*.*"),
        };
        // If the default sitemanager.xml exists, the dialog starts in its folder with that file
        // name filled in.
        if (System.IO.File.Exists(FileZillaImporter.DefaultPath))
        { dlg.InitialDirectory = System.IO.Path.GetDirectoryName(FileZillaImporter.DefaultPath); dlg.FileName = "sitemanager.xml"; }
        if (dlg.ShowDialog(owner) != true) return;
        try
        {
            // The file becomes a plan that is previewed first. Only an accepted preview with a
            // result message refreshes the caller and reports, with a warning icon when the
            // message contains '⚠'.
            var plan = MainWindow.PrepareFileZillaImport(dlg.FileName, App.Sites.Root);
            var preview = new ImportPreviewWindow(plan, "FileZilla") { Owner = owner };
            if (preview.ShowDialog() == true && preview.ResultMessage != null)
            {
                onImported();
                GalnozoMessage.Show(owner, preview.ResultMessage, "FileZilla", MessageBoxButton.OK, preview.ResultMessage.Contains('⚠')
                    ? MessageBoxImage.Warning : MessageBoxImage.Information);
            }
        }
        catch (Exception ex)
        {
            GalnozoMessage.Show(owner, SessionSecretMask.UserMessage(ex), L10n.T("İçe aktarma hatası"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ImportHestia_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new HestiaImportDialog { Owner = this };
        dlg.ShowDialog();
        // The tree is rebuilt after the dialog, whatever its result.
        Rebuild();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        // Commits so the export includes the form's latest edits.
        CommitForm();
        var dlg = new SaveFileDialog { Filter = "JSON|*.json", FileName = "obnoTra-siteler.json" };
        if (dlg.ShowDialog(this) != true) return;
        try { App.Sites.ExportTo(dlg.FileName, false); }
        catch (Exception ex)
        {
            GalnozoMessage.Show(this, dlg.FileName + "\n\n" + SessionSecretMask.UserMessage(ex),
                L10n.T("Dışa aktarılamadı"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---- Sürükle-bırak ------------------------------------------------------

    private void Tree_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(null);
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        // Only sites and folders can be dragged; virtual nodes set no drag item.
        _dragItem = item?.Tag is Site or SiteFolder ? item.Tag : null;
    }

    private void Tree_MouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem == null || e.LeftButton != MouseButtonState.Pressed) return;
        // A drag starts only after the mouse moves past the system's minimum drag distance on at
        // least one axis.
        var diff = e.GetPosition(null) - _dragStart;
        if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        var data = new DataObject("obnoTra/siteNode", _dragItem);
        // Cleared before DoDragDrop, which blocks until the drop ends, so the same press cannot
        // start a second drag.
        _dragItem = null;
        DragDrop.DoDragDrop(Tree, data, DragDropEffects.Move);
    }

    private SiteFolder? DropTarget(DragEventArgs e, out object? dragged)
    {
        dragged = e.Data.GetDataPresent("obnoTra/siteNode") ? e.Data.GetData("obnoTra/siteNode") : null;
        var item = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
        // SiteTreeBuilder.ResolveDropFolder picks the target folder. A drop on empty space passes
        // item == null, and a null result means the drop is refused.
        return SiteTreeBuilder.ResolveDropFolder(App.Sites.Root, dragged, item?.Tag, item == null);
    }

    private void Tree_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = DropTarget(e, out _) != null ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void Tree_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        var target = DropTarget(e, out var dragged);
        if (target == null) return;
        // The edited site is committed before it may be moved.
        CommitForm();

        if (dragged is Site s) App.Sites.Move(s, target);
        else if (dragged is SiteFolder f) App.Sites.Move(f, target);
        App.Sites.Save();
        // Rebuild selects the moved node.
        Rebuild(dragged);
    }

    private void Tree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var node = SelectedNode;
        bool isSite = node?.Tag is Site;
        // Sanal gruplar yeniden adlandırılamaz ve silinemez.
        bool real = node != null && !SiteTreeBuilder.IsVirtual(node.Tag);
        // Connect, duplicate and copy-as-command need a site, while rename and delete accept any
        // real node.
        CtxConnect.IsEnabled = CtxDuplicate.IsEnabled = CtxCopyCli.IsEnabled = isSite;
        CtxRename.IsEnabled = CtxDelete.IsEnabled = real;
    }

    /// <summary>Görsel (yoksa mantıksal) ağaçta yukarı doğru ilk <typeparamref name="T"/> öğesini bulur.</summary>
    private static T? FindAncestor<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d != null)
        {
            if (d is T hit) return hit;
            // Visual and 3D elements are climbed through the visual tree; other elements go
            // through the logical tree.
            d = d is Visual or Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>"Komut olarak kopyala": seçili siteyi, menü öğesinin Tag'indeki kabuk için
    /// komut satırı olarak panoya kopyalar.</summary>
    private void CopyCli_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNode?.Tag is not Site s) return;
        ObnoTra.Services.Integration.CliShell shell;
        // The shell comes from the menu item's string Tag. A missing or unknown tag uses the
        // enum's default value.
        if (sender is FrameworkElement { Tag: string t } && Enum.TryParse<ObnoTra.Services.Integration.CliShell>(t, out var parsed)) shell = parsed;
        else shell = default;
        var (line, issue) = ObnoTra.Services.Integration.CliCommand.BuildSaved(s, App.Sites.Root.AllSites(), shell);
        // A null line means no command could be built; the returned issue, or a generic text, is
        // shown instead.
        if (line == null)
        {
            GalnozoMessage.Show(this, issue ?? L10n.T("Bu site türünün komut satırı karşılığı yok."), "obnoTra", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // A clipboard failure is ignored, and the command is still shown in the message below.
        try { SecureClipboard.SetText(line); } catch { }
        GalnozoMessage.Show(this, line + Environment.NewLine + Environment.NewLine +
            L10n.T("Komut panoya kopyalandı. Parola içermez: çalıştırmadan önce OBNOTRA_PASSWORD ortam değişkenine verin."),
            L10n.T("CLI komutu olarak kopyala"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    // ---- Kilit yardımcıları -------------------------------------------------

    /// <summary>Bir ayar grubunu protokole göre etkinleştirir; "Genel ayarı kullan" işaretliyse
    /// alanlar kilitli kalır.</summary>
    internal static void Gate(bool applies, CheckBox? global, params UIElement[] fields)
    {
        // The global box is read first. A ticked box keeps the fields locked even when the group
        // does not apply.
        var useGlobal = global?.IsChecked == true;
        if (global != null)
        {
            global.IsEnabled = applies;
            global.Opacity = applies ? 1 : 0.45;
        }
        foreach (var f in fields)
        {
            // Fields are usable only when the group applies and its global box is not ticked.
            f.IsEnabled = applies && !useGlobal;
            f.Opacity = applies && !useGlobal ? 1 : 0.45;
        }
    }

    /// <summary>Öğeleri birlikte etkinleştirir ya da soluklaştırarak kilitler.</summary>
    internal static void Enable(bool on, params UIElement[] elements)
    {
        foreach (var el in elements)
        {
            el.IsEnabled = on;
            el.Opacity = on ? 1 : 0.45;
        }
    }
}
