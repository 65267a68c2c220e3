/*
 * Copies the current state of every control in the global options window into the shared local
 * Settings object, then applies the theme, refreshes the owning main window and persists the
 * settings. Most values are read one control at a time. Free text is trimmed, numeric text goes
 * through ParseInt with a fallback and bounds, and combo boxes are read through the Tag string of
 * the selected ComboBoxItem. Some inputs keep the earlier stored value when they cannot be used:
 * enum tags that fail to parse, bad proxy ports, permissions, recycle folder and days, and invalid
 * presets. Host key and certificate removals come from window fields collected earlier
 * (_clearHostKeys, _removedHostKeys, _clearCerts, _removedCerts), and presets come from _presets.
 * Save runs only after every field and the SaveListing, SaveCa and SaveWindows sections have been
 * written into the same object.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;

namespace ObnoTra.Views;

/// <summary>Genel ayarlar — tüm ayarlar tek pencerede. Okunan sitenin DEĞİL, yerel Settings
/// (tüm siteler bunu kullanır). Bu penceredeki hiçbir şey sitelere kaydedilmez.</summary>
public partial class GlobalOptionsWindow : Window
{
    /// <summary>Yerele uygula — sunucu yok.</summary>
    private void WriteSettings(Services.Settings st)
    {
        st.Startup = StartupSM.IsChecked == true ? StartupAction.ShowSiteManager : StartupAction.None;
        st.CheckUpdates = CheckUpdatesBox.IsChecked == true;
        // A missing selection or an empty tag both end up as null, so the stored channel is never
        // an empty string.
        var ch = (UpdateChannelBox.SelectedItem as ComboBoxItem)?.Tag as string;
        st.UpdateChannel = string.IsNullOrEmpty(ch) ? null : ch;
        // Genel istemci sertifikası. Şifre alanı boşsa ve ana parola kilitliyse mevcut değer korunur.
        st.GlobalClientCertFile = GlobalCertFile.Text.Trim();
        // A typed password is always protected and replaces the stored one. When the field is
        // empty, the stored value is kept only while the master password is locked, and otherwise
        // it is cleared to null.
        st.GlobalClientCertPasswordProtected = !string.IsNullOrEmpty(GlobalCertPass.Password)
            ? Secrets.Protect(GlobalCertPass.Password)
            : (Secrets.MasterLocked ? st.GlobalClientCertPasswordProtected : null!);

        var lang = (LangBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "tr";
        // An unset stored language counts as "tr", so choosing Turkish when nothing was saved
        // changes nothing and shows no message.
        if (lang != (st.Language ?? "tr"))
        {
            st.Language = lang;
            // The notice is written in English when English was chosen, and otherwise the Turkish
            // text goes through L10n.T.
            GalnozoMessage.Show(this,
                lang == "en"
                    ? "The language change takes effect after obnoTra restarts."
                    : L10n.T("Dil değişikliği obnoTra yeniden başlatılınca geçerli olur."),
                "obnoTra", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        st.DefaultLocalPath = LocalPath.Text.Trim();
        st.ShowHiddenLocal = ShowHidden.IsChecked == true;
        st.Theme = (ThemeBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "System";
        st.IconSet = (IconSetBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Auto";
        st.PaneFontFamily = PaneFont.Text.Trim();
        st.PaneFontSize = ParseInt(PaneFontSize.Text, 13, 9, 24);
        st.NaturalSort = NaturalSort.IsChecked == true;
        st.ShowRoomTitles = ShowRoomTitles.IsChecked == true;
        // An unparsable or missing tag leaves the previous DoubleClick value in place. The same
        // pattern holds for SizeFormat, proxy type, overwrite rules, folder rule and the
        // after-transfers action below.
        if (Enum.TryParse<DoubleClickAction>((DblClick.SelectedItem as ComboBoxItem)?.Tag as string, out var dbl))
            st.DoubleClick = dbl;
        // Only the exact tag "Paused" turns this on; any other tag or no selection means false.
        st.QueueAddPaused = (QueueAdd.SelectedItem as ComboBoxItem)?.Tag as string == "Paused";
        st.ConfirmDragDrop = DragConfirm.IsChecked == true;
        st.StartWithPwd = StartPwd.IsChecked == true;
        // Radio buttons are checked in a fixed order, and if none is checked the mode falls back
        // to Detect.
        st.LinkResolve = LinkExt.IsChecked == true ? LinkResolveMode.ByExtension
            : LinkFile.IsChecked == true ? LinkResolveMode.AlwaysFile
            : LinkFolder.IsChecked == true ? LinkResolveMode.AlwaysFolder
            : LinkResolveMode.Detect;
        st.RemoteShowHidden = TolHidden.IsChecked == true;
        st.ListForceList = TolForceList.IsChecked == true;
        st.ListUseNlst = TolNlst.IsChecked == true;
        st.DataConnectTimeoutSec = ParseInt(TolDataTimeout.Text, 20, 5, 600);
        // The tag is passed through OptionValues.Normalize against the ParentMode set, and a null
        // result falls back to "Logical".
        st.DefaultParentMode = OptionValues.Normalize((DefParent.SelectedItem as ComboBoxItem)?.Tag as string, OptionValues.ParentMode) ?? "Logical";
        if (Enum.TryParse<SizeFormat>((SizeFormatBox.SelectedItem as ComboBoxItem)?.Tag as string, out var sizeFormat))
            st.SizeFormat = sizeFormat;
        // SaveListing writes its own group of listing options into the same object before the
        // final save.
        SaveListing(st);
        st.ShowQuickBar = QuickBarBox.IsChecked == true;
        st.QueueGridLines = GridLinesBox.IsChecked == true;

        st.ConfirmDeleteLocal = PrDelLocal.IsChecked == true;
        st.ConfirmDelete = PrDelRemote.IsChecked == true;
        st.ConfirmQueueCancel = PrQueueCancel.IsChecked == true;
        st.ConfirmExitWhileTransferring = PrExit.IsChecked == true;
        st.ConfirmCloseTabWhileTransferring = PrCloseTab.IsChecked == true;
        st.ShowErrorDialogs = PrErrors.IsChecked == true;
        st.ShowWelcomeMessage = PrWelcome.IsChecked == true;

        st.SoundConnected = SndConn.IsChecked == true;
        st.SoundConnectedFile = SndConnFile.Text.Trim();
        st.SoundDisconnected = SndDisc.IsChecked == true;
        st.SoundDisconnectedFile = SndDiscFile.Text.Trim();
        st.SoundTransferDone = SndDone.IsChecked == true;
        st.SoundTransferDoneFile = SndDoneFile.Text.Trim();
        st.SoundTransferError = SndErr.IsChecked == true;
        st.SoundTransferErrorFile = SndErrFile.Text.Trim();
        st.SoundQueueDone = SndQueue.IsChecked == true;
        st.SoundQueueDoneFile = SndQueueFile.Text.Trim();

        st.MasterLockIdleMinutes = ParseInt(MasterIdle.Text, 0, 0, 100000);
        // Only index 1 selects Strict; index 0, any other index, or no selection (-1) gives
        // Standard.
        st.LinkGuardMode = LinkGuardBox.SelectedIndex == 1 ? "Strict" : "Standard";
        // Clear-all takes precedence, so per-key removals are ignored when the full clear was
        // requested.
        if (_clearHostKeys)
        {
            st.KnownHostKeys.Clear();
            st.PreApprovedHostKeys.Clear();
        }
        else
        {
            foreach (var key in _removedHostKeys)
            {
                st.KnownHostKeys.Remove(key);
                // Pre-approved keys are stored in bare form, so each removed key is converted with
                // HostKeyRow.Bare before it is removed from that set.
                st.PreApprovedHostKeys.Remove(HostKeyRow.Bare(key));
            }
        }
        // SaveCa runs before the trusted certificate list is changed.
        SaveCa(st);
        if (_clearCerts)
            st.TrustedCertificates.Clear();
        else
            foreach (var cert in _removedCerts)
                st.TrustedCertificates.Remove(cert);

        st.SshCompression = SshComp.IsChecked == true;
        st.AskOnFirstContact = SshAskFirst.IsChecked == true;
        st.DefaultPrivateKeyFile = DefaultKey.Text.Trim();
        // SelectedIndex is -1 when nothing is selected, and Math.Max maps that to level 0.
        st.SshLogLevel = Math.Max(0, SshLog.SelectedIndex);
        // Each algorithm list is parsed by SshOptions.Parse and joined back with ';', which
        // normalizes the separators the user typed.
        st.SshCipherOrder = string.Join(";", SshOptions.Parse(SshCiphers.Text));
        st.SshMacOrder = string.Join(";", SshOptions.Parse(SshMacs.Text));
        st.SshKexOrder = string.Join(";", SshOptions.Parse(SshKex.Text));

        st.LogShowCommands = LogShowCommands.IsChecked == true;
        st.LogRawListing = LogRawListing.IsChecked == true;
        st.LogTimestamps = LogTimestamps.IsChecked == true;
        st.LogMaxLines = ParseInt(LogMaxLines.Text, 3000, 100, 100000);
        st.LogColorCommand = LogColorCommand.Text.Trim();
        st.LogColorResponse = LogColorResponse.Text.Trim();
        st.LogColorWarn = LogColorWarn.Text.Trim();
        st.LogColorError = LogColorError.Text.Trim();
        st.LogColorInfo = LogColorInfo.Text.Trim();
        st.LogFontFamily = LogFont.Text.Trim();
        st.LogFontSize = ParseInt(LogFontSize.Text, 12, 8, 28);
        st.LogToFile = LogToFile.IsChecked == true;
        st.LogFileDir = LogFileDir.Text.Trim();
        st.LogKeepDays = ParseInt(LogKeepDays.Text, 30, 0, 3650);

        st.GlobalMaxConcurrent = ParseInt(GlobalMax.Text, 6, 1, 50);
        st.PerSiteMaxConcurrent = ParseInt(PerSiteMax.Text, 2, 1, 20);
        st.ConnectTimeoutSec = ParseInt(Timeout.Text, 20, 5, 300);
        st.RetryAttempts = ParseInt(Retries.Text, 2, 0, 100);
        // Data connection and address family are normalized against their own option sets, with
        // "Passive" and "Auto" as fallbacks when Normalize returns null.
        st.DefaultDataConnection = OptionValues.Normalize((DefDataConn.SelectedItem as ComboBoxItem)?.Tag as string, OptionValues.DataConnection) ?? "Passive";
        st.DefaultAddressFamily = OptionValues.Normalize((DefAddr.SelectedItem as ComboBoxItem)?.Tag as string, OptionValues.AddressFamily) ?? "Auto";
        // Unlike the other enums here, a failed parse does not keep the old value. It stores
        // default(TransferMode).
        st.DefaultTransferType = Enum.TryParse<TransferMode>((DefTransfer.SelectedItem as ComboBoxItem)?.Tag as string, out var mode) ? mode : default;
        st.TransferRetryCount = ParseInt(TransferRetries.Text, 3, 0, 10);
        st.RetryDelaySec = ParseInt(RetryDelay.Text, 5, 0, 300);
        st.AnonymousEmail = AnonEmail.Text.Trim();
        st.KeepAliveSec = ParseInt(KeepAlive.Text, 60, 0, 3600);
        st.KeepAliveMaxMinutes = ParseInt(KeepAliveMax.Text, 30, 0, 100000);
        st.KeepAliveRandomMin = ParseInt(KeepAliveMin.Text, 15, 5, 3600);
        st.KeepAliveRandomMax = ParseInt(KeepAliveMaxSec.Text, 60, 5, 3600);
        // Keep-alive commands are parsed by KeepAlive.ParseCommands and stored as one ';'-joined
        // string.
        st.KeepAliveCommands = string.Join(";", Services.KeepAlive.ParseCommands(KeepAliveCmds.Text));
        st.KeepAliveLog = KeepAliveLog.IsChecked == true;
        st.ActivePortMin = ParseInt(ActiveMin.Text, 0, 0, 65535);
        st.ActivePortMax = ParseInt(ActiveMax.Text, 0, 0, 65535);
        // This runs after both ports are parsed, so an inverted range collapses to a single port.
        // For example, min 2000 and max 1000 are stored as 2000 and 2000.
        if (st.ActivePortMax < st.ActivePortMin)
            st.ActivePortMax = st.ActivePortMin;
        st.ActiveExternalIp = ActiveIp.Text.Trim();
        st.UpnpEnabled = UpnpBox.IsChecked == true;
        st.UpnpLeaseSec = ParseInt(UpnpLease.Text, 3600, 0, 604800);
        st.TransferBufferKB = ParseInt(BufferKB.Text, 64, 16, 1024);
        st.ResumeToleranceBytes = ParseInt(ToleranceBytes.Text, 0, 0, 1024);

        st.ToolbarSiteManagerButton = TbSiteMgr.IsChecked == true;
        st.ToolbarDisconnectButton = TbDisconnect.IsChecked == true;
        st.PaneToolbarHome = TbHome.IsChecked == true;
        st.PaneToolbarUp = TbUp.IsChecked == true;
        st.PaneToolbarRefresh = TbRefresh.IsChecked == true;
        st.PaneToolbarNewFolder = TbNewFolder.IsChecked == true;
        st.PaneToolbarFilter = TbFilter.IsChecked == true;
        st.PaneToolbarBackForward = TbBackFwd.IsChecked == true;
        st.BigToolbarIcons = TbBig.IsChecked == true;

        st.EditorTagTooltips = EdTagTips.IsChecked == true;
        st.EditorColorScheme = (EdScheme.SelectedItem as ComboBoxItem)?.Tag as string ?? "Auto";
        // A new EditorColorScheme object is built and assigned each time, replacing the whole
        // custom scheme instead of editing the old one.
        st.EditorCustomColors = new EditorColorScheme
        {
            Background = EcBg.Text.Trim(),
            Foreground = EcFg.Text.Trim(),
            Comment = EcComment.Text.Trim(),
            String = EcString.Text.Trim(),
            Keyword = EcKeyword.Text.Trim(),
            Tag = EcTag.Text.Trim(),
            Attribute = EcAttr.Text.Trim(),
            Number = EcNumber.Text.Trim()
        };
        st.SnippetDir = SnippetDirBox.Text.Trim();

        st.DownloadLimitKB = ParseInt(DownLimit.Text, 0, 0, 1000000);
        st.UploadLimitKB = ParseInt(UpLimit.Text, 0, 0, 1000000);
        st.SpeedScheduleEnabled = SchedEnabled.IsChecked == true;
        // When Bandwidth.TryParse accepts the text, the result is stored in two-digit hh:mm form.
        // Otherwise the trimmed raw text is stored as typed.
        st.SpeedScheduleFrom = Bandwidth.TryParse(SchedFrom.Text, out var from) ? from.ToString("hh\\:mm") : SchedFrom.Text.Trim();
        st.SpeedScheduleTo = Bandwidth.TryParse(SchedTo.Text, out var to) ? to.ToString("hh\\:mm") : SchedTo.Text.Trim();
        st.SpeedScheduleDownloadKB = ParseInt(SchedDown.Text, 0, 0, 1000000);
        st.SpeedScheduleUploadKB = ParseInt(SchedUp.Text, 0, 0, 1000000);

        st.SendFeat = SendFeat.IsChecked == true;
        st.AutoReconnect = AutoReconnect.IsChecked == true;
        st.SendQuit = SendQuit.IsChecked == true;
        if (Enum.TryParse<ProxyKind>((ProxyType.SelectedItem as ComboBoxItem)?.Tag as string, out var proxyKind))
            st.ProxyType = proxyKind;
        st.ProxyHost = ProxyHost.Text.Trim();
        // A port that is not a number, or is outside 1–65535, leaves the previous ProxyPort
        // unchanged. For example, "70000" or "abc" keep the old value.
        if (int.TryParse(ProxyPort.Text.Trim(), out var port) && port >= 1 && port <= 65535)
            st.ProxyPort = port;
        st.ProxyUser = ProxyUser.Text.Trim();
        st.ProxyPass = ProxyPass.Password;

        if (Enum.TryParse<OverwriteRule>((OverwriteBox.SelectedItem as ComboBoxItem)?.Tag as string, out var overwrite))
            st.Overwrite = overwrite;
        st.RenameRulesEnabled = RenameEnabled.IsChecked == true;
        st.RenameRulesText = RenameRulesBox.Text.Trim();
        st.AsciiExtensions = AsciiList.Text.Trim();
        if (Enum.TryParse<OverwriteFolderRule>((FolderRuleBox.SelectedItem as ComboBoxItem)?.Tag as string, out var folderRule))
            st.OverwriteFolders = folderRule;
        st.OverwriteIgnoreZeroByte = ZeroByte.IsChecked == true;
        st.OverwritePromptTimeoutSec = ParseInt(PromptTimeout.Text, 0, 0, 3600);
        if (Enum.TryParse<OverwriteRule>((PromptTimeoutRule.SelectedItem as ComboBoxItem)?.Tag as string, out var timeoutRule))
            st.OverwritePromptTimeoutRule = timeoutRule;
        // Each smart-overwrite case reads its combo through Rule and passes its own fallback rule
        // as the second argument.
        st.SmartDestSmaller = Rule(SmDestSmaller, OverwriteRule.Resume);
        st.SmartSameSizeSameTime = Rule(SmSameSame, OverwriteRule.Skip);
        st.SmartSameSizeSourceNewer = Rule(SmSrcNewer, OverwriteRule.Overwrite);
        st.SmartSameSizeDestNewer = Rule(SmDstNewer, OverwriteRule.Skip);
        st.SmartSameSizeUnknownTime = Rule(SmUnknown, OverwriteRule.Ask);
        st.SmartDifferentSize = Rule(SmDiff, OverwriteRule.Overwrite);

        st.PreserveTimestamp = PreserveTs.IsChecked == true;
        st.PlaySounds = PlaySounds.IsChecked == true;
        st.PreserveUploadTimestamp = PreserveUpTs.IsChecked == true;
        st.SafeUpload = SafeUploadBox.IsChecked == true;
        st.SafeUploadFtp = SafeUploadFtpBox.IsChecked == true;
        // NormalizePerm returning null leaves the stored default permission unchanged, and the
        // directory permission below works the same way.
        var filePerm = SiteXferForm.NormalizePerm(DefFilePermBox.Text);
        if (filePerm != null)
            st.DefaultUploadFilePerm = filePerm;
        var dirPerm = SiteXferForm.NormalizePerm(DefDirPermBox.Text);
        if (dirPerm != null)
            st.DefaultUploadDirPerm = dirPerm;
        st.IgnorePermErrors = IgnorePermErrBox.IsChecked == true;
        st.UploadNameCase = (UploadCaseBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "AsIs";
        // Presets are stored only when TransferPresets.Validate reports no problems, and Clone
        // results are stored instead of the window's own objects. If validation reports any
        // problem, the earlier preset list stays.
        if (TransferPresets.Validate(_presets).Count == 0)
            st.TransferPresets = _presets.Select(x => x.Clone()).ToList();

        st.DefaultNavCache = (DefNavCacheBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "Never";
        st.RecycleEnabled = RecycleDefBox.IsChecked == true;
        st.RecycleOnOverwrite = RecycleOverwriteDefBox.IsChecked == true;
        // OptionValues.RecycleDir returning null keeps the earlier recycle folder, and ParseDays
        // without a value keeps the earlier retention.
        var recycleDir = OptionValues.RecycleDir(RecycleDirDefBox.Text);
        if (recycleDir != null)
            st.RecycleDir = recycleDir;
        var days = SiteNavForm.ParseDays(RecycleDaysDefBox.Text);
        if (days.HasValue)
            st.RecycleRetentionDays = days.Value;

        st.WatchSubdirs = WatchSubdirsBox.IsChecked == true;
        st.WatchMirrorDeletes = WatchDeletesBox.IsChecked == true;
        st.WatchInitialSync = (WatchInitialBox.SelectedItem as ComboBoxItem)?.Tag as string ?? "None";
        st.WatchFloodThreshold = ParseInt(WatchFloodBox.Text, 200, 1, 1000000);

        if (Enum.TryParse<AfterTransfersAction>((AfterAll.SelectedItem as ComboBoxItem)?.Tag as string, out var after))
            st.AfterTransfersAction = after;
        st.AutoRemoveCompletedSec = ParseInt(AutoRemove.Text, 0, 0, 86400);
        st.AccelerateDownloads = Accelerate.IsChecked == true;
        // A number is clamped to 2–8 and text that does not parse becomes 4. For example, "12" is
        // stored as 8 and "x" as 4.
        st.AccelerateSegments = int.TryParse(AccelSegments.Text.Trim(), out var segments) ? Math.Clamp(segments, 2, 8) : 4;
        // The same pattern applies here with a 1–10240 range and a fallback of 32.
        st.AccelerateMinMB = int.TryParse(AccelMinMB.Text.Trim(), out var minMb) ? Math.Clamp(minMb, 1, 10240) : 32;

        st.UseExcludeFilters = UseExclude.IsChecked == true;
        st.ExcludeMasks = ExcludeMasks.Text.Trim();
        st.IncludeMasks = IncludeMasks.Text.Trim();
        st.FilterCaseSensitive = FilterCaseBox.IsChecked == true;
        st.FilterApplyToFolders = FilterFoldersBox.IsChecked == true;
        st.ModeZSkipExtensions = ModeZSkip.Text.Trim();
        st.ModeZIncludeExtensions = ModeZIncBox.Text.Trim();
        st.ModeZIncludeMode = ModeZInc.IsChecked == true;

        // The External radio alone decides the choice, and any other state selects the internal
        // editor.
        st.Editor = EdExternal.IsChecked == true ? EditorChoice.External : EditorChoice.Internal;
        st.EditorFontFamily = EdFont.Text.Trim();
        st.EditorFontSize = ParseInt(EdFontSize.Text, 13, 8, 32);
        st.EditorTabSize = ParseInt(EdTab.Text, 4, 1, 16);
        st.EditorWordWrap = EdWrap.IsChecked == true;
        st.EditorTabsToSpaces = EdSpaces.IsChecked == true;
        st.EditorShowLineNumbers = EdLines.IsChecked == true;
        st.EditorHighlightLine = EdHighlight.IsChecked == true;
        st.EditorMaximized = EdMax.IsChecked == true;
        st.LocalViewerPath = ViewerPath.Text.Trim();
        // SaveWindows writes its own window options into the same object in the middle of the
        // editor fields.
        SaveWindows(st);
        st.ExternalEditorPath = EditorPath.Text.Trim();
        st.AutoUploadOnSave = AutoUpload.IsChecked == true;

        // The theme is applied from the value just written, and the owning main window is
        // refreshed only when the owner really is a MainWindow.
        App.ApplyTheme(st.Theme);
        (Owner as MainWindow)?.RefreshPanesForTheme();
        (Owner as MainWindow)?.ApplyShortcuts();
        // Saving comes last so that every field above, including those written by the helper
        // sections, is persisted together.
        st.Save();
    }
}
