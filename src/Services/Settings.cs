using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Services
{
    /// <summary>
    /// Holds every user preference and is stored as one JSON file. A key missing from the file
    /// keeps the initializer value below, so new properties need a sensible default here.
    /// </summary>
    public class Settings
    {
        public string ExternalEditorPath { get; set; } = "";
        public List<ExternalCommand> ExternalCommands { get; set; } = [];
        public EditorChoice Editor { get; set; }
        public int EditorTabSize { get; set; } = 4;
        public bool EditorShowLineNumbers { get; set; } = true;
        public bool EditorHighlightLine { get; set; } = true;
        public string EditorFontFamily { get; set; } = "";
        public int EditorFontSize { get; set; } = 13;
        public string LocalViewerPath { get; set; } = "";

        public bool DragOutToExplorer { get; set; }
        public bool DragOutStreamMode { get; set; }
        public string DefaultLocalPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        public bool AutoUploadOnSave { get; set; } = true;
        public bool EditorWordWrap { get; set; }
        public bool EditorTabsToSpaces { get; set; }
        public bool EditorMaximized { get; set; }
        public bool ShowHiddenLocal { get; set; }

        public string Theme { get; set; } = "System";
        public string IconSet { get; set; } = "Auto";
        public bool ShowRoomTitles { get; set; } = true;
        public bool GroupSitesByType { get; set; } = true;
        public string Language { get; set; } = "tr";
        public bool CheckUpdates { get; set; } = true;
        public string GlobalClientCertFile { get; set; } = "";
        public string? GlobalClientCertPasswordProtected { get; set; }
        public DateTime? LastUpdateCheck { get; set; }
        public string UpdateChannel { get; set; } = "";
        public string HighestSeenVersion { get; set; } = "";

        public double WindowWidth { get; set; } = 1280;
        public double WindowHeight { get; set; } = 800;
        public bool WindowMaximized { get; set; }
        public bool ShowSitesSidebar { get; set; } = true;
        public bool ShowRemoteTree { get; set; }
        public double SitesSidebarWidth { get; set; } = 230;
        public double BottomPanelHeight { get; set; } = 170;

        public bool SshCompression { get; set; }
        public int SshLogLevel { get; set; }
        public Dictionary<string, string> KnownHostKeys { get; set; } = [];
        public Dictionary<string, List<string>> PreApprovedHostKeys { get; set; } = [];
        public List<SshCertAuthority> SshCertAuthorities { get; set; } = [];
        public List<string> SshRevokedKeys { get; set; } = [];
        public List<string> StrictHostKeys { get; set; } = [];
        /// <summary>
        /// Computed from LinkGuardMode with a case-insensitive compare. JsonIgnore keeps it out of
        /// the file.
        /// </summary>
        [JsonIgnore] public bool LinkGuardStrict => string.Equals(LinkGuardMode, "Strict", StringComparison.OrdinalIgnoreCase);
        public Dictionary<string, string> TrustedCertificates { get; set; } = [];
        public string SshCipherOrder { get; set; } = "";
        public string SshMacOrder { get; set; } = "";
        public string SshKexOrder { get; set; } = "";
        public string DefaultPrivateKeyFile { get; set; } = "";
        public int MasterLockIdleMinutes { get; set; }
        public bool MasterPasswordEnabled { get; set; }
        public string? MasterPasswordSalt { get; set; }
        public string MasterPasswordVerifier { get; set; } = "";

        public string WritableDirWarned { get; set; } = "";
        public string LastHestiaUrl { get; set; } = "";
        public string LastPanelHost { get; set; } = "";
        public List<string> QuickConnectHistory { get; set; } = [];

        public StartupAction Startup { get; set; }
        public bool AskOnFirstContact { get; set; } = true;
        public bool MarkDownloadsFromInternet { get; set; } = true;

        public bool AccelerateDownloads { get; set; }
        public int GlobalMaxConcurrent { get; set; } = 6;
        public int PerSiteMaxConcurrent { get; set; } = 2;
        public int AccelerateSegments { get; set; } = 4;
        public int AccelerateMinMB { get; set; } = 32;
        /// <summary>
        /// Semicolon-separated extensions without leading dots. The same format is used by
        /// ModeZIncludeExtensions and AsciiExtensions.
        /// </summary>
        public string ModeZSkipExtensions { get; set; } = "zip;rar;7z;gz;tgz;bz2;xz;zst;lz;lzma;cab;jpg;jpeg;png;gif;webp;heic;avif;mp3;aac;ogg;opus;flac;m4a;mp4;m4v;mkv;avi;mov;webm;wmv;pdf;docx;xlsx;pptx;odt;ods;odp;apk;jar;war;ipa;iso;woff;woff2;epub";
        public string ModeZIncludeExtensions { get; set; } = "txt;htm;html;xhtml;css;js;mjs;json;xml;svg;csv;tsv;md;log;ini;cfg;conf;yml;yaml;toml;php;pl;py;rb;sh;cgi;asp;aspx;jsp;sql;htaccess;bmp;dat;doc;xls;ppt;rtf;pdf;exe;dll;swf;c;h;cpp;cs;java;go;rs;tex";
        public bool ModeZIncludeMode { get; set; } = true;
        public int ConnectTimeoutSec { get; set; } = 20;
        public int RetryAttempts { get; set; } = 2;
        public int RetryDelaySec { get; set; } = 5;
        public int TransferRetryCount { get; set; } = 3;
        public bool AutoReconnect { get; set; } = true;

        public CompareMode PanelCompareMode { get; set; } = CompareMode.SizeAndTime;

        public string AnonymousEmail { get; set; } = "user@example.com";
        public Guid LastVaultSiteId { get; set; }
        public string LastVaultPath { get; set; } = "/obnotra-kasa";
        public bool SendQuit { get; set; }
        public bool SendFeat { get; set; } = true;

        public OverwriteRule Overwrite { get; set; }
        public bool RenameRulesEnabled { get; set; }
        public string RenameRulesText { get; set; } = "";
        public OverwriteFolderRule OverwriteFolders { get; set; }
        public string AsciiExtensions { get; set; } = "txt;htm;html;xhtml;css;js;mjs;ts;json;xml;svg;csv;tsv;md;markdown;rst;log;ini;cfg;conf;config;yml;yaml;toml;php;phtml;pl;pm;py;rb;sh;bash;cgi;asp;aspx;jsp;tpl;twig;sql;htaccess;htpasswd;env;properties;bat;cmd;ps1;vbs;c;h;cpp;hpp;cs;java;go;rs;kt;swift;lua;r;m;tex;bib;srt;vtt;po;pot;csproj;sln;gitignore;editorconfig";
        public bool OverwriteIgnoreZeroByte { get; set; } = true;
        public int OverwritePromptTimeoutSec { get; set; }
        public OverwriteRule OverwritePromptTimeoutRule { get; set; } = OverwriteRule.Skip;
        public OverwriteRule SmartDestSmaller { get; set; } = OverwriteRule.Resume;
        public OverwriteRule SmartSameSizeSameTime { get; set; } = OverwriteRule.Skip;
        public OverwriteRule SmartSameSizeUnknownTime { get; set; }
        public OverwriteRule SmartSameSizeSourceNewer { get; set; } = OverwriteRule.Overwrite;
        public OverwriteRule SmartSameSizeDestNewer { get; set; } = OverwriteRule.Skip;
        public OverwriteRule SmartDifferentSize { get; set; } = OverwriteRule.Overwrite;

        public bool ConfirmDelete { get; set; } = true;
        public bool PreserveTimestamp { get; set; } = true;
        public bool PreserveUploadTimestamp { get; set; } = true;
        public bool SafeUpload { get; set; } = true;
        public bool SafeUploadFtp { get; set; }
        public bool IgnorePermErrors { get; set; }
        public AfterTransfersAction AfterTransfersAction { get; set; }
        public int AutoRemoveCompletedSec { get; set; }
        public bool Lockstep { get; set; }
        public bool PlaySounds { get; set; }
        public bool QueueAddPaused { get; set; }
        public string DefaultUploadFilePerm { get; set; } = "";
        public string DefaultUploadDirPerm { get; set; } = "";
        public string UploadNameCase { get; set; } = "AsIs";

        [JsonConverter(typeof(TolerantPresetListConverter))]
        public List<TransferPreset> TransferPresets { get; set; } = [];

        public bool StartWithPwd { get; set; } = true;
        public DoubleClickAction DoubleClick { get; set; }
        public bool ConfirmDragDrop { get; set; }
        public LinkResolveMode LinkResolve { get; set; }

        public int DataConnectTimeoutSec { get; set; } = 20;
        public string DefaultDataConnection { get; set; } = "Passive";
        public string DefaultAddressFamily { get; set; } = "Auto";
        public bool RemoteShowHidden { get; set; }
        public bool ListForceList { get; set; }
        public bool ListUseNlst { get; set; }
        public TransferMode DefaultTransferType { get; set; }
        public string DefaultParentMode { get; set; } = "Logical";
        public string LinkGuardMode { get; set; } = "Standard";
        public string DefaultNavCache { get; set; } = "Never";
        public bool RecycleEnabled { get; set; }
        public bool RecycleOnOverwrite { get; set; }
        public string RecycleDir { get; set; } = ".obnotra-cop";
        public int RecycleRetentionDays { get; set; }
        public bool WatchSubdirs { get; set; }
        public bool WatchMirrorDeletes { get; set; }
        public string WatchInitialSync { get; set; } = "None";
        public int WatchFloodThreshold { get; set; } = 200;

        public bool NaturalSort { get; set; } = true;
        public string PaneFontFamily { get; set; } = "";
        public int PaneFontSize { get; set; } = 13;
        public SizeFormat SizeFormat { get; set; }
        public DateTimeStyle DateTimeFormat { get; set; }
        public PaneColumnLayout? LocalColumns { get; set; }
        public PaneColumnLayout? RemoteColumns { get; set; }

        public string ShortcutScheme { get; set; } = "Default";
        public Dictionary<string, string> ShortcutOverrides { get; set; } = [];

        public bool ShowQuickBar { get; set; } = true;
        public bool BigToolbarIcons { get; set; }
        public bool ToolbarSiteManagerButton { get; set; } = true;
        public bool ToolbarDisconnectButton { get; set; } = true;
        public bool PaneToolbarHome { get; set; } = true;
        public bool PaneToolbarUp { get; set; } = true;
        public bool PaneToolbarRefresh { get; set; } = true;
        public bool PaneToolbarNewFolder { get; set; } = true;
        public bool PaneToolbarFilter { get; set; } = true;
        public bool PaneToolbarBackForward { get; set; } = true;
        public bool ConfirmDeleteLocal { get; set; } = true;
        public bool ConfirmExitWhileTransferring { get; set; } = true;
        public bool ConfirmQueueCancel { get; set; }
        public bool ConfirmCloseTabWhileTransferring { get; set; } = true;
        public bool ShowErrorDialogs { get; set; } = true;
        public bool QueueGridLines { get; set; }

        public bool SoundConnected { get; set; }
        public bool SoundDisconnected { get; set; }
        public bool SoundTransferDone { get; set; }
        public string SoundConnectedFile { get; set; } = "";
        public string SoundDisconnectedFile { get; set; } = "";
        public string SoundTransferDoneFile { get; set; } = "";
        public bool SoundTransferError { get; set; } = true;
        public string SoundTransferErrorFile { get; set; } = "";
        public bool SoundQueueDone { get; set; } = true;
        public string SoundQueueDoneFile { get; set; } = "";

        public bool KeepAliveLog { get; set; }
        public int KeepAliveSec { get; set; } = 60;
        public int KeepAliveMaxMinutes { get; set; } = 30;
        public int KeepAliveRandomMin { get; set; } = 15;
        public int KeepAliveRandomMax { get; set; } = 60;
        public string KeepAliveCommands { get; set; } = "NOOP;PWD;TYPE I";
        public bool ShowWelcomeMessage { get; set; }

        public int ActivePortMin { get; set; }
        public int ActivePortMax { get; set; }
        public string ActiveExternalIp { get; set; } = "";
        public bool UpnpEnabled { get; set; }
        public string UpnpDeviceUrl { get; set; } = "";
        public int UpnpLeaseSec { get; set; } = 3600;

        /// <summary>
        /// A value of 0 in the KB limits below means the limit is unset. Load moves a nonzero
        /// SpeedLimitKB into the two per-direction limits.
        /// </summary>
        public int ResumeToleranceBytes { get; set; }
        public int TransferBufferKB { get; set; } = 64;
        public int SpeedLimitKB { get; set; }
        public int DownloadLimitKB { get; set; }
        public int UploadLimitKB { get; set; }
        public bool SpeedScheduleEnabled { get; set; }
        public string SpeedScheduleFrom { get; set; } = "09:00";
        public string SpeedScheduleTo { get; set; } = "18:00";
        public int SpeedScheduleDownloadKB { get; set; }
        public int SpeedScheduleUploadKB { get; set; }

        public string EditorColorScheme { get; set; } = "Auto";
        public EditorColorScheme EditorCustomColors { get; set; } = ObnoTra.Services.EditorColorScheme.Light();
        public bool EditorTagTooltips { get; set; } = true;
        public string SnippetDir { get; set; } = "";
        public string LogColorCommand { get; set; } = "#0078D4";
        public string LogColorResponse { get; set; } = "#2EA043";
        public string LogColorWarn { get; set; } = "#C58A00";
        public string LogColorError { get; set; } = "#D13A3A";
        public string LogColorInfo { get; set; } = "";
        public string LogFontFamily { get; set; } = "";
        public int LogFontSize { get; set; } = 12;
        public int LogMaxLines { get; set; } = 3000;
        public bool LogShowCommands { get; set; } = true;
        public bool LogTimestamps { get; set; } = true;
        public bool LogToFile { get; set; }
        public bool LogRawListing { get; set; }
        public string LogFileDir { get; set; } = "";
        public int LogKeepDays { get; set; } = 30;
        public bool UseExcludeFilters { get; set; } = true;
        public string ExcludeMasks { get; set; } = ".git;.svn;.hg;node_modules;.DS_Store;Thumbs.db;*.tmp;*.log;desktop.ini";
        public string IncludeMasks { get; set; } = "";
        public bool FilterCaseSensitive { get; set; }
        public bool FilterApplyToFolders { get; set; } = true;

        public ProxyKind ProxyType { get; set; }
        public string ProxyHost { get; set; } = "";
        public int ProxyPort { get; set; } = 1080;
        public string ProxyUser { get; set; } = "";
        public string? ProxyPassEnc { get; set; }

        /// <summary>
        /// Only the protected form in ProxyPassEnc is written to disk. The getter yields "" when
        /// Unprotect returns null. Each set stores a freshly protected string.
        /// </summary>
        [JsonIgnore]
        public string ProxyPass
        {
            get => Secrets.Unprotect(ProxyPassEnc) ?? "";
            set => ProxyPassEnc = Secrets.Protect(value);
        }

        /// <summary>
        /// Enums are written by name. Renaming an enum member makes older files fail to parse, and
        /// Load then falls back to defaults for every setting.
        /// </summary>
        static readonly JsonSerializerOptions JsonOpts = new()
        { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        /// <summary>
        /// Static, so saves from different instances are serialized too. Without it, two saves
        /// would write the same .tmp file at once.
        /// </summary>
        static readonly object SaveLock = new();

        public static bool LoadError { get; private set; }
        public static bool Loaded { get; private set; }

        public static Settings Load()
        {
            // Set before reading, even if reading fails, so that Save is allowed afterwards. A
            // corrupt file is copied aside first, because the next Save replaces it.
            Loaded = true;
            var path = AppPaths.SettingsFile;
            try
            {
                if (File.Exists(path))
                {
                    // A file holding only the JSON literal null deserializes to null and gets
                    // defaults.
                    var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), JsonOpts) ?? new Settings();
                    // One-time migration of the old single limit. It runs only while both new
                    // limits are 0, and zeroing SpeedLimitKB stops it from running again. Example:
                    // SpeedLimitKB=500 with Download=0 and Upload=0 becomes Download=500,
                    // Upload=500, SpeedLimitKB=0.
                    if (s.SpeedLimitKB > 0 && s.DownloadLimitKB == 0 && s.UploadLimitKB == 0)
                    {
                        s.DownloadLimitKB = s.UploadLimitKB = s.SpeedLimitKB;
                        s.SpeedLimitKB = 0;
                    }
                    // An explicit null in the JSON replaces the initializer, so these lines
                    // restore empty collections. KnownHostKeys must be non-null before it is
                    // migrated on the next line.
                    s.KnownHostKeys ??= new Dictionary<string, string>();
                    HostKeyTrust.MigrateKnownHostKeys(s.KnownHostKeys);
                    s.SshCertAuthorities ??= [];
                    // Drops entries stored as null in the array, such as [null].
                    s.SshCertAuthorities.RemoveAll(ca => ca == null);
                    s.SshRevokedKeys ??= [];
                    s.StrictHostKeys ??= [];
                    return s;
                }
            }
            catch
            {
                // Reached on any read or parse failure. The caller sees LoadError and receives
                // defaults.
                LoadError = true;
                try
                {
                    // The copy name ends with a 14-digit local timestamp from year down to second.
                    // Invariant culture keeps the digits ASCII. A second failure within the same
                    // second overwrites the earlier copy. Failure to copy is ignored.
                    if (File.Exists(path))
                        File.Copy(path, path + ".bozuk-" + DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), true);
                }
                catch { }
            }
            // Also reached on first run, when no file exists yet.
            return new Settings();
        }

        public static bool PersistDisabled { get; set; }

        public void Save()
        {
            // Does nothing until Load has run, so a Settings created before loading cannot
            // overwrite the file with defaults.
            if (PersistDisabled || !Loaded) return;
            lock (SaveLock)
            {
                var path = AppPaths.SettingsFile;
                var tmp = path + ".tmp";
                // The JSON is written to a temporary file and then moved over the real one, so the
                // real file is never left half-written. The move uses overwrite because the target
                // usually exists.
                File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOpts));
                File.Move(tmp, path, true);
            }
        }
    }

    /// <summary>
    /// Decides which settings a restored backup may change. Only the names listed here come from
    /// the backup; everything else stays as it is on this machine.
    /// </summary>
    internal static class SettingsImportGuard
    {
        /// <summary>
        /// Entries must match property names exactly, with an ordinal compare. BackupJson
        /// dereferences GetProperty(name) with !, so a misspelled or renamed entry throws there.
        /// </summary>
        internal static readonly IReadOnlySet<string> FromBackup = new HashSet<string>(StringComparer.Ordinal)
        {
            "Theme", "IconSet", "Language", "ShowRoomTitles", "GroupSitesByType",
            "ShowSitesSidebar", "SitesSidebarWidth", "BottomPanelHeight",
            "ShowRemoteTree", "NaturalSort", "PaneFontSize", "SizeFormat", "DateTimeFormat",
            "LocalColumns", "RemoteColumns", "ShowQuickBar", "QueueGridLines",
            "ToolbarSiteManagerButton", "ToolbarDisconnectButton",
            "PaneToolbarHome", "PaneToolbarUp", "PaneToolbarRefresh",
            "PaneToolbarNewFolder", "PaneToolbarFilter", "PaneToolbarBackForward",
            "BigToolbarIcons",
            "EditorWordWrap", "EditorShowLineNumbers", "EditorHighlightLine",
            "EditorFontSize", "EditorTagTooltips",
            "LogFontSize", "LogTimestamps",
        };

        /// <summary>
        /// Writes only the listed properties. These options have no enum converter, so enums come
        /// out as numbers here, unlike in the settings file.
        /// </summary>
        internal static string BackupJson(Settings settings)
        {
            var dto = FromBackup.ToDictionary(
                name => name,
                name => typeof(Settings).GetProperty(name)!.GetValue(settings));
            return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Overwrites every writable public property of incoming that is not listed with the value
        /// from current. Lists and dictionaries are assigned by reference, so afterwards incoming
        /// shares them with current.
        /// </summary>
        public static void PreserveLocal(Settings incoming, Settings current)
        {
            foreach (var prop in typeof(Settings).GetProperties(BindingFlags.Instance | BindingFlags.Public)
                         .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0
                                     && p.GetSetMethod() != null && !FromBackup.Contains(p.Name))
                         .OrderBy(p => p.IsDefined(typeof(JsonIgnoreAttribute), true) ? 0 : 1)
                         .ToList())
                prop.SetValue(incoming, prop.GetValue(current));
            // Public instance fields are handled the same way. Readonly fields are skipped.
            foreach (var f in typeof(Settings).GetFields(BindingFlags.Instance | BindingFlags.Public))
                if (!f.IsInitOnly && !FromBackup.Contains(f.Name))
                    f.SetValue(incoming, f.GetValue(current));

            // Listed values are still checked. An unknown language code, theme or icon set from
            // the backup falls back to current's value. The three System theme names pass without
            // a lookup.
            if (!L10n.Available.Any(a => a.Code == incoming.Language))
                incoming.Language = current.Language;
#if WINDOWS
            if (incoming.Theme is not ("System" or "SystemDark" or "SystemLight")
                && Themes.Find(incoming.Theme) == null)
                incoming.Theme = current.Theme;
#endif
            if (incoming.IconSet != "Auto" && !Icons.Sets.Any(s => s.Id == incoming.IconSet))
                incoming.IconSet = current.IconSet;
        }
    }
}
