using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using ObnoTra.Services;

namespace ObnoTra.Models;

[JsonConverter(typeof(TolerantObjectConverter<SiteFilter>))]
public sealed class SiteFilter
{
    /// <summary>Case-sensitive directory listings (UNIX) — FZ2
    /// cs_dir_listing.</summary>
    public bool CaseSensitive { get; set; }
    /// <summary>
    /// Defaults to true, so stored JSON lacking this key loads as an active filter.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool ApplyToFolders { get; set; } = true;
    public bool ApplyToFiles { get; set; } = true;
    public string? Include { get; set; }
    public string? Exclude { get; set; }
    /// <summary>Per-HOST listing options applied every recursive list of this
    /// site, e.g. "-A" force-all on UNIX or "/AD" on Windows (FZ2's Site
    /// Manager list-options field, but SCOPED PER SITE — FZ's global
    /// server.listoptions corrupts listings on every other host). Trusted-config
    /// class; control-stripped at send time. Honoured by LIST-style transfers
    /// only (never MLSD/NLST, which define their own output format).</summary>
    public string? RemoteListFlags { get; set; }
    /// <summary>Minimum file size in BYTES (inclusive); null = no lower bound.</summary>
    public long? MinSize { get; set; }
    /// <summary>Maximum file size in BYTES (inclusive); null = no upper bound.</summary>
    public long? MaxSize { get; set; }
    /// <summary>Only files modified AT OR AFTER this instant (site-local); null = off.</summary>
    public DateTime? ModifiedAfter { get; set; }
    /// <summary>Only files modified AT OR BEFORE this instant (site-local); null = off.</summary>
    public DateTime? ModifiedBefore { get; set; }
    /// <summary>"Only files modified in the last N days" — resolves to
    /// ModifiedAfter = now − N days (site-local) at LISTING time, so a filter
    /// saved yesterday stays rolling. null = off; this takes precedence over an
    /// explicit ModifiedAfter when both are set (set exactly one in the UI).</summary>
    public int? NewerThanDays { get; set; }

    /// <summary>
    /// A shallow copy is independent here: every member is a value type or a string.
    /// </summary>
    public SiteFilter Clone() => (SiteFilter)MemberwiseClone();

    /// <summary>
    /// ApplyToFiles is always true, and list flags and size/date bounds stay null, so the global
    /// filter never contributes them.
    /// </summary>
    public static SiteFilter FromGlobal(Settings s) => new()
    {
        Enabled       = s.UseExcludeFilters,
        ApplyToFolders = s.FilterApplyToFolders,
        ApplyToFiles  = true,
        CaseSensitive = s.FilterCaseSensitive,
        Include       = s.IncludeMasks,
        Exclude       = s.ExcludeMasks,
    };

    /// <summary>True when ANY of the extra size/date criteria is set (i.e. the
    /// listing SERVER-SIDE predicate may be possible, and its client fallback is
    /// needed). Pure — mirrors the "HasSizeDate" editor property so the engine
    /// can branch.</summary>
    [JsonIgnore]
    public bool HasSizeDate => MinSize.HasValue || MaxSize.HasValue
                               || ModifiedAfter.HasValue || ModifiedBefore.HasValue
                               || NewerThanDays.HasValue;
}
