using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObnoTra.Views;

public partial class GlobalOptionsWindow : Window
{
    /// <summary>
    /// These fields are null until InitializeComponent runs, which creates and assigns every one.
    /// </summary>
    internal TextBlock FooterInfo;
    internal TextBox SearchBox;
    internal TextBlock SearchHint;
    internal TreeView Nav;
    internal Grid Pages;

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
    /// <summary>
    /// These lists have a fixed Height because the pages sit in a StackPanel inside a ScrollViewer,
    /// which allows unlimited height. Without it a list grows with its items and never scrolls on
    /// its own.
    /// </summary>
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
    /// <summary>
    /// TextChanged also fires when text is set from code. Each swatch is created right after its
    /// box, so it exists before any text is set.
    /// </summary>
    internal TextBox LogColorCommand, LogColorResponse, LogColorWarn, LogColorError, LogColorInfo;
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
    /// Neither button sets a GroupName, so WPF groups them by their shared parent. The same holds
    /// for EdInternal/EdExternal and the four Link buttons. Moving one into another container ends
    /// the exclusivity.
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
    internal TextBox SndConnFile, SndDiscFile, SndDoneFile, SndErrFile, SndQueueFile;

    internal StackPanel PanelWindows;
    /// <summary>
    /// This is wired to Click rather than Checked, so setting IsChecked from code does not run
    /// UrlProto_Click.
    /// </summary>
    internal CheckBox UrlProtoBox;
    internal TextBlock UrlProtoStatus;
    internal CheckBox DragOutBox, DragStreamBox;
    internal TextBlock DragStreamWarn;
    internal ListBox ExtList;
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
    internal Grid EdCustomGrid;
    internal TextBox EcBg, EcFg, EcComment, EcString, EcKeyword, EcTag, EcAttr, EcNumber;
    internal Border SwBg, SwFg, SwComment, SwString, SwKeyword, SwTag, SwAttr, SwNumber;
    internal TextBox SnippetDirBox, ViewerPath;

