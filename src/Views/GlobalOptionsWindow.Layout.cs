/*
 * Builds the options dialog entirely in code, with no XAML: a search box and a two-level
 * navigation tree on the left, a scrolling stack of option pages on the right, and a footer of
 * buttons. InitializeComponent creates every control, fills each combo box with tagged choices and
 * wires events to handlers defined elsewhere in the class. It then adds the controls to pages and
 * puts each page into the shared Pages grid. The navigation tree and the search code find pages by
 * the name "Panel" plus a tag. The two DataTemplate builders give row layouts to the shortcut list
 * and the column lists.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using ObnoTra.Services;

namespace ObnoTra.Views;

public partial class GlobalOptionsWindow : Window
{
    /// <summary>
    /// Fills whatever footer width is left between the Defaults button on the left and the OK/Apply
    /// pair on the right, because it is the footer's last child.
    /// </summary>
    internal TextBlock FooterInfo;
    internal TextBox SearchBox;
    /// <summary>
    /// Sits over SearchBox in the same Grid cell. It is not hit-testable, so clicks on it go
    /// through to the box underneath.
    /// </summary>
    internal TextBlock SearchHint;
    internal TreeView Nav;
    /// <summary>
    /// Every page StackPanel sits in this one Grid cell, so only the page that is not collapsed
    /// shows. The Grid is the content of the right-hand ScrollViewer.
    /// </summary>
    internal Grid Pages;

    /// <summary>
    /// Each Panel* field holds the page that Page returns, named "Panel" plus its navigation tag;
    /// for example, PanelGenel is named "PanelGenel".
    /// </summary>
    internal StackPanel PanelGenel;
    internal ComboBox LangBox;
    internal CheckBox StartupSM, CheckUpdatesBox;
    internal ComboBox UpdateChannelBox;
    internal TextBox LocalPath;
    internal CheckBox ShowHidden;
    internal TextBox DataDirText;

    internal StackPanel PanelGuvenlik;
    internal TextBlock MasterStatus;
    internal Button MasterBtn;
    internal TextBox MasterIdle;
    internal ComboBox LinkGuardBox;

    internal StackPanel PanelGuvenilen;
    internal ListView HostKeyList, CertList, CaList, RevokedList;
    internal TextBlock CaScopeWarn;

    internal StackPanel PanelSsh;
    internal CheckBox SshAskFirst, SshComp;
    internal TextBox DefaultKey;
    internal ComboBox SshLog;
    internal TextBox SshCiphers, SshMacs, SshKex;

    internal StackPanel PanelTls;
    internal TextBox GlobalCertFile;
    internal PasswordBox GlobalCertPass;
    internal TextBox CertCn;
    internal PasswordBox CertPass;
    internal TextBox CertDir;
    internal TextBlock CertResult;

    internal StackPanel PanelGunlukler;
    internal CheckBox LogShowCommands, LogRawListing, LogTimestamps;
    internal TextBox LogMaxLines;
    internal TextBox LogColorCommand, LogColorResponse, LogColorWarn, LogColorError, LogColorInfo;
    /// <summary>
    /// Each swatch sits beside the log colour box of the same kind, in one Line row. All five
    /// colour boxes share the LogColor_Changed handler.
    /// </summary>
    internal Border SwCommand, SwResponse, SwWarn, SwError, SwInfo;
    internal ComboBox LogFont;
    internal TextBox LogFontSize;
    internal TextBlock LogPreview;

    internal StackPanel PanelGunlukDosyalari;
    internal CheckBox LogToFile;
    internal TextBox LogFileDir, LogKeepDays;

    internal StackPanel PanelBaglanti;
    internal TextBox GlobalMax, PerSiteMax, Timeout, Retries, TransferRetries, RetryDelay;
    internal ComboBox DefDataConn;
    internal TextBlock DefActiveWarn;
    internal ComboBox DefAddr;
    internal TextBox AnonEmail;
    internal CheckBox SendFeat, SendQuit, AutoReconnect;

    internal StackPanel PanelBantGenisligi;
    internal TextBox DownLimit, UpLimit;
    internal CheckBox SchedEnabled;
    internal TextBox SchedFrom, SchedTo, SchedDown, SchedUp;

    internal StackPanel PanelProxy;
    internal ComboBox ProxyType;
    internal TextBox ProxyHost, ProxyPort, ProxyUser;
    internal PasswordBox ProxyPass;
    internal TextBlock ProxySysInfo;

    internal StackPanel PanelCanliTutma;
    internal TextBox KeepAlive, KeepAliveMax, KeepAliveMin, KeepAliveMaxSec, KeepAliveCmds;
    internal CheckBox KeepAliveLog;

    internal StackPanel PanelEtkinKip;
    internal TextBox ActiveMin, ActiveMax, ActiveIp;
    internal CheckBox UpnpBox;
    internal TextBox UpnpLease;
    internal TextBlock UpnpResult;

    internal StackPanel PanelPgp;
    internal ListView PgpList;
    internal TextBlock PgpStatus;

    internal StackPanel PanelAktarim;
    internal TextBox BufferKB, ToleranceBytes;
    internal ComboBox DefTransfer;
    internal CheckBox PreserveTs, PreserveUpTs, SafeUploadBox, SafeUploadFtpBox;
    internal TextBox DefFilePermBox, DefDirPermBox;
    internal CheckBox IgnorePermErrBox;
    internal TextBlock DefPermWarn;
    internal ComboBox UploadCaseBox;
    internal Button PresetsBtn;
    internal TextBlock PresetsInfo;
    internal ComboBox DefNavCacheBox;
    internal CheckBox RecycleDefBox, RecycleOverwriteDefBox;
    internal TextBox RecycleDirDefBox, RecycleDaysDefBox;
    internal CheckBox WatchSubdirsBox, WatchDeletesBox;
    internal ComboBox WatchInitialBox;
    internal TextBox WatchFloodBox;
    internal CheckBox UseExclude;
    internal TextBox ExcludeMasks;
    internal TextBlock ExcludeUnicodeNote;
    internal TextBox IncludeMasks;
    internal TextBlock FilterMaskErr;
    internal CheckBox FilterCaseBox, FilterFoldersBox;
    internal CheckBox Accelerate;
    internal TextBox AccelSegments, AccelMinMB;
    /// <summary>
    /// Both radio buttons are direct children of the Aktarim page, so WPF groups them by parent and
    /// only one can be checked at a time. Each raises ModeZMode_Changed when checked.
    /// </summary>
    internal RadioButton ModeZInc;
    internal TextBox ModeZIncBox;
    internal RadioButton ModeZExc;
    internal TextBox ModeZSkip;

    internal StackPanel PanelUzerineYazma;
    internal ComboBox OverwriteBox, FolderRuleBox;
    internal CheckBox ZeroByte;
    internal TextBox PromptTimeout;
    internal ComboBox PromptTimeoutRule;
    /// <summary>
    /// These six combo boxes get no items in this method, unlike the other rule boxes.
    /// </summary>
    internal ComboBox SmDestSmaller, SmSameSame, SmSrcNewer, SmDstNewer, SmUnknown, SmDiff;

    internal StackPanel PanelYenidenAd;
    internal CheckBox RenameEnabled;
    internal TextBox RenameRulesBox, RenameTry;
    internal TextBlock RenameTryOut;

    internal StackPanel PanelAsciiTurleri;
    internal TextBox AsciiList;

    internal StackPanel PanelOlaylar;
    internal ComboBox AfterAll;
    internal TextBox AutoRemove;

    internal StackPanel PanelGezinme;
    internal ComboBox DblClick, QueueAdd;
    internal CheckBox DragConfirm, StartPwd;

    internal StackPanel PanelBaglantilar;
    /// <summary>
    /// All four buttons are direct children of one page panel, so they form a single radio group.
    /// </summary>
    internal RadioButton LinkDetect, LinkExt, LinkFile, LinkFolder;

    internal StackPanel PanelTolerans;
    internal CheckBox TolHidden, TolForceList, TolNlst;
    internal ComboBox DefParent;
    internal TextBox TolDataTimeout;

    internal StackPanel PanelGorunum;
    internal ComboBox ThemeBox, IconSetBox;
    internal CheckBox ShowRoomTitles;
    internal ComboBox PaneFont;
    internal TextBox PaneFontSize;
    internal TextBlock PanePreview;
    internal CheckBox NaturalSort;
    internal ComboBox SizeFormatBox;
    internal CheckBox QuickBarBox, TbSiteMgr, TbDisconnect, TbHome, TbUp, TbRefresh, TbNewFolder, TbFilter, TbBackFwd, TbBig, GridLinesBox;

    internal StackPanel PanelListeleme;
    internal ListBox LocalColList, RemoteColList;
    internal ComboBox DateFormatBox;
    internal TextBlock DateSample;

    internal StackPanel PanelKisayollar;
    internal ComboBox ShortcutSchemeBox;
    internal TextBlock ShortcutNote;
    internal ItemsControl ShortcutList;

    internal StackPanel PanelIstemler;
    internal CheckBox PrDelLocal, PrDelRemote, PrQueueCancel, PrExit, PrCloseTab, PrErrors, PrWelcome;

    internal StackPanel PanelSesler;
    internal CheckBox PlaySounds, SndConn, SndDisc, SndDone, SndErr, SndQueue;
    /// <summary>
    /// Each file box is named and registered in the window's name scope. Its browse and play
    /// buttons carry that same name as their Tag, so one pair of handlers serves all five rows.
    /// </summary>
    internal TextBox SndConnFile, SndDiscFile, SndDoneFile, SndErrFile, SndQueueFile;

    internal StackPanel PanelWindows;
    internal CheckBox UrlProtoBox;
    internal TextBlock UrlProtoStatus;
    internal CheckBox DragOutBox, DragStreamBox;
    internal TextBlock DragStreamWarn;
    internal ListBox ExtList;
    /// <summary>
    /// Holds the name, program and arguments fields shown under ExtList. The three text boxes share
    /// the ExtField_Changed handler.
    /// </summary>
    internal StackPanel ExtForm;
    internal TextBox ExtName, ExtProgram, ExtArgs;
    internal TextBlock ExtWarn;

    internal StackPanel PanelDuzenleyici;
    internal RadioButton EdInternal, EdExternal;
    internal TextBox EditorPath;
    internal CheckBox AutoUpload;
    internal ComboBox EdFont;
    internal TextBox EdFontSize, EdTab;
    internal CheckBox EdWrap, EdSpaces, EdLines, EdHighlight, EdMax, EdTagTips;
    internal ComboBox EdScheme;
    /// <summary>
    /// Wraps the eight custom editor colour rows, so one element holds all of them.
    /// </summary>
    internal Grid EdCustomGrid;
    internal TextBox EcBg, EcFg, EcComment, EcString, EcKeyword, EcTag, EcAttr, EcNumber;
    internal Border SwBg, SwFg, SwComment, SwString, SwKeyword, SwTag, SwAttr, SwNumber;
    internal TextBox SnippetDirBox, ViewerPath;

    /// <summary>
    /// Order matters here. Pages must exist before the first Page call, because Page adds to it and
    /// shows a page only while Pages is still empty; so "Genel", built first, starts visible.
    /// Nav_Changed is attached before the tree is filled, and the first tree item is selected only
    /// after every page exists. In the footer, Apply is docked right before OK, so OK sits to the
    /// left of Apply. The root dock lays out the footer at the bottom, the left column next, and
    /// the ScrollViewer in the rest.
    /// </summary>
    private void InitializeComponent()
    {
        Title = L10n.T("Seçenekler");
        Width = 940; Height = 680; MinWidth = 720; MinHeight = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (TryFindResource(typeof(Window)) is Style ws) Style = ws; // themed dialog (title bar, background)
        // The sound rows find their file box by name (SndBox → FindName), which needs a name scope
        // that XAML would have made.
        NameScope.SetNameScope(this, new NameScope());
        PreviewKeyDown += Window_PreviewKeyDown;

        Button Btn(string text, RoutedEventHandler click, string? tag = null)
        {
            var b = new Button { Content = L10n.T(text), Tag = tag, Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2) };
            b.Click += click;
            return b;
        }
        CheckBox Check(string caption) => new() { Content = L10n.T(caption), Margin = new Thickness(0, 3, 0, 3) };
        RadioButton Radio(string caption) => new() { Content = L10n.T(caption), Margin = new Thickness(0, 3, 0, 3) };
        // Every choice carries the Tag that LoadFrom selects (SelectByTag) and WriteSettings parses.
        void Fill(ComboBox box, params (string Tag, string Label)[] items)
        {
            foreach (var (tag, label) in items) box.Items.Add(new ComboBoxItem { Content = L10n.T(label), Tag = tag });
        }
        // A caption on the left, the control filling the rest of the row; PageText finds the page
        // by these captions.
        DockPanel Field(string caption, UIElement control)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var label = new TextBlock { Text = L10n.T(caption), Width = 250, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(control);
            return row;
        }
        TextBlock Heading(string text) => new() { Text = L10n.T(text), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) };
        GridView Columns(params (string Header, string Path, double Width)[] cols)
        {
            var view = new GridView();
            foreach (var (header, path, width) in cols)
                view.Columns.Add(new GridViewColumn { Header = L10n.T(header), DisplayMemberBinding = new Binding(path), Width = width });
            return view;
        }
        TreeViewItem NavItem(string tag, string header, params TreeViewItem[] children)
        {
            var item = new TreeViewItem { Header = L10n.T(header), Tag = tag, IsExpanded = true };
            foreach (var child in children) item.Items.Add(child);
            return item;
        }
        DockPanel Browse(Button button, TextBox box)
        {
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(box);
            return row;
        }
        StackPanel Line(params UIElement[] items)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            foreach (var item in items)
            {
                if (item is TextBox box) box.MinWidth = 120;
                row.Children.Add(item);
            }
            return row;
        }
        // Nav_Changed and PageText find a page by the name "Panel" + its navigation tag. Only the
        // first page starts visible; Nav_Changed decides from then on.
        StackPanel Page(string tag, string title, params UIElement[] items)
        {
            var page = new StackPanel { Margin = new Thickness(12), Name = "Panel" + tag };
            if (Pages.Children.Count > 0) page.Visibility = Visibility.Collapsed;
            var head = new TextBlock { Text = L10n.T(title), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            head.SetResourceReference(TextBlock.FontSizeProperty, "FontSizeSubtitle");
            page.Children.Add(head);
            foreach (var item in items) page.Children.Add(item);
            Pages.Children.Add(page);
            return page;
        }
        Border Swatch() => new Border { Width = 16, Height = 16, Margin = new Thickness(4, 0, 0, 0), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };

        FooterInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        SearchBox = new TextBox();
        SearchBox.TextChanged += Search_Changed;
        SearchHint = new TextBlock { Text = L10n.T("Ayarlarda ara (Ctrl+F)"), IsHitTestVisible = false, Margin = new Thickness(4, 2, 0, 0), Opacity = 0.6 };
        Nav = new TreeView();
        Nav.SelectedItemChanged += Nav_Changed;
        Pages = new Grid();

        LangBox = new ComboBox();
        StartupSM = Check("Açılışta Site Yöneticisini göster");
        CheckUpdatesBox = Check("Güncellemeleri denetle");
        UpdateChannelBox = new ComboBox();
        Fill(UpdateChannelBox, ("", "Kararlı sürümler"), ("RC", "Sürüm adayları (RC)"), ("Beta", "Beta sürümleri"));
        LocalPath = new TextBox();
        ShowHidden = Check("Yerel gizli dosyaları göster");
        DataDirText = new TextBox { IsReadOnly = true };

        MasterStatus = new TextBlock();
        MasterBtn = Btn("…", Master_Click);
        MasterIdle = new TextBox();
        LinkGuardBox = new ComboBox();
        Fill(LinkGuardBox, ("Standard", "Standart"), ("Strict", "Sıkı — doğrulanamayan klasör bağlantı sayılır"));

        HostKeyList = new ListView { Height = 120 };
        HostKeyList.View = Columns(("Sunucu", "Key", 280), ("Anahtar", "Value", 340));
        CertList = new ListView { Height = 120 };
        CertList.View = Columns(("Sunucu", "Key", 280), ("Parmak izi", "Value", 340));
        CaList = new ListView { Height = 120 };
        CaList.View = Columns(("Kapsam", "Scope", 180), ("Tür", "Type", 110), ("Parmak izi (SHA256)", "Fingerprint", 230), ("Not", "Note", 120));
        CaScopeWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RevokedList = new ListView { Height = 120 };

        SshAskFirst = Check("İlk bağlantıda sunucu anahtarını sor");
        SshComp = Check("SSH sıkıştırması");
        DefaultKey = new TextBox();
        SshLog = new ComboBox();
        Fill(SshLog, ("0", "Normal"), ("1", "Ayrıntılı"), ("2", "Hata ayıklama"));
        SshCiphers = new TextBox();
        SshMacs = new TextBox();
        SshKex = new TextBox();

        GlobalCertFile = new TextBox();
        GlobalCertPass = new PasswordBox();
        CertCn = new TextBox();
        CertPass = new PasswordBox();
        CertDir = new TextBox();
        CertResult = new TextBlock { TextWrapping = TextWrapping.Wrap };

        LogShowCommands = Check("Komutları ve yanıtları göster");
        LogRawListing = Check("Ham dizin listesini günlüğe yaz");
        LogTimestamps = Check("Zaman damgası göster");
        LogMaxLines = new TextBox();
        LogColorCommand = new TextBox();
        LogColorCommand.TextChanged += LogColor_Changed;
        SwCommand = Swatch();
        LogColorResponse = new TextBox();
        LogColorResponse.TextChanged += LogColor_Changed;
        SwResponse = Swatch();
        LogColorWarn = new TextBox();
        LogColorWarn.TextChanged += LogColor_Changed;
        SwWarn = Swatch();
        LogColorError = new TextBox();
        LogColorError.TextChanged += LogColor_Changed;
        SwError = Swatch();
        LogColorInfo = new TextBox();
        LogColorInfo.TextChanged += LogColor_Changed;
        SwInfo = Swatch();
        LogFont = new ComboBox { IsEditable = true };
        LogFontSize = new TextBox();
        LogPreview = new TextBlock();

        LogToFile = Check("Günlüğü dosyaya yaz");
        LogFileDir = new TextBox();
        LogKeepDays = new TextBox();

        GlobalMax = new TextBox();
        PerSiteMax = new TextBox();
        Timeout = new TextBox();
        Retries = new TextBox();
        TransferRetries = new TextBox();
        RetryDelay = new TextBox();
        DefDataConn = new ComboBox();
        Fill(DefDataConn, ("Auto", "Otomatik"), ("Passive", "Pasif"), ("Epsv", "EPSV"), ("Active", "Etkin"), ("Eprt", "EPRT"));
        DefDataConn.SelectionChanged += DefDataConn_Changed;
        DefActiveWarn = new TextBlock { Text = L10n.T(ObnoTra.Models.OptionValues.ActiveWarning), TextWrapping = TextWrapping.Wrap };
        DefAddr = new ComboBox();
        Fill(DefAddr, ("Auto", "Otomatik"), ("IPv4", "IPv4"), ("IPv6", "IPv6"), ("IPv4First", "önce IPv4"));
        AnonEmail = new TextBox();
        SendFeat = Check("Bağlanınca FEAT gönder");
        SendQuit = Check("Ayrılırken QUIT gönder");
        AutoReconnect = Check("Kopan bağlantıyı yeniden kur");

        DownLimit = new TextBox();
        UpLimit = new TextBox();
        SchedEnabled = Check("Belirli saatlerde başka hız sınırı uygula");
        SchedFrom = new TextBox();
        SchedTo = new TextBox();
        SchedDown = new TextBox();
        SchedUp = new TextBox();

        ProxyType = new ComboBox();
        Fill(ProxyType, ("None", "Yok"), ("System", "Sistem (Windows)"), ("Socks5", "SOCKS5"), ("Socks4", "SOCKS4"), ("Socks4a", "SOCKS4a"), ("Http", "HTTP"), ("FtpUserAtHost", "FTP: USER kullanıcı@sunucu"), ("FtpBlueCoat", "FTP: Blue Coat"));
        ProxyType.SelectionChanged += ProxyType_Changed;
        ProxyHost = new TextBox();
        ProxyPort = new TextBox();
        ProxyUser = new TextBox();
        ProxyPass = new PasswordBox();
        ProxySysInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };

        KeepAlive = new TextBox();
        KeepAliveMax = new TextBox();
        KeepAliveMin = new TextBox();
        KeepAliveMaxSec = new TextBox();
        KeepAliveCmds = new TextBox();
        KeepAliveLog = Check("Canlı tutma komutlarını günlüğe yaz");

        ActiveMin = new TextBox();
        ActiveMax = new TextBox();
        ActiveIp = new TextBox();
        UpnpBox = Check("Etkin kip portlarını yönlendiricide UPnP ile aç");
        UpnpLease = new TextBox();
        UpnpResult = new TextBlock { TextWrapping = TextWrapping.Wrap };

        PgpList = new ListView { Height = 120 };
        PgpList.View = Columns(("Kimlik", "UserId", 240), ("Tür", "Kind", 70), ("Anahtar no", "KeyId", 140), ("Dosya", "Name", 170));
        PgpStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };

        BufferKB = new TextBox();
        ToleranceBytes = new TextBox();
        DefTransfer = new ComboBox();
        Fill(DefTransfer, ("Auto", "Otomatik"), ("Ascii", "ASCII"), ("Binary", "İkili"));
        PreserveTs = Check("İndirilen dosyaların zaman damgasını koru");
        PreserveUpTs = Check("Yüklenen dosyaların zaman damgasını koru");
        SafeUploadBox = Check("Güvenli yükleme (geçici adla yükle, sonra yeniden adlandır)");
        SafeUploadFtpBox = Check("FTP'de de güvenli yükleme");
        DefFilePermBox = new TextBox();
        DefFilePermBox.TextChanged += DefPerm_Changed;
        DefDirPermBox = new TextBox();
        DefDirPermBox.TextChanged += DefPerm_Changed;
        IgnorePermErrBox = Check("İzin hatalarını yok say");
        DefPermWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        UploadCaseBox = new ComboBox();
        Fill(UploadCaseBox, ("AsIs", "Olduğu gibi"), ("Lower", "Küçük harf"), ("Upper", "Büyük harf"));
        PresetsBtn = Btn("Ön ayarlar…", Presets_Click);
        PresetsInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DefNavCacheBox = new ComboBox();
        Fill(DefNavCacheBox, ("Never", "Hiç"), ("Session", "Oturum boyunca"), ("Always", "Her zaman"));
        RecycleDefBox = Check("Silinenleri sunucudaki çöp klasörüne taşı");
        RecycleOverwriteDefBox = Check("Üzerine yazılanları da çöp klasörüne taşı");
        RecycleDirDefBox = new TextBox();
        RecycleDaysDefBox = new TextBox();
        WatchSubdirsBox = Check("Alt klasörleri de izle");
        WatchDeletesBox = Check("Yerel silmeleri sunucuya yansıt");
        WatchInitialBox = new ComboBox();
        Fill(WatchInitialBox, ("None", "Yok"), ("Upload", "Yükle"), ("Mirror", "Aynala"));
        WatchFloodBox = new TextBox();
        UseExclude = Check("Dosya filtresini kullan");
        ExcludeMasks = new TextBox();
        ExcludeUnicodeNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        IncludeMasks = new TextBox();
        IncludeMasks.TextChanged += FilterMasks_Changed;
        // FilterMasks_Changed checks both boxes, so an edit of either refreshes the error text.
        ExcludeMasks.TextChanged += FilterMasks_Changed;
        FilterMaskErr = new TextBlock { TextWrapping = TextWrapping.Wrap };
        FilterCaseBox = Check("Büyük/küçük harf duyarlı");
        FilterCaseBox.Checked += FilterMasks_Toggled;
        FilterCaseBox.Unchecked += FilterMasks_Toggled;
        FilterFoldersBox = Check("Klasörlere de uygula");
        Accelerate = Check("Büyük indirmeleri parçalı hızlandır");
        AccelSegments = new TextBox();
        AccelMinMB = new TextBox();
        ModeZInc = Radio("Yalnız şu uzantılarda MODE Z sıkıştırması kullan:");
        ModeZInc.Checked += ModeZMode_Changed;
        ModeZIncBox = new TextBox();
        ModeZExc = Radio("Şu uzantılar dışında MODE Z sıkıştırması kullan:");
        ModeZExc.Checked += ModeZMode_Changed;
        ModeZSkip = new TextBox();

        OverwriteBox = new ComboBox();
        Fill(OverwriteBox, ("Ask", "Sor"), ("Overwrite", "Üzerine yaz"), ("Skip", "Atla"), ("Resume", "Sürdür"), ("Rename", "Yeniden adlandır"), ("OverwriteIfNewer", "Kaynak yeniyse üzerine yaz"), ("Smart", "Akıllı (aşağıdaki kurallar)"));
        FolderRuleBox = new ComboBox();
        Fill(FolderRuleBox, ("Merge", "Birleştir"), ("Skip", "Atla"), ("Rename", "Yeniden adlandır"));
        ZeroByte = Check("Hedef 0 bayt ise sormadan üzerine yaz");
        PromptTimeout = new TextBox();
        PromptTimeoutRule = new ComboBox();
        Fill(PromptTimeoutRule, ("Overwrite", "Üzerine yaz"), ("Skip", "Atla"), ("Resume", "Sürdür"), ("Rename", "Yeniden adlandır"), ("OverwriteIfNewer", "Kaynak yeniyse üzerine yaz"));
        SmDestSmaller = new ComboBox();
        SmSameSame = new ComboBox();
        SmSrcNewer = new ComboBox();
        SmDstNewer = new ComboBox();
        SmUnknown = new ComboBox();
        SmDiff = new ComboBox();

        RenameEnabled = Check("Yeniden adlandırma kurallarını uygula");
        RenameRulesBox = new TextBox { AcceptsReturn = true, MinHeight = 60 };
        RenameTry = new TextBox();
        RenameTry.TextChanged += RenameTry_Changed;
        RenameTryOut = new TextBlock();

        AsciiList = new TextBox { TextWrapping = TextWrapping.Wrap };

        AfterAll = new ComboBox();
        Fill(AfterAll, ("None", "Hiçbir şey yapma"), ("Notify", "Bildir"), ("Sleep", "Uyku"), ("Hibernate", "Hazırda beklet"), ("Shutdown", "Bilgisayarı kapat"), ("ExitApp", "obnoTra'dan çık"));
        AutoRemove = new TextBox();

        DblClick = new ComboBox();
        Fill(DblClick, ("Open", "Aç"), ("Transfer", "Aktar"), ("Preview", "Önizle"));
        QueueAdd = new ComboBox();
        Fill(QueueAdd, ("Start", "Hemen başlat"), ("Paused", "Duraklatılmış ekle"));
        DragConfirm = Check("Sürükle-bırakta onay iste");
        StartPwd = Check("Bağlanınca sunucunun başlangıç klasörünü aç (PWD)");

        LinkDetect = Radio("Sunucuya sorarak belirle");
        LinkExt = Radio("Uzantıya göre (uzantılı ad dosyadır)");
        LinkFile = Radio("Her zaman dosya");
        LinkFolder = Radio("Her zaman klasör");

        TolHidden = Check("Uzak gizli dosyaları göster (LIST -a)");
        TolForceList = Check("MLSD yerine her zaman LIST kullan");
        TolNlst = Check("Listeleme için NLST kullan");
        DefParent = new ComboBox();
        Fill(DefParent, ("Logical", "Mantıksal"), ("Physical", "Fiziksel"));
        TolDataTimeout = new TextBox();

        ThemeBox = new ComboBox();
        IconSetBox = new ComboBox();
        ShowRoomTitles = Check("Menülerde oda başlıklarını göster");
        PaneFont = new ComboBox { IsEditable = true };
        PaneFontSize = new TextBox();
        PanePreview = new TextBlock { Text = L10n.T("Örnek: rapor-2024.pdf   1,2 MB   dosya10.txt"), Margin = new Thickness(0, 4, 0, 4) };
        NaturalSort = Check("Doğal sıralama (dosya2, dosya10 önünde)");
        SizeFormatBox = new ComboBox();
        Fill(SizeFormatBox, ("Adaptive", "Uyarlanır (KB, MB, GB)"), ("Kilobytes", "Kilobayt"), ("Bytes", "Bayt"));
        QuickBarBox = Check("Hızlı bağlantı çubuğunu göster");
        TbSiteMgr = Check("Araç çubuğunda Site Yöneticisi düğmesi");
        TbDisconnect = Check("Araç çubuğunda Bağlantıyı kes düğmesi");
        TbHome = Check("Panelde Giriş klasörü düğmesi");
        TbUp = Check("Panelde Üst klasör düğmesi");
        TbRefresh = Check("Panelde Yenile düğmesi");
        TbNewFolder = Check("Panelde Yeni klasör düğmesi");
        TbFilter = Check("Panelde Filtre düğmesi");
        TbBackFwd = Check("Panelde Geri/İleri düğmeleri");
        TbBig = Check("Büyük araç çubuğu simgeleri");
        GridLinesBox = Check("Kuyrukta ızgara çizgileri");

        LocalColList = new ListBox { Height = 140, ItemTemplate = ColumnTemplate() };
        LocalColList.PreviewKeyDown += ColList_KeyDown;
        RemoteColList = new ListBox { Height = 140, ItemTemplate = ColumnTemplate() };
        RemoteColList.PreviewKeyDown += ColList_KeyDown;
        DateFormatBox = new ComboBox();
        Fill(DateFormatBox, ("Default", "Sistem biçimi"), ("Tr", "Türkçe (gg.aa.yyyy)"), ("Iso", "ISO (yyyy-aa-gg)"));
        DateFormatBox.SelectionChanged += DateFormat_Changed;
        DateSample = new TextBlock();

        ShortcutSchemeBox = new ComboBox();
        Fill(ShortcutSchemeBox, ("Default", "Varsayılan"), ("Norton", "Norton Commander"));
        ShortcutSchemeBox.SelectionChanged += ShortcutScheme_Changed;
        ShortcutNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ShortcutList = new ItemsControl { ItemTemplate = ShortcutTemplate() };

        PrDelLocal = Check("Yerel dosya silmeden önce sor");
        PrDelRemote = Check("Sunucuda silmeden önce sor");
        PrQueueCancel = Check("Kuyruğu iptal etmeden önce sor");
        PrExit = Check("Aktarım sürerken çıkmadan önce sor");
        PrCloseTab = Check("Aktarım sürerken sekmeyi kapatmadan önce sor");
        PrErrors = Check("Hataları ileti kutusunda göster");
        PrWelcome = Check("Açılışta karşılama iletisini göster");

        PlaySounds = Check("Sesleri çal");
        SndConn = Check("Bağlanınca");
        SndConnFile = new TextBox { Name = "SndConnFile" };
        RegisterName(SndConnFile.Name, SndConnFile);
        SndDisc = Check("Bağlantı kesilince");
        SndDiscFile = new TextBox { Name = "SndDiscFile" };
        RegisterName(SndDiscFile.Name, SndDiscFile);
        SndDone = Check("Aktarım bitince");
        SndDoneFile = new TextBox { Name = "SndDoneFile" };
        RegisterName(SndDoneFile.Name, SndDoneFile);
        SndErr = Check("Aktarım hatasında");
        SndErrFile = new TextBox { Name = "SndErrFile" };
        RegisterName(SndErrFile.Name, SndErrFile);
        SndQueue = Check("Kuyruk bitince");
        SndQueueFile = new TextBox { Name = "SndQueueFile" };
        RegisterName(SndQueueFile.Name, SndQueueFile);

        UrlProtoBox = Check("ftp://, ftps:// ve sftp:// bağlantılarını obnoTra açsın");
        UrlProtoBox.Click += UrlProto_Click;
        UrlProtoStatus = new TextBlock();
        DragOutBox = Check("Dosyaları Gezgin'e sürükleyerek indir");
        DragStreamBox = Check("Sürüklenen dosyaları akış kipinde ver (geçici kopya yok)");
        DragStreamBox.Checked += DragStream_Changed;
        DragStreamBox.Unchecked += DragStream_Changed;
        DragStreamWarn = new TextBlock { Text = L10n.T("Akış kipinde dosya, bırakıldığı anda sunucudan okunur: büyük dosyalarda Gezgin beklerken yanıt vermeyebilir, bağlantı koparsa kopya yarım kalır."), TextWrapping = TextWrapping.Wrap };
        ExtList = new ListBox { Height = 120, DisplayMemberPath = nameof(ObnoTra.Models.ExternalCommand.Name) };
        ExtList.SelectionChanged += ExtList_Selected;
        ExtName = new TextBox();
        ExtName.TextChanged += ExtField_Changed;
        ExtProgram = new TextBox();
        ExtProgram.TextChanged += ExtField_Changed;
        ExtArgs = new TextBox();
        ExtArgs.TextChanged += ExtField_Changed;
        ExtWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ExtForm = new StackPanel();
        ExtForm.Children.Add(Field("Ad (menüde görünür)", ExtName));
        ExtForm.Children.Add(Field("Program", Browse(Btn("…", ExtBrowse_Click), ExtProgram)));
        ExtForm.Children.Add(Field("Bağımsız değişkenler (%1 = dosya)", ExtArgs));
        ExtForm.Children.Add(ExtWarn);

        EdInternal = Radio("Dahili düzenleyici");
        EdExternal = Radio("Harici program");
        EditorPath = new TextBox();
        AutoUpload = Check("Kaydedince otomatik yükle");
        EdFont = new ComboBox { IsEditable = true };
        EdFontSize = new TextBox();
        EdTab = new TextBox();
        EdWrap = Check("Satırları kaydır");
        EdSpaces = Check("Sekme yerine boşluk");
        EdLines = Check("Satır numaralarını göster");
        EdHighlight = Check("Geçerli satırı vurgula");
        EdMax = Check("Düzenleyiciyi büyütülmüş aç");
        EdTagTips = Check("Etiket ipuçlarını göster");
        EdScheme = new ComboBox();
        Fill(EdScheme, ("Auto", "Temaya göre"), ("Light", "Açık"), ("Dark", "Koyu"), ("Monokai", "Monokai"), ("Custom", "Özel"));
        EdScheme.SelectionChanged += EdScheme_Changed;
        EcBg = new TextBox();
        EcBg.TextChanged += EdColor_Changed;
        SwBg = Swatch();
        EcFg = new TextBox();
        EcFg.TextChanged += EdColor_Changed;
        SwFg = Swatch();
        EcComment = new TextBox();
        EcComment.TextChanged += EdColor_Changed;
        SwComment = Swatch();
        EcString = new TextBox();
        EcString.TextChanged += EdColor_Changed;
        SwString = Swatch();
        EcKeyword = new TextBox();
        EcKeyword.TextChanged += EdColor_Changed;
        SwKeyword = Swatch();
        EcTag = new TextBox();
        EcTag.TextChanged += EdColor_Changed;
        SwTag = Swatch();
        EcAttr = new TextBox();
        EcAttr.TextChanged += EdColor_Changed;
        SwAttr = Swatch();
        EcNumber = new TextBox();
        EcNumber.TextChanged += EdColor_Changed;
        SwNumber = Swatch();
        var colors = new StackPanel();
        colors.Children.Add(Field("Arka plan", Line(EcBg, SwBg)));
        colors.Children.Add(Field("Metin", Line(EcFg, SwFg)));
        colors.Children.Add(Field("Yorum", Line(EcComment, SwComment)));
        colors.Children.Add(Field("Dizgi", Line(EcString, SwString)));
        colors.Children.Add(Field("Anahtar sözcük", Line(EcKeyword, SwKeyword)));
        colors.Children.Add(Field("Etiket", Line(EcTag, SwTag)));
        colors.Children.Add(Field("Öznitelik", Line(EcAttr, SwAttr)));
        colors.Children.Add(Field("Sayı", Line(EcNumber, SwNumber)));
        EdCustomGrid = new Grid();
        EdCustomGrid.Children.Add(colors);
        SnippetDirBox = new TextBox();
        ViewerPath = new TextBox();

        PanelGenel = Page("Genel", "Genel", Field("Dil", LangBox), StartupSM, CheckUpdatesBox, Field("Güncelleme kanalı", UpdateChannelBox),
            Field("Başlangıç klasörü", Browse(Btn("…", BrowseLocal_Click), LocalPath)), ShowHidden,
            Field("Veri klasörü", DataDirText), Line(Btn("Veri klasörünü aç", OpenDataDir_Click)),
            Heading("Ayarları yedekle"),
            Line(Btn("Dışa aktar…", ExportSettings_Click), Btn("İçe aktar…", ImportSettings_Click)));
        PanelGuvenlik = Page("Guvenlik", "Güvenlik", Heading("Ana parola"), MasterStatus, Line(MasterBtn),
            Field("Boşta kilitle (dakika, 0 = kapalı)", MasterIdle), Field("Klasör bağlantısı (symlink) koruması", LinkGuardBox));
        PanelGuvenilen = Page("Guvenilen", "Güvenilen sunucular", Heading("Bilinen SSH sunucu anahtarları"),
            HostKeyList, Line(Btn("Kaldır", HostKeyRemove_Click), Btn("Tümünü temizle", HostKeyClear_Click)),
            Heading("Güvenilen TLS sertifikaları"),
            CertList, Line(Btn("Kaldır", CertRemove_Click), Btn("Tümünü temizle", CertClear_Click)),
            Heading("SSH sertifika yetkilileri"),
            CaList, CaScopeWarn, Line(Btn("Ekle…", CaAdd_Click), Btn("known_hosts'tan al…", CaImport_Click), Btn("Kaldır", CaRemove_Click)),
            Heading("İptal edilen anahtarlar (SHA256)"),
            RevokedList, Line(Btn("Ekle…", RevokedAdd_Click), Btn("Kaldır", RevokedRemove_Click)));
        PanelSsh = Page("Ssh", "SSH", SshAskFirst, SshComp, Field("Genel özel anahtar", Browse(Btn("…", BrowseDefaultKey_Click), DefaultKey)),
            Field("SSH günlük ayrıntısı", SshLog),
            Heading("Algoritma sırası (boş = kitaplık varsayılanı)"),
            Field("Şifreler", SshCiphers), Field("MAC'ler", SshMacs), Field("Anahtar değişimi", SshKex),
            Line(Btn("Varsayılanlar", SshDefaults_Click), Btn("Temizle", SshClear_Click)));
        PanelTls = Page("Tls", "TLS sertifikaları", Heading("Genel istemci sertifikası"),
            Field("Sertifika dosyası (PFX)", Browse(Btn("…", BrowseGlobalCert_Click), GlobalCertFile)), Field("Sertifika parolası", GlobalCertPass),
            Heading("İstemci sertifikası üret"),
            Field("Ad (CN)", CertCn), Field("Özel anahtar parolası", CertPass),
            Field("Klasör", Browse(Btn("…", BrowseCertDir_Click), CertDir)), Line(Btn("Üret", CertCreate_Click)), CertResult);
        PanelGunlukler = Page("Gunlukler", "Günlükler", LogShowCommands, LogRawListing, LogTimestamps, Field("En çok satır", LogMaxLines),
            Heading("Renkler"),
            Field("Komut", Line(LogColorCommand, SwCommand)), Field("Sunucu yanıtı", Line(LogColorResponse, SwResponse)),
            Field("Uyarı", Line(LogColorWarn, SwWarn)), Field("Hata", Line(LogColorError, SwError)),
            Field("Bilgi (boş = tema rengi)", Line(LogColorInfo, SwInfo)), Line(Btn("Varsayılan renkler", LogColorsDefault_Click)),
            Field("Yazı tipi (boş = arayüz yazı tipi)", LogFont), Field("Yazı boyutu", LogFontSize),
            Heading("Önizleme"), LogPreview);
        PanelGunlukDosyalari = Page("GunlukDosyalari", "Günlük dosyaları", LogToFile, Line(Btn("Günlük klasörünü aç", OpenLogDir_Click)),
            Field("Klasör (boş = varsayılan)", Browse(Btn("…", BrowseLogDir_Click), LogFileDir)), Field("Saklama süresi (gün)", LogKeepDays));
        PanelBaglanti = Page("Baglanti", "Bağlantı", Field("Eşzamanlı aktarım (toplam)", GlobalMax), Field("Eşzamanlı aktarım (site başına)", PerSiteMax),
            Field("Bağlantı zaman aşımı (sn)", Timeout), Field("Bağlanma denemesi", Retries),
            Field("Aktarım yeniden denemesi", TransferRetries), Field("Denemeler arası bekleme (sn)", RetryDelay),
            Heading("FTP"),
            Field("Veri bağlantısı", DefDataConn), DefActiveWarn, Field("Adres ailesi", DefAddr), Field("Anonim giriş e-postası", AnonEmail),
            SendFeat, SendQuit, AutoReconnect);
        PanelBantGenisligi = Page("BantGenisligi", "Bant genişliği", Field("İndirme sınırı (KB/sn, 0 = sınırsız)", DownLimit),
            Field("Yükleme sınırı (KB/sn, 0 = sınırsız)", UpLimit), SchedEnabled,
            Field("Saat aralığı (başlangıç – bitiş, SS:dd)", Line(SchedFrom, SchedTo)),
            Field("Aralıkta indirme – yükleme (KB/sn)", Line(SchedDown, SchedUp)));
        PanelProxy = Page("Proxy", "Proxy", Field("Proxy türü", ProxyType), Field("Sunucu", ProxyHost), Field("Port", ProxyPort),
            Field("Kullanıcı", ProxyUser), Field("Parola", ProxyPass), ProxySysInfo);
        PanelCanliTutma = Page("CanliTutma", "Canlı tutma", Field("Canlı tutma aralığı (sn, 0 = kapalı)", KeepAlive),
            Field("En uzun boşta kalma (dakika, 0 = sınırsız)", KeepAliveMax),
            Field("Rastgele aralık, en az (sn)", KeepAliveMin), Field("Rastgele aralık, en çok (sn)", KeepAliveMaxSec),
            Field("Gönderilecek komutlar (; ile ayrılır)", KeepAliveCmds), KeepAliveLog);
        PanelEtkinKip = Page("EtkinKip", "Etkin kip", Field("Port aralığı, en az (0 = herhangi)", ActiveMin), Field("Port aralığı, en çok", ActiveMax),
            Field("Dış IP adresi (boş = otomatik)", ActiveIp), UpnpBox, Field("UPnP kira süresi (sn)", UpnpLease),
            Line(Btn("Yönlendiriciyi sına", UpnpTest_Click)), UpnpResult);
        PanelPgp = Page("Pgp", "OpenPGP anahtarları", PgpList,
            Line(Btn("Üret…", PgpGenerate_Click), Btn("İçe aktar…", PgpImport_Click), Btn("Dışa aktar…", PgpExport_Click),
                Btn("Sil", PgpDelete_Click), Btn("Klasörü aç", PgpOpenDir_Click)),
            PgpStatus);
        PanelAktarim = Page("Aktarim", "Aktarım", Field("Arabellek (KB)", BufferKB), Field("Sürdürme toleransı (bayt)", ToleranceBytes),
            Field("Varsayılan aktarım türü", DefTransfer), PreserveTs, PreserveUpTs, SafeUploadBox, SafeUploadFtpBox,
            Heading("Yükleme izinleri"),
            Field("Dosya izni (ör. 644, boş = sunucuya bırak)", DefFilePermBox), Field("Klasör izni (ör. 755, boş = sunucuya bırak)", DefDirPermBox),
            IgnorePermErrBox, DefPermWarn, Field("Yüklenen adların harfleri", UploadCaseBox),
            Heading("Aktarım ön ayarları"), Line(PresetsBtn), PresetsInfo,
            Heading("Sunucu klasörleri"),
            Field("Liste önbelleği", DefNavCacheBox), RecycleDefBox, RecycleOverwriteDefBox,
            Field("Çöp klasörü", RecycleDirDefBox), Field("Çöpte saklama (gün, boş = süresiz)", RecycleDaysDefBox),
            Heading("Klasör izleme"),
            WatchSubdirsBox, WatchDeletesBox, Field("İlk eşitleme", WatchInitialBox), Field("Taşma eşiği (değişiklik sayısı)", WatchFloodBox),
            Heading("Dosya filtresi"),
            UseExclude, Field("Hariç maskeler (; ile, re: ile düzenli ifade)", ExcludeMasks), ExcludeUnicodeNote,
            Field("Dahil maskeler (boş = hepsi)", IncludeMasks), FilterMaskErr, FilterCaseBox, FilterFoldersBox,
            Line(Btn("Ayrıntılı filtre…", FilterDetail_Click)),
            Heading("Hızlandırma"), Accelerate, Field("Parça sayısı (2–8)", AccelSegments), Field("En küçük dosya (MB)", AccelMinMB),
            Heading("MODE Z sıkıştırması"),
            ModeZInc, ModeZIncBox, ModeZExc, ModeZSkip);
        PanelUzerineYazma = Page("UzerineYazma", "Üzerine yazma", Field("Dosya varsa", OverwriteBox), Field("Klasör varsa", FolderRuleBox), ZeroByte,
            Field("Soru zaman aşımı (sn, 0 = bekle)", PromptTimeout), Field("Zaman aşımında", PromptTimeoutRule),
            Heading("Akıllı kurallar"),
            Field("Hedef daha küçük", SmDestSmaller), Field("Aynı boyut, aynı tarih", SmSameSame), Field("Aynı boyut, kaynak daha yeni", SmSrcNewer),
            Field("Aynı boyut, hedef daha yeni", SmDstNewer), Field("Aynı boyut, tarih bilinmiyor", SmUnknown), Field("Boyut farklı", SmDiff));
        PanelYenidenAd = Page("YenidenAd", "Yeniden adlandırma", RenameEnabled, Field("Kurallar (satır başına bir kural)", RenameRulesBox),
            Field("Dene: dosya adı", RenameTry), Field("Sonuç", RenameTryOut));
        PanelAsciiTurleri = Page("AsciiTurleri", "ASCII türleri", Field("ASCII kipinde aktarılan uzantılar (; ile)", AsciiList),
            Line(Btn("Varsayılanlar", AsciiDefault_Click), Btn("Temizle", AsciiClear_Click)));
        PanelOlaylar = Page("Olaylar", "Olaylar", Field("Tüm aktarımlar bitince", AfterAll),
            Field("Bitenleri kuyruktan kaldır (sn, 0 = kaldırma)", AutoRemove));
        PanelGezinme = Page("Gezinme", "Gezinme", Field("Çift tıklayınca", DblClick), Field("Kuyruğa eklenen aktarım", QueueAdd), DragConfirm, StartPwd);
        PanelBaglantilar = Page("Baglantilar", "Sembolik bağlantılar",
            new TextBlock { Text = L10n.T("Sunucudaki bir sembolik bağlantı dosya mı, klasör mü sayılsın:"), TextWrapping = TextWrapping.Wrap },
            LinkDetect, LinkExt, LinkFile, LinkFolder);
        PanelTolerans = Page("Tolerans", "Liste toleransı", TolHidden, TolForceList, TolNlst, Field("Üst klasöre çıkış", DefParent),
            Field("Veri bağlantısı zaman aşımı (sn)", TolDataTimeout));
        PanelGorunum = Page("Gorunum", "Görünüm", Field("Tema", ThemeBox), Field("Simge takımı", IconSetBox), ShowRoomTitles,
            Field("Panel yazı tipi (boş = sistem)", PaneFont), Field("Panel yazı boyutu", PaneFontSize), PanePreview, NaturalSort,
            Field("Boyut biçimi", SizeFormatBox),
            Heading("Araç çubukları"),
            QuickBarBox, TbSiteMgr, TbDisconnect, TbHome, TbUp, TbRefresh, TbNewFolder, TbFilter,
            TbBackFwd, TbBig, GridLinesBox);
        PanelListeleme = Page("Listeleme", "Listeleme", Heading("Yerel panel sütunları (Boşluk: göster/gizle)"),
            Line(Btn("Yukarı", ColUp_Click, "Local"), Btn("Aşağı", ColDown_Click, "Local")), LocalColList,
            Heading("Uzak panel sütunları (Boşluk: göster/gizle)"),
            Line(Btn("Yukarı", ColUp_Click, "Remote"), Btn("Aşağı", ColDown_Click, "Remote")), RemoteColList,
            Line(Btn("Varsayılan sütunlar", ColsDefault_Click)), Field("Tarih-saat biçimi", DateFormatBox), DateSample);
        PanelKisayollar = Page("Kisayollar", "Klavye kısayolları", Field("Kısayol şeması", ShortcutSchemeBox), ShortcutNote, ShortcutList,
            Line(Btn("Tümünü şemaya döndür", ShortcutResetAll_Click)));
        PanelIstemler = Page("Istemler", "İstemler", PrDelLocal, PrDelRemote, PrQueueCancel, PrExit, PrCloseTab, PrErrors, PrWelcome);
        PanelSesler = Page("Sesler", "Sesler", PlaySounds,
            Heading("Olay sesleri (boş = sistem sesi)"),
            Line(SndConn, SndConnFile, Btn("…", SndBrowse_Click, "SndConnFile"), Btn("▶", SndPlay_Click, "SndConnFile")),
            Line(SndDisc, SndDiscFile, Btn("…", SndBrowse_Click, "SndDiscFile"), Btn("▶", SndPlay_Click, "SndDiscFile")),
            Line(SndDone, SndDoneFile, Btn("…", SndBrowse_Click, "SndDoneFile"), Btn("▶", SndPlay_Click, "SndDoneFile")),
            Line(SndErr, SndErrFile, Btn("…", SndBrowse_Click, "SndErrFile"), Btn("▶", SndPlay_Click, "SndErrFile")),
            Line(SndQueue, SndQueueFile, Btn("…", SndBrowse_Click, "SndQueueFile"), Btn("▶", SndPlay_Click, "SndQueueFile")));
        foreach (var snd in new[] { SndConn, SndDisc, SndDone, SndErr, SndQueue }) snd.MinWidth = 160;
        PanelWindows = Page("Windows", "Windows bütünleşmesi", Heading("Bağlantı protokolleri"), UrlProtoBox, UrlProtoStatus,
            Heading("Sürükle-bırak"), DragOutBox, DragStreamBox, DragStreamWarn,
            Heading("Dış program komutları"),
            Line(Btn("Ekle", ExtAdd_Click), Btn("Kaldır", ExtRemove_Click)), ExtList, ExtForm);
        PanelDuzenleyici = Page("Duzenleyici", "Düzenleyici", EdInternal, EdExternal,
            Field("Harici düzenleyici", Browse(Btn("…", BrowseEditor_Click), EditorPath)), AutoUpload,
            Field("Yazı tipi", EdFont), Field("Yazı boyutu", EdFontSize), Field("Sekme genişliği", EdTab),
            EdWrap, EdSpaces, EdLines, EdHighlight, EdMax, EdTagTips, Field("Renk şeması", EdScheme), EdCustomGrid,
            Field("Kod parçacığı klasörü", Browse(Btn("…", BrowseSnippetDir_Click), SnippetDirBox)),
            Field("Yerel görüntüleyici", Browse(Btn("…", BrowseViewer_Click), ViewerPath)));

        // Two levels, as Search_Changed walks them; each tag names a page above ("Panel" + tag).
        // The main items' tags are the NavGlyphs keys, which the constructor gives an icon.
        Nav.Items.Add(NavItem("Genel", "Genel",
            NavItem("Istemler", "İstemler"), NavItem("Sesler", "Sesler"), NavItem("Gunlukler", "Günlükler"),
            NavItem("GunlukDosyalari", "Günlük dosyaları"), NavItem("Windows", "Windows bütünleşmesi")));
        Nav.Items.Add(NavItem("Baglanti", "Bağlantı",
            NavItem("BantGenisligi", "Bant genişliği"), NavItem("Proxy", "Proxy"), NavItem("CanliTutma", "Canlı tutma"),
            NavItem("EtkinKip", "Etkin kip")));
        Nav.Items.Add(NavItem("Guvenlik", "Güvenlik",
            NavItem("Guvenilen", "Güvenilen sunucular"), NavItem("Ssh", "SSH"), NavItem("Tls", "TLS sertifikaları"),
            NavItem("Pgp", "OpenPGP anahtarları")));
        Nav.Items.Add(NavItem("Aktarim", "Aktarım",
            NavItem("UzerineYazma", "Üzerine yazma"), NavItem("YenidenAd", "Yeniden adlandırma"),
            NavItem("AsciiTurleri", "ASCII türleri"), NavItem("Olaylar", "Olaylar")));
        Nav.Items.Add(NavItem("Gezinme", "Gezinme",
            NavItem("Baglantilar", "Sembolik bağlantılar"), NavItem("Tolerans", "Liste toleransı")));
        Nav.Items.Add(NavItem("Gorunum", "Görünüm",
            NavItem("Listeleme", "Listeleme"), NavItem("Kisayollar", "Klavye kısayolları")));
        Nav.Items.Add(NavItem("Duzenleyici", "Düzenleyici"));
        ((TreeViewItem)Nav.Items[0]).IsSelected = true;

        var search = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        search.Children.Add(SearchBox);
        search.Children.Add(SearchHint);
        var left = new DockPanel { Width = 220, Margin = new Thickness(8) };
        DockPanel.SetDock(search, Dock.Top);
        left.Children.Add(search);
        left.Children.Add(Nav);

        var footer = new DockPanel { Margin = new Thickness(8) };
        var defaultsBtn = Btn("Varsayılanlar", Defaults_Click);
        var okBtn = Btn("Tamam", Ok_Click);
        var applyBtn = Btn("Uygula", Apply_Click);
        DockPanel.SetDock(defaultsBtn, Dock.Left);
        DockPanel.SetDock(applyBtn, Dock.Right);
        DockPanel.SetDock(okBtn, Dock.Right);
        footer.Children.Add(defaultsBtn);
        footer.Children.Add(applyBtn);
        footer.Children.Add(okBtn);
        footer.Children.Add(FooterInfo);
        if (TryFindResource("PrimaryButton") is Style primary) okBtn.Style = primary;

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(footer);
        root.Children.Add(left);
        root.Children.Add(new ScrollViewer { Content = Pages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>
    /// One shortcut row (ShortcutRow): group, command, the gesture box and its two buttons. The
    /// box is read-only and tagged "gesture", so Window_PreviewKeyDown lets its keys through to
    /// Gesture_PreviewKeyDown, which records them; RowOf finds the row from the DataContext.
    /// </summary>
    private DataTemplate ShortcutTemplate()
    {
        // Every item gets its own horizontal StackPanel, so the fixed widths below are what line
        // up the columns across rows.
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        row.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        var group = new FrameworkElementFactory(typeof(TextBlock));
        group.SetBinding(TextBlock.TextProperty, new Binding(nameof(ShortcutRow.Group)));
        // The widths 110, 240 and 150 are fixed because the rows share no grid. The columns line
        // up only as long as these values stay the same for every row.
        group.SetValue(FrameworkElement.WidthProperty, 110.0);
        group.SetValue(UIElement.OpacityProperty, 0.7);
        group.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(group);
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(ShortcutRow.Title)));
        title.SetValue(FrameworkElement.WidthProperty, 240.0);
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(title);
        var box = new FrameworkElementFactory(typeof(TextBox));
        // The binding is OneWay because the box is read-only; a gesture changes through the row
        // object, not by typing into the box.
        box.SetBinding(TextBox.TextProperty, new Binding(nameof(ShortcutRow.Gesture)) { Mode = BindingMode.OneWay });
        box.SetValue(FrameworkElement.TagProperty, "gesture");
        box.SetValue(TextBoxBase.IsReadOnlyProperty, true);
        box.SetValue(FrameworkElement.WidthProperty, 150.0);
        box.SetValue(FrameworkElement.ToolTipProperty, L10n.T("Kısayolu atamak için tuşlara basın; Esc vazgeçer."));
        // The handler is added to each generated box. It runs in the tunnelling phase, before the
        // TextBox handles the key itself.
        box.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(Gesture_PreviewKeyDown));
        row.AppendChild(box);
        var reset = new FrameworkElementFactory(typeof(Button));
        reset.SetValue(ContentControl.ContentProperty, L10n.T("Şemadaki"));
        // The tooltip shows the scheme's own gesture. The reset button is enabled only while the
        // row's IsCustom is true.
        reset.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(ShortcutRow.SchemeGesture)));
        reset.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ShortcutRow.IsCustom)));
        reset.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
        reset.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ShortcutReset_Click));
        row.AppendChild(reset);
        var clear = new FrameworkElementFactory(typeof(Button));
        clear.SetValue(ContentControl.ContentProperty, L10n.T("Temizle"));
        // Clear is enabled only while the row has a gesture, so an empty row cannot be cleared
        // again.
        clear.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ShortcutRow.HasGesture)));
        clear.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 0));
        clear.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ShortcutClear_Click));
        row.AppendChild(clear);
        // The template is typed to ShortcutRow, so the bindings above resolve against each
        // ShortcutRow item.
        return new DataTemplate(typeof(ShortcutRow)) { VisualTree = row };
    }

    /// <summary>
    /// One column row (ColItem): a check box for Visible, disabled where CanToggle is false (the
    /// Name column), and the title beside it, so a click on the title still selects the row for
    /// the Up/Down buttons.
    /// </summary>
    private static DataTemplate ColumnTemplate()
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        var visible = new FrameworkElementFactory(typeof(CheckBox));
        // The binding is TwoWay, so ticking or unticking the box writes straight back to the
        // item's Visible value, with no click handler.
        visible.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(ColItem.Visible)) { Mode = BindingMode.TwoWay });
        // The binding is OneWay because CanToggle is only read here; a column whose CanToggle is
        // false keeps its current Visible value.
        visible.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(ColItem.CanToggle)) { Mode = BindingMode.OneWay });
        visible.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(visible);
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new Binding(nameof(ColItem.Title)));
        // The 6-pixel left margin spaces the title from the check box. The title is a plain
        // TextBlock, so a click on it selects the list row instead of toggling the box.
        title.SetValue(FrameworkElement.MarginProperty, new Thickness(6, 0, 0, 0));
        row.AppendChild(title);
        // The template is typed to ColItem. The method is static and used by both column lists,
        // and each list gets its own template instance.
        return new DataTemplate(typeof(ColItem)) { VisualTree = row };
    }
}
