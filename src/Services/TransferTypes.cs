/*
 * Collects the enums shared by transfer, comparison, display, proxy and scheduling code.
 */
using System.Windows;

namespace ObnoTra.Services;

public enum AfterTransfersAction { None, Notify, Sleep, Hibernate, Shutdown, ExitApp }

/// <summary>
/// Size is the first member, so a default CompareMode value means Size.
/// </summary>
public enum CompareMode { Size, SizeAndTime, Hash }

public enum CompareState { None, OnlyHere, Different, NewerHere, OlderHere }

public enum DateTimeStyle { Default, Tr, Iso }

public enum DiffState { Same, Changed, Removed, Added }

public enum DoubleClickAction { Open, Transfer, Preview }

public enum EditorChoice { Internal, External }

public enum FilterDecision { Include, Excluded, Unknown }

public enum LinkResolveMode { Detect, ByExtension, AlwaysFile, AlwaysFolder }

public enum OverwriteFolderRule { Merge, Skip, Rename }

/// <summary>
/// Ask is the first member, so an uninitialised OverwriteRule defaults to Ask.
/// </summary>
public enum OverwriteRule { Ask, Overwrite, Skip, Resume, Rename, OverwriteIfNewer, Smart }

public enum PreviewType { Unsupported, Text, Image, TooLarge, Unknown }

/// <summary>
/// Members have implicit values set by position, so inserting one in the middle shifts the numbers
/// of all later members.
/// </summary>
public enum ProxyKind { None, Socks5, Socks4, Http, System, Socks4a, FtpUserAtHost, FtpBlueCoat }

public enum RestoreConflict { Skip, Rename, Replace }

public enum ShortcutScope { Window, Pane, Both }

public enum SiteGroup { Servers, Cloud, Web, Panel }

public enum SizeFormat { Adaptive, Kilobytes, Bytes }

public enum SkipReason { None, NameCollision }

public enum StartupAction { None, ShowSiteManager }

public enum TaskKind { SyncUpload, SyncDownload, Distribute, Backup, Verify, VaultBackup }

public enum TransferDirection { Download, Upload }

/// <summary>
/// Bekliyor is the first member, so a default TransferStatus value is Bekliyor.
/// </summary>
public enum TransferStatus { Bekliyor, Aktarılıyor, Tamamlandı, Hata, İptal, Atlandı }