    /// <summary>
    /// Builds the whole dialog in code. Pages must exist before the first Page call, since Page
    /// adds to it. In a DockPanel the last child added fills the remaining space, so the text box
    /// in Browse, FooterInfo in the footer and the scrolling page area in the root are added last.
    /// Apply is docked right before OK, so it sits at the far right. A horizontal StackPanel sizes
    /// a text box to its content, so Line sets MinWidth to keep empty boxes visible. Every page
    /// lands in the one cell of Pages, so pages overlap unless all but one are hidden. SearchHint
    /// is added after SearchBox so it draws over the box, and it ignores hits so clicks still reach
    /// the box.
    /// </summary>
    private void InitializeComponent()
    {
        PreviewKeyDown += Window_PreviewKeyDown;

        Button Btn(string text, RoutedEventHandler click)
        {
            var b = new Button { Content = text, Margin = new Thickness(2), Padding = new Thickness(8, 2, 8, 2) };
            b.Click += click;
            return b;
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
        StackPanel Page(params UIElement[] items)
        {
            var page = new StackPanel { Margin = new Thickness(12) };
            foreach (var item in items) page.Children.Add(item);
            Pages.Children.Add(page);
            return page;
        }
        Border Swatch() => new Border { Width = 16, Height = 16, Margin = new Thickness(4, 0, 0, 0), BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray };

        FooterInfo = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        SearchBox = new TextBox();
        SearchBox.TextChanged += Search_Changed;
        SearchHint = new TextBlock { IsHitTestVisible = false, Margin = new Thickness(4, 2, 0, 0), Opacity = 0.6 };
        Nav = new TreeView();
        Nav.SelectedItemChanged += Nav_Changed;
        Pages = new Grid();

        LangBox = new ComboBox();
        StartupSM = new CheckBox();
        CheckUpdatesBox = new CheckBox();
        UpdateChannelBox = new ComboBox();
        LocalPath = new TextBox();
        ShowHidden = new CheckBox();
        DataDirText = new TextBox { IsReadOnly = true };

        MasterStatus = new TextBlock();
        MasterBtn = Btn("…", Master_Click);
        MasterIdle = new TextBox();
        LinkGuardBox = new ComboBox();

        HostKeyList = new ListView { Height = 120 };
        CertList = new ListView { Height = 120 };
        CaList = new ListView { Height = 120 };
        CaScopeWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RevokedList = new ListView { Height = 120 };

        SshAskFirst = new CheckBox();
        SshComp = new CheckBox();
        DefaultKey = new TextBox();
        SshLog = new ComboBox();
        SshCiphers = new TextBox();
        SshMacs = new TextBox();
        SshKex = new TextBox();

        GlobalCertFile = new TextBox();
        GlobalCertPass = new PasswordBox();
        CertCn = new TextBox();
        CertPass = new PasswordBox();
        CertDir = new TextBox();
        CertResult = new TextBlock { TextWrapping = TextWrapping.Wrap };

        LogShowCommands = new CheckBox();
        LogRawListing = new CheckBox();
        LogTimestamps = new CheckBox();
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
        LogFont = new ComboBox();
        LogFontSize = new TextBox();
        LogPreview = new TextBlock();

        LogToFile = new CheckBox();
        LogFileDir = new TextBox();
        LogKeepDays = new TextBox();

        GlobalMax = new TextBox();
        PerSiteMax = new TextBox();
        Timeout = new TextBox();
        Retries = new TextBox();
        TransferRetries = new TextBox();
        RetryDelay = new TextBox();
        DefDataConn = new ComboBox();
        DefDataConn.SelectionChanged += DefDataConn_Changed;
        DefActiveWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DefAddr = new ComboBox();
        AnonEmail = new TextBox();
        SendFeat = new CheckBox();
        SendQuit = new CheckBox();
        AutoReconnect = new CheckBox();

        DownLimit = new TextBox();
        UpLimit = new TextBox();
        SchedEnabled = new CheckBox();
        SchedFrom = new TextBox();
        SchedTo = new TextBox();
        SchedDown = new TextBox();
        SchedUp = new TextBox();

        ProxyType = new ComboBox();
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
        KeepAliveLog = new CheckBox();

        ActiveMin = new TextBox();
        ActiveMax = new TextBox();
        ActiveIp = new TextBox();
        UpnpBox = new CheckBox();
        UpnpLease = new TextBox();
        UpnpResult = new TextBlock { TextWrapping = TextWrapping.Wrap };

        PgpList = new ListView { Height = 120 };
        PgpStatus = new TextBlock { TextWrapping = TextWrapping.Wrap };

        BufferKB = new TextBox();
        ToleranceBytes = new TextBox();
        DefTransfer = new ComboBox();
        PreserveTs = new CheckBox();
        PreserveUpTs = new CheckBox();
        SafeUploadBox = new CheckBox();
        SafeUploadFtpBox = new CheckBox();
        DefFilePermBox = new TextBox();
        DefFilePermBox.TextChanged += DefPerm_Changed;
        DefDirPermBox = new TextBox();
        DefDirPermBox.TextChanged += DefPerm_Changed;
        IgnorePermErrBox = new CheckBox();
        DefPermWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        UploadCaseBox = new ComboBox();
        PresetsBtn = Btn("…", Presets_Click);
        PresetsInfo = new TextBlock { TextWrapping = TextWrapping.Wrap };
        DefNavCacheBox = new ComboBox();
        RecycleDefBox = new CheckBox();
        RecycleOverwriteDefBox = new CheckBox();
        RecycleDirDefBox = new TextBox();
        RecycleDaysDefBox = new TextBox();
        WatchSubdirsBox = new CheckBox();
        WatchDeletesBox = new CheckBox();
        WatchInitialBox = new ComboBox();
        WatchFloodBox = new TextBox();
        UseExclude = new CheckBox();
        ExcludeMasks = new TextBox();
        ExcludeUnicodeNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        IncludeMasks = new TextBox();
        IncludeMasks.TextChanged += FilterMasks_Changed;
        FilterMaskErr = new TextBlock { TextWrapping = TextWrapping.Wrap };
        FilterCaseBox = new CheckBox();
        FilterCaseBox.Checked += FilterMasks_Toggled;
        FilterCaseBox.Unchecked += FilterMasks_Toggled;
        FilterFoldersBox = new CheckBox();
        Accelerate = new CheckBox();
        AccelSegments = new TextBox();
        AccelMinMB = new TextBox();
        ModeZInc = new RadioButton();
        ModeZInc.Checked += ModeZMode_Changed;
        ModeZIncBox = new TextBox();
        ModeZExc = new RadioButton();
        ModeZExc.Checked += ModeZMode_Changed;
        ModeZSkip = new TextBox();

        OverwriteBox = new ComboBox();
        FolderRuleBox = new ComboBox();
        ZeroByte = new CheckBox();
        PromptTimeout = new TextBox();
        PromptTimeoutRule = new ComboBox();
        SmDestSmaller = new ComboBox();
        SmSameSame = new ComboBox();
        SmSrcNewer = new ComboBox();
        SmDstNewer = new ComboBox();
        SmUnknown = new ComboBox();
        SmDiff = new ComboBox();

        RenameEnabled = new CheckBox();
        RenameRulesBox = new TextBox { AcceptsReturn = true, MinHeight = 60 };
        RenameTry = new TextBox();
        RenameTry.TextChanged += RenameTry_Changed;
        RenameTryOut = new TextBlock();

        AsciiList = new TextBox { TextWrapping = TextWrapping.Wrap };

        AfterAll = new ComboBox();
        AutoRemove = new TextBox();

        DblClick = new ComboBox();
        QueueAdd = new ComboBox();
        DragConfirm = new CheckBox();
        StartPwd = new CheckBox();

        LinkDetect = new RadioButton();
        LinkExt = new RadioButton();
        LinkFile = new RadioButton();
        LinkFolder = new RadioButton();

        TolHidden = new CheckBox();
        TolForceList = new CheckBox();
        TolNlst = new CheckBox();
        DefParent = new ComboBox();
        TolDataTimeout = new TextBox();

        ThemeBox = new ComboBox();
        IconSetBox = new ComboBox();
        ShowRoomTitles = new CheckBox();
        PaneFont = new ComboBox();
        PaneFontSize = new TextBox();
        PanePreview = new TextBlock();
        NaturalSort = new CheckBox();
        SizeFormatBox = new ComboBox();
        QuickBarBox = new CheckBox();
        TbSiteMgr = new CheckBox();
        TbDisconnect = new CheckBox();
        TbHome = new CheckBox();
        TbUp = new CheckBox();
        TbRefresh = new CheckBox();
        TbNewFolder = new CheckBox();
        TbFilter = new CheckBox();
        TbBackFwd = new CheckBox();
        TbBig = new CheckBox();
        GridLinesBox = new CheckBox();

        LocalColList = new ListBox { Height = 140 };
        LocalColList.PreviewKeyDown += ColList_KeyDown;
        RemoteColList = new ListBox { Height = 140 };
        RemoteColList.PreviewKeyDown += ColList_KeyDown;
        DateFormatBox = new ComboBox();
        DateFormatBox.SelectionChanged += DateFormat_Changed;
        DateSample = new TextBlock();

        ShortcutSchemeBox = new ComboBox();
        ShortcutSchemeBox.SelectionChanged += ShortcutScheme_Changed;
        ShortcutNote = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ShortcutList = new ItemsControl();

        PrDelLocal = new CheckBox();
        PrDelRemote = new CheckBox();
        PrQueueCancel = new CheckBox();
        PrExit = new CheckBox();
        PrCloseTab = new CheckBox();
        PrErrors = new CheckBox();
        PrWelcome = new CheckBox();

        PlaySounds = new CheckBox();
        SndConn = new CheckBox();
        SndConnFile = new TextBox();
        SndDisc = new CheckBox();
        SndDiscFile = new TextBox();
        SndDone = new CheckBox();
        SndDoneFile = new TextBox();
        SndErr = new CheckBox();
        SndErrFile = new TextBox();
        SndQueue = new CheckBox();
        SndQueueFile = new TextBox();

        UrlProtoBox = new CheckBox();
        UrlProtoBox.Click += UrlProto_Click;
        UrlProtoStatus = new TextBlock();
        DragOutBox = new CheckBox();
        DragStreamBox = new CheckBox();
        DragStreamBox.Checked += DragStream_Changed;
        DragStreamBox.Unchecked += DragStream_Changed;
        DragStreamWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ExtList = new ListBox { Height = 120 };
        ExtList.SelectionChanged += ExtList_Selected;
        ExtName = new TextBox();
        ExtName.TextChanged += ExtField_Changed;
        ExtProgram = new TextBox();
        ExtProgram.TextChanged += ExtField_Changed;
        ExtArgs = new TextBox();
        ExtArgs.TextChanged += ExtField_Changed;
        ExtWarn = new TextBlock { TextWrapping = TextWrapping.Wrap };
        ExtForm = new StackPanel();
        ExtForm.Children.Add(ExtName);
        ExtForm.Children.Add(Browse(Btn("…", ExtBrowse_Click), ExtProgram));
        ExtForm.Children.Add(ExtArgs);
        ExtForm.Children.Add(ExtWarn);

        EdInternal = new RadioButton();
        EdExternal = new RadioButton();
        EditorPath = new TextBox();
        AutoUpload = new CheckBox();
        EdFont = new ComboBox();
        EdFontSize = new TextBox();
        EdTab = new TextBox();
        EdWrap = new CheckBox();
        EdSpaces = new CheckBox();
        EdLines = new CheckBox();
        EdHighlight = new CheckBox();
        EdMax = new CheckBox();
        EdTagTips = new CheckBox();
        EdScheme = new ComboBox();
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
        colors.Children.Add(Line(EcBg, SwBg));
        colors.Children.Add(Line(EcFg, SwFg));
        colors.Children.Add(Line(EcComment, SwComment));
        colors.Children.Add(Line(EcString, SwString));
        colors.Children.Add(Line(EcKeyword, SwKeyword));
        colors.Children.Add(Line(EcTag, SwTag));
        colors.Children.Add(Line(EcAttr, SwAttr));
        colors.Children.Add(Line(EcNumber, SwNumber));
        EdCustomGrid = new Grid();
        EdCustomGrid.Children.Add(colors);
        SnippetDirBox = new TextBox();
        ViewerPath = new TextBox();

        PanelGenel = Page(LangBox, StartupSM, CheckUpdatesBox, UpdateChannelBox,
            Browse(Btn("…", BrowseLocal_Click), LocalPath), ShowHidden,
            DataDirText, Line(Btn("Open", OpenDataDir_Click)),
            Line(Btn("Export…", ExportSettings_Click), Btn("Import…", ImportSettings_Click)));
        PanelGuvenlik = Page(MasterStatus, MasterBtn, MasterIdle, LinkGuardBox);
        PanelGuvenilen = Page(HostKeyList, Line(Btn("Remove", HostKeyRemove_Click), Btn("Clear", HostKeyClear_Click)),
            CertList, Line(Btn("Remove", CertRemove_Click), Btn("Clear", CertClear_Click)),
            CaList, CaScopeWarn, Line(Btn("Add…", CaAdd_Click), Btn("Import…", CaImport_Click), Btn("Remove", CaRemove_Click)),
            RevokedList, Line(Btn("Add…", RevokedAdd_Click), Btn("Remove", RevokedRemove_Click)));
        PanelSsh = Page(SshAskFirst, SshComp, Browse(Btn("…", BrowseDefaultKey_Click), DefaultKey), SshLog,
            SshCiphers, SshMacs, SshKex, Line(Btn("Defaults", SshDefaults_Click), Btn("Clear", SshClear_Click)));
        PanelTls = Page(Browse(Btn("…", BrowseGlobalCert_Click), GlobalCertFile), GlobalCertPass, CertCn, CertPass,
            Browse(Btn("…", BrowseCertDir_Click), CertDir), Line(Btn("Create", CertCreate_Click)), CertResult);
        PanelGunlukler = Page(LogShowCommands, LogRawListing, LogTimestamps, LogMaxLines,
            Line(LogColorCommand, SwCommand), Line(LogColorResponse, SwResponse), Line(LogColorWarn, SwWarn),
            Line(LogColorError, SwError), Line(LogColorInfo, SwInfo), Line(Btn("Defaults", LogColorsDefault_Click)),
            LogFont, LogFontSize, LogPreview);
        PanelGunlukDosyalari = Page(LogToFile, Line(Btn("Open", OpenLogDir_Click)),
            Browse(Btn("…", BrowseLogDir_Click), LogFileDir), LogKeepDays);
        PanelBaglanti = Page(GlobalMax, PerSiteMax, Timeout, Retries, TransferRetries, RetryDelay,
            DefDataConn, DefActiveWarn, DefAddr, AnonEmail, SendFeat, SendQuit, AutoReconnect);
        PanelBantGenisligi = Page(DownLimit, UpLimit, SchedEnabled, Line(SchedFrom, SchedTo), Line(SchedDown, SchedUp));
        PanelProxy = Page(ProxyType, ProxyHost, ProxyPort, ProxyUser, ProxyPass, ProxySysInfo);
        PanelCanliTutma = Page(KeepAlive, KeepAliveMax, KeepAliveMin, KeepAliveMaxSec, KeepAliveCmds, KeepAliveLog);
        PanelEtkinKip = Page(ActiveMin, ActiveMax, ActiveIp, UpnpBox, UpnpLease, Line(Btn("Test", UpnpTest_Click)), UpnpResult);
        PanelPgp = Page(PgpList,
            Line(Btn("Generate…", PgpGenerate_Click), Btn("Import…", PgpImport_Click), Btn("Export…", PgpExport_Click),
                Btn("Delete", PgpDelete_Click), Btn("Open", PgpOpenDir_Click)),
            PgpStatus);
        PanelAktarim = Page(BufferKB, ToleranceBytes, DefTransfer, PreserveTs, PreserveUpTs, SafeUploadBox, SafeUploadFtpBox,
            DefFilePermBox, DefDirPermBox, IgnorePermErrBox, DefPermWarn, UploadCaseBox, Line(PresetsBtn), PresetsInfo,
            DefNavCacheBox, RecycleDefBox, RecycleOverwriteDefBox, RecycleDirDefBox, RecycleDaysDefBox,
            WatchSubdirsBox, WatchDeletesBox, WatchInitialBox, WatchFloodBox,
            UseExclude, ExcludeMasks, ExcludeUnicodeNote, IncludeMasks, FilterMaskErr, FilterCaseBox, FilterFoldersBox,
            Line(Btn("…", FilterDetail_Click)), Accelerate, AccelSegments, AccelMinMB,
            ModeZInc, ModeZIncBox, ModeZExc, ModeZSkip);
        PanelUzerineYazma = Page(OverwriteBox, FolderRuleBox, ZeroByte, PromptTimeout, PromptTimeoutRule,
            SmDestSmaller, SmSameSame, SmSrcNewer, SmDstNewer, SmUnknown, SmDiff);
        PanelYenidenAd = Page(RenameEnabled, RenameRulesBox, RenameTry, RenameTryOut);
        PanelAsciiTurleri = Page(AsciiList, Line(Btn("Defaults", AsciiDefault_Click), Btn("Clear", AsciiClear_Click)));
        PanelOlaylar = Page(AfterAll, AutoRemove);
        PanelGezinme = Page(DblClick, QueueAdd, DragConfirm, StartPwd);
        PanelBaglantilar = Page(LinkDetect, LinkExt, LinkFile, LinkFolder);
        PanelTolerans = Page(TolHidden, TolForceList, TolNlst, DefParent, TolDataTimeout);
        PanelGorunum = Page(ThemeBox, IconSetBox, ShowRoomTitles, PaneFont, PaneFontSize, PanePreview, NaturalSort,
            SizeFormatBox, QuickBarBox, TbSiteMgr, TbDisconnect, TbHome, TbUp, TbRefresh, TbNewFolder, TbFilter,
            TbBackFwd, TbBig, GridLinesBox);
        PanelListeleme = Page(Line(Btn("Up", ColUp_Click), Btn("Down", ColDown_Click)), LocalColList,
            Line(Btn("Up", ColUp_Click), Btn("Down", ColDown_Click)), RemoteColList,
            Line(Btn("Defaults", ColsDefault_Click)), DateFormatBox, DateSample);
        PanelKisayollar = Page(ShortcutSchemeBox, ShortcutNote, ShortcutList, Line(Btn("Reset all", ShortcutResetAll_Click)));
        PanelIstemler = Page(PrDelLocal, PrDelRemote, PrQueueCancel, PrExit, PrCloseTab, PrErrors, PrWelcome);
        PanelSesler = Page(PlaySounds,
            Line(SndConn, SndConnFile, Btn("…", SndBrowse_Click), Btn("▶", SndPlay_Click)),
            Line(SndDisc, SndDiscFile, Btn("…", SndBrowse_Click), Btn("▶", SndPlay_Click)),
            Line(SndDone, SndDoneFile, Btn("…", SndBrowse_Click), Btn("▶", SndPlay_Click)),
            Line(SndErr, SndErrFile, Btn("…", SndBrowse_Click), Btn("▶", SndPlay_Click)),
            Line(SndQueue, SndQueueFile, Btn("…", SndBrowse_Click), Btn("▶", SndPlay_Click)));
        PanelWindows = Page(Line(UrlProtoBox, UrlProtoStatus), DragOutBox, DragStreamBox, DragStreamWarn,
            Line(Btn("Add", ExtAdd_Click), Btn("Remove", ExtRemove_Click)), ExtList, ExtForm);
        PanelDuzenleyici = Page(EdInternal, EdExternal, Browse(Btn("…", BrowseEditor_Click), EditorPath), AutoUpload,
            EdFont, EdFontSize, EdTab, EdWrap, EdSpaces, EdLines, EdHighlight, EdMax, EdTagTips, EdScheme, EdCustomGrid,
            Browse(Btn("…", BrowseSnippetDir_Click), SnippetDirBox), Browse(Btn("…", BrowseViewer_Click), ViewerPath));

        var search = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        search.Children.Add(SearchBox);
        search.Children.Add(SearchHint);
        var left = new DockPanel { Width = 220, Margin = new Thickness(8) };
        DockPanel.SetDock(search, Dock.Top);
        left.Children.Add(search);
        left.Children.Add(Nav);

        var footer = new DockPanel { Margin = new Thickness(8) };
        var defaultsBtn = Btn("Defaults", Defaults_Click);
        var okBtn = Btn("OK", Ok_Click);
        var applyBtn = Btn("Apply", Apply_Click);
        DockPanel.SetDock(defaultsBtn, Dock.Left);
        DockPanel.SetDock(applyBtn, Dock.Right);
        DockPanel.SetDock(okBtn, Dock.Right);
        footer.Children.Add(defaultsBtn);
        footer.Children.Add(applyBtn);
        footer.Children.Add(okBtn);
        footer.Children.Add(FooterInfo);

        var root = new DockPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        DockPanel.SetDock(left, Dock.Left);
        root.Children.Add(footer);
        root.Children.Add(left);
        root.Children.Add(new ScrollViewer { Content = Pages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}
