namespace ObnoTra.Services.Scan;

/// <summary>Tarama seçenekleri.</summary>
public sealed class ScanOptions
{
    /// <summary>PHP and suspicious files are read and searched for attack patterns.</summary>
    public bool Content { get; init; } = true;
    /// <summary>WordPress core integrity and version checks against api.wordpress.org.</summary>
    public bool WordPress { get; init; } = true;
    /// <summary>The site's public address; exposed files found are tried there (HEAD only).</summary>
    public string? SiteUrl { get; init; }
    /// <summary>WordPress core files changed within this many days are reported.</summary>
    public int RecentDays { get; init; } = 7;
    /// <summary>Larger files are not read (the reader's own limit is 4 MiB).</summary>
    public long MaxFileBytes { get; init; } = 2 * 1024 * 1024;
    public int MaxContentFiles { get; init; } = 5000;
    /// <summary>The listing stops here; the report then says it may be incomplete.</summary>
    public int MaxListedFiles { get; init; } = 200_000;
}

/// <summary>Tek bulgu. Category is the rule family ("konum", "ad", "açıkta", "içerik", "çekirdek", "sürüm", "değişiklik").</summary>
public sealed record Finding(Severity Severity, string Category, string Path, string Title, string Detail, string Advice);

/// <summary>Tarama raporu.</summary>
public sealed class ScanReport
{
    public int FilesListed { get; set; }
    public int FilesRead { get; set; }
    /// <summary>The listing stopped at a limit (depth or MaxListedFiles).</summary>
    public bool Truncated { get; set; }
    public string? WordPressVersion { get; set; }
    public List<string> Notes { get; } = [];
    public List<Finding> Findings { get; } = [];
    /// <summary>(path, title) pairs already reported, so a finding is added once.</summary>
    public HashSet<(string, string)> Seen { get; } = [];

    public int Count(Severity s) => Findings.Count(f => f.Severity == s);
}
