/*
 * Holds the settings for one FTP login as immutable init-only values: account, optional gateway,
 * target host and port, OTP mode, commands to send after login, route key, an optional log
 * callback, and its own SessionSecretMask.
 */
namespace ObnoTra.Services.Remote;

/// <summary>FTP giriş planı: hedef, ağ geçidi, hesap ve giriş sonrası komutlar ile oturum sırrı maskesi.</summary>
public sealed class FtpLoginPlan
{
    public string User { get; init; } = "";
    public string Password { get; init; } = "";
    public string GatewayKind { get; init; } = "None";
    public string? GatewayUser { get; init; }
    public string? GatewayPassword { get; init; }
    public string TargetHost { get; init; } = "";
    /// <summary>
    /// Defaults to the standard FTP control port 21.
    /// </summary>
    public int TargetPort { get; init; } = 21;
    public string OtpMode { get; init; } = "None";
    public string? Account { get; init; }
    public string? HostArg { get; init; }
    public IReadOnlyList<string> PostLogin { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Each plan gets its own mask, and its constructor registers it so MaskAll also covers this
    /// plan's secrets.
    /// </summary>
    public SessionSecretMask Mask { get; init; } = new();
    public string RouteKey { get; init; } = "";
    public Action<LogLevel, string>? Log { get; init; }
    /// <summary>
    /// Computed on every read from the current host and port.
    /// </summary>
    public string Target => FtpLoginFlow.FormatTarget(TargetHost, TargetPort);
}
