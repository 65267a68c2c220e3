/*
 * Copies a Settings object into the controls of the global options window, tab by tab. Combo boxes
 * built in code (language, theme, icon set, fonts, smart overwrite rules) are filled only while
 * empty, so LoadFrom can run again on the same window without duplicating items. Text-change
 * handlers are attached only on the first call, guarded by _handlersWired, which is set once all
 * three wiring blocks have run. Pending host-key and certificate removals are reset and transfer
 * presets are rebuilt on each call. Several change handlers are called directly with a null
 * argument so dependent controls follow the loaded values.
 */
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;

namespace ObnoTra.Views;

public partial class GlobalOptionsWindow : Window {
    /// <summary>
    /// Brings every control in line with s; it can be called again on the same window, so fills and
    /// handler wiring are guarded and state left over from an earlier load is reset.
    /// </summary>
    private void LoadFrom(Settings s) {
        // Only ShowSiteManager checks this box; any other startup action leaves it unchecked.
        StartupSM.IsChecked = s.Startup == StartupAction.ShowSiteManager;
        CheckUpdatesBox.IsChecked = s.CheckUpdates;
        // A null channel becomes an empty tag before the lookup in SelectByTag.
        SelectByTag(UpdateChannelBox, s.UpdateChannel ?? "");
        GlobalCertFile.Text = s.GlobalClientCertFile;
        // The stored password is kept protected in settings; a null result from Unprotect shows as
        // an empty password box.
        GlobalCertPass.Password = Secrets.Unprotect(s.GlobalClientCertPasswordProtected) ?? "";

        // Items carry the language code as Tag and the display name as Content, so SelectByTag can
        // match on the code.
        if (LangBox.Items.Count == 0) {
            foreach (var (code, name) in L10n.Available) {
                LangBox.Items.Add(new ComboBoxItem { Content = name, Tag = code });
            }
        }
        // A blank or whitespace-only language falls back to "tr".
        SelectByTag(LangBox, string.IsNullOrWhiteSpace(s.Language) ? "tr" : s.Language);
        LocalPath.Text = s.DefaultLocalPath;
        ShowHidden.IsChecked = s.ShowHiddenLocal;

        if (ThemeBox.Items.Count == 0) {
            // The first theme entry, tagged "System", is built from the system swatch rather than
            // from a palette in Themes.All.
            var systemPanel = new StackPanel { Orientation = Orientation.Horizontal };
            systemPanel.Children.Add(ObnoTra.Services.Themes.SystemSwatch(14));
            systemPanel.Children.Add(new TextBlock {
                Text = L10n.T("Sistem"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
            });
            ThemeBox.Items.Add(new ComboBoxItem { Content = systemPanel, Tag = "System" });
            foreach (var palette in ObnoTra.Services.Themes.All) {
                var panel = new StackPanel { Orientation = Orientation.Horizontal };
                panel.Children.Add(ObnoTra.Services.Themes.Swatch(palette, 14));
                panel.Children.Add(new TextBlock {
                    Text = L10n.T(palette.Name), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                });
                ThemeBox.Items.Add(new ComboBoxItem { Content = panel, Tag = palette.Code, ToolTip = L10n.T(palette.Tagline) });
            }
            // The icon-set box is filled inside the ThemeBox guard, so it is only filled while
            // ThemeBox is still empty.
            IconSetBox.Items.Add(new ComboBoxItem { Content = L10n.T("Temaya göre"), Tag = "Auto" });
            foreach (var set in ObnoTra.Services.Icons.Sets) {
                // Each set is a pair: Item1 is the tag, Item2 the label.
                IconSetBox.Items.Add(new ComboBoxItem { Content = set.Item2, Tag = set.Item1 });
            }
        }
        // A theme code that Themes.Find does not know selects "System" instead.
        SelectByTag(ThemeBox, ObnoTra.Services.Themes.Find(s.Theme) != null ? s.Theme : "System");
        // An icon set not listed in Icons.Sets selects "Auto".
        SelectByTag(IconSetBox, ObnoTra.Services.Icons.Sets.Any(x => x.Item1 == s.IconSet) ? s.IconSet : "Auto");

        if (PaneFont.Items.Count == 0) {
            // Font families are listed sorted by their source name; the same fill is repeated for
            // the log and editor font boxes.
            foreach (string family in System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n)) {
                PaneFont.Items.Add(family);
            }
        }
        PaneFont.Text = s.PaneFontFamily;
        PaneFontSize.Text = s.PaneFontSize.ToString();
        // Handlers go on only on the first load; without the flag every reload would add another
        // pair and refresh the preview several times per keystroke.
        if (!_handlersWired) {
            // The editable ComboBox raises TextBoxBase.TextChanged from its inner text box, so the
            // handler is added as a routed event on the ComboBox.
            PaneFont.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, _) => UpdatePanePreview()));
            PaneFontSize.TextChanged += (_, _) => UpdatePanePreview();
        }
        // On the first load the handlers are attached after the text is set, so the preview must
        // be refreshed explicitly here.
        UpdatePanePreview();
        NaturalSort.IsChecked = s.NaturalSort;
        ShowRoomTitles.IsChecked = s.ShowRoomTitles;
        SelectByTag(DblClick, s.DoubleClick.ToString());
        // True selects the "Paused" item, false the "Start" item.
        SelectByTag(QueueAdd, s.QueueAddPaused ? "Paused" : "Start");
        DragConfirm.IsChecked = s.ConfirmDragDrop;
        StartPwd.IsChecked = s.StartWithPwd;

        // Any LinkResolve value not listed, including the detect mode, checks LinkDetect.
        RadioButton linkMode = s.LinkResolve switch {
            LinkResolveMode.ByExtension => LinkExt,
            LinkResolveMode.AlwaysFile => LinkFile,
            LinkResolveMode.AlwaysFolder => LinkFolder,
            _ => LinkDetect
        };
        linkMode.IsChecked = true;
        TolHidden.IsChecked = s.RemoteShowHidden;
        TolForceList.IsChecked = s.ListForceList;
        TolNlst.IsChecked = s.ListUseNlst;
        TolDataTimeout.Text = s.DataConnectTimeoutSec.ToString();
        // When Normalize gives null for the stored parent mode, "Logical" is selected.
        SelectByTag(DefParent, OptionValues.Normalize(s.DefaultParentMode, OptionValues.ParentMode) ?? "Logical");
        SelectByTag(SizeFormatBox, s.SizeFormat.ToString());
        LoadListing(s);
        QuickBarBox.IsChecked = s.ShowQuickBar;
        GridLinesBox.IsChecked = s.QueueGridLines;

        PrDelLocal.IsChecked = s.ConfirmDeleteLocal;
        PrDelRemote.IsChecked = s.ConfirmDelete;
        PrQueueCancel.IsChecked = s.ConfirmQueueCancel;
        PrExit.IsChecked = s.ConfirmExitWhileTransferring;
        PrCloseTab.IsChecked = s.ConfirmCloseTabWhileTransferring;
        PrErrors.IsChecked = s.ShowErrorDialogs;
        PrWelcome.IsChecked = s.ShowWelcomeMessage;

        SndConn.IsChecked = s.SoundConnected;
        SndConnFile.Text = s.SoundConnectedFile;
        SndDisc.IsChecked = s.SoundDisconnected;
        SndDiscFile.Text = s.SoundDisconnectedFile;
        SndDone.IsChecked = s.SoundTransferDone;
        SndDoneFile.Text = s.SoundTransferDoneFile;
        SndErr.IsChecked = s.SoundTransferError;
        SndErrFile.Text = s.SoundTransferErrorFile;
        SndQueue.IsChecked = s.SoundQueueDone;
        SndQueueFile.Text = s.SoundQueueDoneFile;

        RefreshMasterStatus();
        MasterIdle.Text = s.MasterLockIdleMinutes.ToString();
        // Index 1 unless the setting is exactly false, so an unset value is shown as strict.
        LinkGuardBox.SelectedIndex = s.LinkGuardStrict != false ? 1 : 0;
        // Pending removals and the clear-all flags are reset so a reload starts from the stored
        // lists, not from edits made before it.
        _removedHostKeys.Clear();
        _removedCerts.Clear();
        _clearHostKeys = _clearCerts = false;
        // The row source is built with the fresh removal set.
        HostKeyList.ItemsSource = ObnoTra.Services.Remote.HostKeyRow.Rows(s, _removedHostKeys);
        // Trusted certificates are shown sorted by key.
        CertList.ItemsSource = s.TrustedCertificates.OrderBy(k => k.Key).ToList();
        LoadCa(s);

        SshComp.IsChecked = s.SshCompression;
        SshAskFirst.IsChecked = s.AskOnFirstContact;
        DefaultKey.Text = s.DefaultPrivateKeyFile;
        // The stored level is clamped into 0..2 before use as an index, e.g. 5 selects 2 and -1
        // selects 0.
        SshLog.SelectedIndex = Math.Clamp(s.SshLogLevel, 0, 2);
        SshCiphers.Text = s.SshCipherOrder;
        SshMacs.Text = s.SshMacOrder;
        SshKex.Text = s.SshKexOrder;
        // The certificate fields are prefilled from the current Windows user name and a folder
        // under the data directory, not from settings.
        CertCn.Text = Environment.UserName;
        CertDir.Text = System.IO.Path.Combine(AppPaths.DataDir, "sertifika");

        LogShowCommands.IsChecked = s.LogShowCommands;
        LogRawListing.IsChecked = s.LogRawListing;
        LogTimestamps.IsChecked = s.LogTimestamps;
        LogMaxLines.Text = s.LogMaxLines.ToString();
        LogColorCommand.Text = s.LogColorCommand;
        LogColorResponse.Text = s.LogColorResponse;
        LogColorWarn.Text = s.LogColorWarn;
        LogColorError.Text = s.LogColorError;
        LogColorInfo.Text = s.LogColorInfo;
        if (LogFont.Items.Count == 0) {
            foreach (string family in System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n)) {
                LogFont.Items.Add(family);
            }
        }
        LogFont.Text = s.LogFontFamily;
        LogFontSize.Text = s.LogFontSize.ToString();
        if (!_handlersWired) {
            LogFont.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler((_, _) => UpdateLogPreview()));
            LogFontSize.TextChanged += (_, _) => UpdateLogPreview();
        }
        UpdateLogPreview();
        LogToFile.IsChecked = s.LogToFile;
        LogFileDir.Text = s.LogFileDir;
        LogKeepDays.Text = s.LogKeepDays.ToString();

        GlobalMax.Text = s.GlobalMaxConcurrent.ToString();
        PerSiteMax.Text = s.PerSiteMaxConcurrent.ToString();
        Timeout.Text = s.ConnectTimeoutSec.ToString();
        Retries.Text = s.RetryAttempts.ToString();
        // Data connection and address family fall back to "Passive" and "Auto" when Normalize
        // gives null.
        SelectByTag(DefDataConn, OptionValues.Normalize(s.DefaultDataConnection, OptionValues.DataConnection) ?? "Passive");
        SelectByTag(DefAddr, OptionValues.Normalize(s.DefaultAddressFamily, OptionValues.AddressFamily) ?? "Auto");
        // An undefined numeric transfer type selects "Auto" instead of a tag that matches nothing.
        SelectByTag(DefTransfer, Enum.IsDefined(s.DefaultTransferType) ? s.DefaultTransferType.ToString() : "Auto");
        TransferRetries.Text = s.TransferRetryCount.ToString();
        RetryDelay.Text = s.RetryDelaySec.ToString();
        AnonEmail.Text = s.AnonymousEmail;
        KeepAlive.Text = s.KeepAliveSec.ToString();
        KeepAliveMax.Text = s.KeepAliveMaxMinutes.ToString();
        KeepAliveMin.Text = s.KeepAliveRandomMin.ToString();
        KeepAliveMaxSec.Text = s.KeepAliveRandomMax.ToString();
        KeepAliveCmds.Text = s.KeepAliveCommands;
        KeepAliveLog.IsChecked = s.KeepAliveLog;
        ActiveMin.Text = s.ActivePortMin.ToString();
        ActiveMax.Text = s.ActivePortMax.ToString();
        ActiveIp.Text = s.ActiveExternalIp;
        UpnpBox.IsChecked = s.UpnpEnabled;
        UpnpLease.Text = s.UpnpLeaseSec.ToString();
        BufferKB.Text = s.TransferBufferKB.ToString();
        ToleranceBytes.Text = s.ResumeToleranceBytes.ToString();

        TbSiteMgr.IsChecked = s.ToolbarSiteManagerButton;
        TbDisconnect.IsChecked = s.ToolbarDisconnectButton;
        TbHome.IsChecked = s.PaneToolbarHome;
        TbUp.IsChecked = s.PaneToolbarUp;
        TbRefresh.IsChecked = s.PaneToolbarRefresh;
        TbNewFolder.IsChecked = s.PaneToolbarNewFolder;
        TbFilter.IsChecked = s.PaneToolbarFilter;
        TbBackFwd.IsChecked = s.PaneToolbarBackForward;
        TbBig.IsChecked = s.BigToolbarIcons;

        EdTagTips.IsChecked = s.EditorTagTooltips;
        SelectByTag(EdScheme, s.EditorColorScheme);
        // With no custom colors stored, the fields show the values of the light scheme.
        var colors = s.EditorCustomColors ?? ObnoTra.Services.EditorColorScheme.Light();
        EcBg.Text = colors.Background;
        EcFg.Text = colors.Foreground;
        EcComment.Text = colors.Comment;
        EcString.Text = colors.String;
        EcKeyword.Text = colors.Keyword;
        EcTag.Text = colors.Tag;
        EcAttr.Text = colors.Attribute;
        EcNumber.Text = colors.Number;
        // Runs the scheme change handler as if the user had picked the loaded scheme, so dependent
        // controls match it.
        EdScheme_Changed(this, null);
        SnippetDirBox.Text = s.SnippetDir;

        DownLimit.Text = s.DownloadLimitKB.ToString();
        UpLimit.Text = s.UploadLimitKB.ToString();
        SchedEnabled.IsChecked = s.SpeedScheduleEnabled;
        SchedFrom.Text = s.SpeedScheduleFrom;
        SchedTo.Text = s.SpeedScheduleTo;
        SchedDown.Text = s.SpeedScheduleDownloadKB.ToString();
        SchedUp.Text = s.SpeedScheduleUploadKB.ToString();

        SendFeat.IsChecked = s.SendFeat;
        AutoReconnect.IsChecked = s.AutoReconnect;
        SendQuit.IsChecked = s.SendQuit;
        SelectByTag(ProxyType, s.ProxyType.ToString());
        // Same for the proxy type, before the proxy fields are filled.
        ProxyType_Changed(this, null);
        ProxyHost.Text = s.ProxyHost;
        ProxyPort.Text = s.ProxyPort.ToString();
        ProxyUser.Text = s.ProxyUser;
        ProxyPass.Password = s.ProxyPass;

        SelectByTag(OverwriteBox, s.Overwrite.ToString());
        RenameEnabled.IsChecked = s.RenameRulesEnabled;
        RenameRulesBox.Text = s.RenameRulesText;
        if (!_handlersWired) {
            // Edits to the rename rules rerun the same handler used for the test box.
            RenameRulesBox.TextChanged += (_, _) => RenameTry_Changed(this, null);
        }
        RenameTry_Changed(this, null);
        // Set only after all three guarded wiring blocks above have run.
        _handlersWired = true;
        AsciiList.Text = s.AsciiExtensions;
        SelectByTag(FolderRuleBox, s.OverwriteFolders.ToString());
        ZeroByte.IsChecked = s.OverwriteIgnoreZeroByte;
        PromptTimeout.Text = s.OverwritePromptTimeoutSec.ToString();
        SelectByTag(PromptTimeoutRule, s.OverwritePromptTimeoutRule.ToString());

        // Pairs each smart-overwrite combo with its setting so one loop can fill and select all
        // six.
        var smartRules = new (ComboBox box, OverwriteRule rule)[] {
            (SmDestSmaller, s.SmartDestSmaller),
            (SmSameSame, s.SmartSameSizeSameTime),
            (SmSrcNewer, s.SmartSameSizeSourceNewer),
            (SmDstNewer, s.SmartSameSizeDestNewer),
            (SmUnknown, s.SmartSameSizeUnknownTime),
            (SmDiff, s.SmartDifferentSize)
        };
        foreach (var (box, rule) in smartRules) {
            if (box.Items.Count == 0) {
                // The five tags match OverwriteRule names, since the selection below uses
                // rule.ToString().
                var choices = new (string label, string tag)[] {
                    (L10n.T("Üzerine yaz"), "Overwrite"),
                    ("Atla", "Skip"),
                    (L10n.T("Sürdür"), "Resume"),
                    (L10n.T("Yeniden adlandır"), "Rename"),
                    ("Sor", "Ask")
                };
                foreach (var (label, tag) in choices) {
                    box.Items.Add(new ComboBoxItem { Content = label, Tag = tag });
                }
            }
            SelectByTag(box, rule.ToString());
        }

        PreserveTs.IsChecked = s.PreserveTimestamp;
        PlaySounds.IsChecked = s.PlaySounds;
        PreserveUpTs.IsChecked = s.PreserveUploadTimestamp;
        SafeUploadBox.IsChecked = s.SafeUpload;
        SafeUploadFtpBox.IsChecked = s.SafeUploadFtp;
        // NormalizePerm giving null leaves the permission box empty.
        DefFilePermBox.Text = SiteXferForm.NormalizePerm(s.DefaultUploadFilePerm) ?? "";
        DefDirPermBox.Text = SiteXferForm.NormalizePerm(s.DefaultUploadDirPerm) ?? "";
        IgnorePermErrBox.IsChecked = s.IgnorePermErrors;
        SelectByTag(UploadCaseBox, OptionValues.Normalize(s.UploadNameCase, OptionValues.NameCase) ?? "AsIs");
        // The window works on its own list: a null list counts as empty, null entries are dropped
        // and each kept preset is taken from Clone().
        _presets = (s.TransferPresets ?? new List<TransferPreset>())
            .Where(x => x != null)
            .Select(x => x.Clone())
            .ToList();
        UpdatePresetsInfo();

        SelectByTag(DefNavCacheBox, OptionValues.Normalize(s.DefaultNavCache, OptionValues.NavCache) ?? "Never");
        RecycleDefBox.IsChecked = s.RecycleEnabled;
        RecycleOverwriteDefBox.IsChecked = s.RecycleOnOverwrite;
        // Without a usable recycle directory the box shows ".obnotra-cop".
        RecycleDirDefBox.Text = OptionValues.RecycleDir(s.RecycleDir) ?? ".obnotra-cop";
        // Zero or negative retention shows an empty box, e.g. 0 gives "" and 30 gives "30".
        RecycleDaysDefBox.Text = s.RecycleRetentionDays <= 0 ? "" : s.RecycleRetentionDays.ToString();

        WatchSubdirsBox.IsChecked = s.WatchSubdirs;
        WatchDeletesBox.IsChecked = s.WatchMirrorDeletes;
        // WatchOptions.From(s) is called once per line; both read the same settings.
        SelectByTag(WatchInitialBox, WatchOptions.From(s).InitialSync);
        WatchFloodBox.Text = WatchOptions.From(s).FloodThreshold.ToString();

        SelectByTag(AfterAll, s.AfterTransfersAction.ToString());
        AutoRemove.Text = s.AutoRemoveCompletedSec.ToString();
        Accelerate.IsChecked = s.AccelerateDownloads;
        AccelSegments.Text = s.AccelerateSegments.ToString();
        AccelMinMB.Text = s.AccelerateMinMB.ToString();

        UseExclude.IsChecked = s.UseExcludeFilters;
        ExcludeMasks.Text = s.ExcludeMasks;
        IncludeMasks.Text = s.IncludeMasks;
        FilterCaseBox.IsChecked = s.FilterCaseSensitive;
        FilterFoldersBox.IsChecked = s.FilterApplyToFolders;
        // Rerun so the filter's derived display matches the masks just loaded.
        FilterMasks_Changed(this, null);

        ModeZSkip.Text = s.ModeZSkipExtensions;
        ModeZIncBox.Text = s.ModeZIncludeExtensions;
        (s.ModeZIncludeMode ? ModeZInc : ModeZExc).IsChecked = true;
        // The mode handler is then run so controls that depend on the mode follow it.
        ModeZMode_Changed(this, null);

        // Internal and external editor boxes are set separately; if Editor is neither value, both
        // are set unchecked.
        EdInternal.IsChecked = s.Editor == EditorChoice.Internal;
        if (EdFont.Items.Count == 0) {
            foreach (string family in System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n)) {
                EdFont.Items.Add(family);
            }
        }
        EdFont.Text = s.EditorFontFamily;
        EdFontSize.Text = s.EditorFontSize.ToString();
        EdTab.Text = s.EditorTabSize.ToString();
        EdWrap.IsChecked = s.EditorWordWrap;
        EdSpaces.IsChecked = s.EditorTabsToSpaces;
        EdLines.IsChecked = s.EditorShowLineNumbers;
        EdHighlight.IsChecked = s.EditorHighlightLine;
        EdMax.IsChecked = s.EditorMaximized;
        ViewerPath.Text = s.LocalViewerPath;
        LoadWindows(s);
        RefreshPgp();
        EdExternal.IsChecked = s.Editor == EditorChoice.External;
        EditorPath.Text = s.ExternalEditorPath;
        AutoUpload.IsChecked = s.AutoUploadOnSave;
    }
}
