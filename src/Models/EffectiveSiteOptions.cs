/*
 * Resolves a site's effective connection, listing and upload options once, when the object is
 * built. Each value is taken from the first source that yields one: the site's own Options, then
 * the transfer preset (the pinned one, else one chosen by TransferPresets.ForSite), then the
 * global Settings, then a hard-coded default. Everything except the filter is computed eagerly and
 * exposed read-only. The filter is built on first read and cached. RemoteListFlags reads only the
 * site's own filter, never the global masks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTra.Services;

namespace ObnoTra.Models;

/// <summary>The site's knobs with the global fallbacks resolved. Read this,
/// not the raw nullables. Legacy site ⇒ every field equals the old global defaults.</summary>
public sealed class EffectiveSiteOptions
{
    /// <summary>
    /// The site's filter reference, not a copy. Changes to it before the first Filter read show up
    /// in Filter, and RemoteListFlags always reads it live.
    /// </summary>
    private readonly SiteFilter? _siteFilter;
    /// <summary>
    /// Kept only so Filter can build a global snapshot lazily.
    /// </summary>
    private readonly Settings _settings;
    /// <summary>
    /// Cache for Filter. Once set, later changes to the site or global masks are no longer seen.
    /// </summary>
    private SiteFilter? _filter;
    /// <summary>
    /// A null site or null Options leaves only the preset, global and default layers in play.
    /// </summary>
    internal EffectiveSiteOptions(Site site, Settings s)
    {
        var o = site?.Options;
        var pin = o?.PinnedPreset;
        // A pin wins even when its Preset is null; in that case there is no preset layer at all.
        TransferPreset? chosen = pin is not null ? pin.Preset : TransferPresets.ForSite(site, s);
        Preset = chosen?.Clone();
        FilterFromSite = o?.Filter is not null;
        _siteFilter = o?.Filter;
        _settings = s;
        // The legacy Site.Mode only promotes "Active". A site whose mode is not Active falls
        // through to the global default, then to "Passive".
        DataConnection = OptionValues.Normalize(o?.DataConnection, OptionValues.DataConnection)
            ?? (site is not null && site.Mode == ConnectionMode.Active ? "Active" : null)
            ?? OptionValues.Normalize(s.DefaultDataConnection, OptionValues.DataConnection) ?? "Passive";
        ServerType = OptionValues.Normalize(o?.ServerType, OptionValues.ServerType) ?? "Auto";
        // Order: a site option string, then an explicit Ascii/Binary on the legacy
        // Site.TransferType, then the preset's string, then the global enum. An undefined global
        // enum value becomes Auto.
        TransferType = OptionValues.Normalize(o?.TransferType, OptionValues.TransferType) switch
        {
            "Ascii"  => TransferMode.Ascii,
            "Binary" => TransferMode.Binary,
            "Auto"   => TransferMode.Auto,
            _ when site is not null && (site.TransferType == TransferMode.Binary || site.TransferType == TransferMode.Ascii)
                => site.TransferType,            // explicit site value wins over preset
            _ when (OptionValues.Normalize(chosen?.TransferType, OptionValues.TransferType)) is { } tt => tt switch
            {
                "Ascii"  => TransferMode.Ascii,
                "Binary" => TransferMode.Binary,
                _        => TransferMode.Auto,
            },
            _ => Enum.IsDefined(s.DefaultTransferType) ? s.DefaultTransferType : TransferMode.Auto,
        };
        ListingsServerLocal = o?.ListingsServerLocal ?? false;
        AutoTimeZone = o?.AutoTimeZone ?? false;
        // These three have no preset layer: site value, else the global.
        UseNlst = o?.UseNlst ?? s.ListUseNlst;
        ForceList = o?.ForceList ?? s.ListForceList;
        ShowHidden = o?.ShowHidden ?? s.RemoteShowHidden;
        // A site value is clamped to 0..20 (50 → 20); the global is only floored (−3 → 0, 40 stays
        // 40).
        RetryAttempts = o?.RetryAttempts is { } ra ? Math.Clamp(ra, 0, 20) : Math.Max(0, s.RetryAttempts);
        // For example, 600 → 300 and −5 → 0.
        RetryDelaySec = Math.Clamp(o?.RetryDelaySec ?? s.RetryDelaySec, 0, 300);
        AddressFamily = OptionValues.Normalize(o?.AddressFamily, OptionValues.AddressFamily)
            ?? OptionValues.Normalize(s.DefaultAddressFamily, OptionValues.AddressFamily) ?? "Auto";
        ParentMode = OptionValues.Normalize(o?.ParentMode, OptionValues.ParentMode)
            ?? OptionValues.Normalize(s.DefaultParentMode, OptionValues.ParentMode) ?? "Logical";
        // A positive site count wins as is. Otherwise the preset count is clamped to 1..32 (64 →
        // 32), else the global applies. The outer Max makes a global 0 become 1.
        MaxConnections = Math.Max(1, site is { MaxConnections: > 0 } ? site.MaxConnections
            : chosen?.MaxConnections is { } pm ? Math.Clamp(pm, 1, 32) : s.PerSiteMaxConcurrent);
        GatewayKind = OptionValues.Normalize(o?.GatewayLogin?.Kind, OptionValues.GatewayKind) ?? "None";
        // Exposed only when the kind is not "None", as a shallow memberwise copy.
        Gateway = GatewayKind == "None" ? null : o!.GatewayLogin!.Clone();
        // With no override mode, NoProxy on the site means "None"; otherwise "Global".
        ProxyMode = OptionValues.Normalize(o?.ProxyOverride?.Mode, OptionValues.ProxyMode)
            ?? (site?.NoProxy == true ? "None" : "Global");
        Proxy = ProxyMode == "Custom" ? o!.ProxyOverride!.Clone() : null;
        OtpMode = OptionValues.Normalize(o?.OtpMode, OptionValues.OtpMode) ?? "None";
        // ToArray gives this object its own list, so later edits to the site's commands don't
        // reach it.
        PostLoginCommands = o?.PostLoginCommands?.ToArray() ?? [];
        // Only presence is recorded; the protected value itself is not kept here.
        HasAcct = !string.IsNullOrEmpty(o?.AcctProtected);
        HostCommand = o?.HostCommand ?? false;
        DefaultFilePerm = OptionValues.UploadPerm(
            o?.DefaultFilePerm ?? chosen?.DefaultFilePerm ?? s.DefaultUploadFilePerm);
        DefaultDirPerm = OptionValues.UploadPerm(
            o?.DefaultDirPerm ?? chosen?.DefaultDirPerm ?? s.DefaultUploadDirPerm);
        IgnorePermErrors = o?.IgnorePermErrors ?? chosen?.IgnorePermErrors ?? s.IgnorePermErrors;
        NameCase = OptionValues.Normalize(o?.NameCase, OptionValues.NameCase)
            ?? OptionValues.Normalize(chosen?.NameCase, OptionValues.NameCase)
            ?? OptionValues.Normalize(s.UploadNameCase, OptionValues.NameCase) ?? "AsIs";
        ApplyRenameRules = o?.ApplyRenameRules ?? chosen?.ApplyRenameRules ?? s.RenameRulesEnabled;
        SafeUploadFtp = o?.SafeUploadFtp ?? chosen?.SafeUploadFtp ?? s.SafeUploadFtp;
        // No per-site layer: preset, else global.
        PreserveUploadTimestamp = chosen?.PreserveUploadTimestamp ?? s.PreserveUploadTimestamp;
        NavCache = OptionValues.Normalize(o?.NavCache, OptionValues.NavCache)
            ?? OptionValues.Normalize(s.DefaultNavCache, OptionValues.NavCache) ?? "Never";
        RecycleEnabled = o?.RecycleEnabled ?? s.RecycleEnabled;
        // Forced false whenever recycling is off, whatever the site or global overwrite flag says.
        RecycleOnOverwrite = RecycleEnabled && (o?.RecycleOnOverwrite ?? s.RecycleOnOverwrite);
        RecycleDir = OptionValues.RecycleDir(o?.RecycleDir ?? s.RecycleDir) ?? ".obnotra-cop";
        // Clamped to 0..36500 days.
        RecycleRetentionDays = Math.Clamp(o?.RecycleRetentionDays ?? s.RecycleRetentionDays, 0, 36500);
        ShellUploadMenu = o?.ShellUploadMenu ?? false;
        SftpPosixRename = OptionValues.Normalize(o?.SftpPosixRename, OptionValues.SftpPosixRename) ?? "Auto";
        // True only when the site explicitly stored true; null and false both give false.
        WebDavCrossHostRedirect = o is not null && o.WebDavCrossHostRedirect == true;
    }

    /// <summary>The site's filter — its OWN copy, or a snapshot of the GLOBAL
    /// masks when it doesn't override.</summary>
    public SiteFilter Filter => _filter ??= _siteFilter?.Clone() ?? SiteFilter.FromGlobal(_settings);

    /// <summary>True when the site stores its own filter.</summary>
    public bool FilterFromSite { get; }

    /// <summary>The enabled per-site list-options string for LIST-style
    /// requests, or null.</summary>
    public string? RemoteListFlags
    {
        get
        {
            var f = _siteFilter;
            // Returns flags only for an enabled filter with a non-empty string. The global
            // snapshot never contributes flags.
            return f is { Enabled: true, RemoteListFlags: { Length: > 0 } rf } ? rf : null;
        }
    }
    /// <summary>
    /// Always at least 1 (see constructor).
    /// </summary>
    public int MaxConnections { get; }
    public string DataConnection { get; }
    public string ServerType { get; }
    public TransferMode TransferType { get; }
    public bool ListingsServerLocal { get; }
    /// <summary>Per-site automatic time-zone detection; off unless the site enables it.</summary>
    public bool AutoTimeZone { get; }
    /// <summary>Sites-only toggles: LIST vs NLST, LIST-all.</summary>
    public bool UseNlst { get; }
    public bool ForceList { get; }
    public bool ShowHidden { get; }
    /// <summary>
    /// At most 20 only when the site sets it; a global value above 20 passes through.
    /// </summary>
    public int  RetryAttempts { get; }
    public int  RetryDelaySec { get; }
    public string AddressFamily { get; }
    /// <summary>Logical | From | Anywhere.</summary>
    public string ParentMode { get; }
    public string GatewayKind { get; }
    public SiteGateway? Gateway { get; }
    public string ProxyMode { get; }
    public SiteProxy? Proxy { get; }
    public string OtpMode { get; }
    public IReadOnlyList<string> PostLoginCommands { get; }
    public bool HasAcct { get; }
    public bool HostCommand { get; }
    /// <summary>Upload permissions: a per-site value overrides the preset and the
    /// global one. Null ⇒ no chmod.</summary>
    public int? DefaultFilePerm { get; }
    public int? DefaultDirPerm { get; }
    public bool IgnorePermErrors { get; }
    public string NameCase { get; }
    public bool ApplyRenameRules { get; }
    public bool SafeUploadFtp { get; }
    /// <summary>The resolved transfer preset (the pinned one, else the one chosen
    /// for the site from settings). Null when none applies.</summary>
    public TransferPreset? Preset { get; }
    /// <summary>Name of the resolved preset, or null.</summary>
    public string? PresetName => Preset?.Name;
    /// <summary>Identity of the resolved preset's transfer-affecting fields; a
    /// change detector alongside Preset.</summary>
    public string PresetSig => Preset is { } p
        ? $"{p.Name}|{p.TransferType}|{p.MaxConnections}|{p.SafeUploadFtp}|{p.NameCase}|{p.ApplyRenameRules}|{p.PreserveUploadTimestamp}|{p.DefaultFilePerm}|{p.DefaultDirPerm}|{p.IgnorePermErrors}"
        : "-";
    public bool PreserveUploadTimestamp { get; }
    public string NavCache { get; }
    public bool ShellUploadMenu { get; }
    public bool RecycleEnabled { get; }
    /// <summary>
    /// Never true while RecycleEnabled is false.
    /// </summary>
    public bool RecycleOnOverwrite { get; }
    public string RecycleDir { get; }
    public int RecycleRetentionDays { get; }
    /// <summary>SFTP rename mode: "Auto" | "Posix" | "Deprecated".</summary>
    public string SftpPosixRename { get; }
    /// <summary>FZ fz3_webdav_enable_redirects toggle. False when unset.</summary>
    public bool WebDavCrossHostRedirect { get; }
}
