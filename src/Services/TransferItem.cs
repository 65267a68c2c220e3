/*
 * A queue entry pairs a site, a direction and a local and remote path with per-file data such as
 * size, date and resume point. Observable progress fields notify bound views, and partial hooks
 * also refresh the labels derived from them. Internal fields hold the staging path, cancellation
 * source and claim state for the code that runs the entry.
 */
using ObnoTra.Models;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObnoTra.Services;

/// <summary>Sıradaki aktarım ögesi.</summary>
public partial class TransferItem : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Site Site { get; set; }
    /// <summary>
    /// The password is kept wrapped and is set only at construction; each read of Password unwraps
    /// it again.
    /// </summary>
    private SecretBox _password = SecretBox.Empty;
    public required string Password
    {
        get => _password.Reveal();
        init => _password = new SecretBox(value);
    }
    public required TransferDirection Direction { get; init; }
    public required string? LocalPath { get; set; }
    public required string RemotePath { get; set; }
    public SkipReason SkipReason { get; set; }
    public string? CollisionWith { get; set; }
    public bool ForceUniqueName { get; set; }
    public bool TargetFinal { get; set; }
    public bool UniqueAssigned { get; set; }
    /// <summary>Dosyanın boyutu byte cinsinden (indirmede uzak, yüklemede yerel).</summary>
    public long Size { get; set; }
    public DateTime? Modified { get; set; }
    public string? LocalRoot { get; set; }
    public string? LocalRootPin { get; set; }
    public OverwriteRule? RuleOverride { get; set; }
    public bool RejectLinksInPath { get; set; }
    public Guid? RunId { get; set; }

    public long ResumeLength { get; init; }
    public DateTime? ResumeWriteUtc { get; init; }

    public string? RemoteRoot { get; set; }

    /// <summary>
    /// Uploads take the name from LocalPath and downloads from RemotePath, so NotifyPathChanged
    /// must be called after changing either path, since these plain properties raise no change
    /// event.
    /// </summary>
    public string FileName => Direction == TransferDirection.Upload ? Path.GetFileName(LocalPath) : Remote.RemotePath.Name(RemotePath);
    public string DirectionLabel => L10n.T(Direction == TransferDirection.Upload ? "↑ Yükle" : "↓ İndir");
    /// <summary>
    /// If L10n.T returns the key unchanged, e.g. "durum.Failed" with no translation, the label
    /// falls back to the enum name.
    /// </summary>
    public string StatusLabel { get { var k = "durum." + Status; var t = L10n.T(k); return t == k ? Status.ToString() : t; } }
    public string SiteName => Site.Name;
    public string SizeLabel => Format.Size(Size);
    /// <summary>
    /// Zero or negative speed shows nothing, and fractional bytes per second are dropped by the
    /// cast.
    /// </summary>
    public string SpeedLabel => Speed > 0 ? Format.Size((long)Speed) + "/s" : "";

    public void NotifyPathChanged() => OnPropertyChanged(nameof(FileName));

    [ObservableProperty] private long _transferred;
    [ObservableProperty] private double _percent;
    [ObservableProperty] private double _speed;
    [ObservableProperty] private TransferStatus _status;
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private int _attempt;

    /// <summary>
    /// The labels are computed properties, so their changes are raised from these hooks.
    /// </summary>
    partial void OnSpeedChanged(double value) => OnPropertyChanged(nameof(SpeedLabel));
    partial void OnStatusChanged(TransferStatus value) => OnPropertyChanged(nameof(StatusLabel));

    internal string? StagingPath;
    internal CancellationTokenSource? Cts;
    internal bool Claimed;
    internal string? ClaimedTarget;
    internal int ClaimLimit;
}
