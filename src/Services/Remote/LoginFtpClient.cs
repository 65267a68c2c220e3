/*
 * Connects directly to the FTP server but replaces the base login with the steps of an
 * FtpLoginPlan. FtpLoginFlow.HostAsync runs once the base handshake is done. Authenticate then
 * calls LoginAsync and PostLoginAsync, and each of these receives the plan and the base Execute
 * method to send commands. The listing members pass through to the base listing and line parser.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;

namespace ObnoTra.Services.Remote;

/// <summary>Client FTP direct avec <see cref="FtpLoginPlan"/>.</summary>
internal sealed class LoginFtpClient : AsyncFtpClient, ILoginFtpClient, IHiddenNlstClient, IGuardedListingClient
{
    public Task<List<string>> GetHiddenNlstAsync(string path, CancellationToken ct) =>
        GetListingInternal(FtpHiddenNlst.Command(path), FtpListOption.Recursive | FtpListOption.NoPath, false, ct);

    public Task<string> AbsoluteListingPathAsync(string path, CancellationToken ct) => GetAbsolutePathAsync(path, ct);

    /// <summary>
    /// Unlike GetHiddenNlstAsync, the command is sent as given, with no CR or LF stripping.
    /// </summary>
    public Task<List<string>> RawListingAsync(string command, CancellationToken ct) =>
        GetListingInternal(command, FtpListOption.Auto, true, ct);

    public bool ParseListingLine(
        ref string path,
        ref FtpListItem? item,
        List<FtpListItem> lst,
        List<string> raw,
        ref int i,
        string command,
        bool includeSelf,
        bool machine
    ) =>
        LoadBasicListingInfo(ref path, ref item, lst, raw, ref i, command, raw[i], false, includeSelf, machine);
    public FtpLoginPlan Plan { get; set; } = new FtpLoginPlan();

    /// <summary>
    /// plan must not be null, because its User and Password are read here for the base constructor.
    /// </summary>
    public LoginFtpClient(string host, int port, FtpLoginPlan plan)
        : base(host, plan.User, plan.Password, port, null, null)
    {
        Plan = plan;
    }

    protected override BaseFtpClient Create() => new LoginFtpClient(Host, Port, Plan);

    protected override async Task HandshakeAsync(CancellationToken token = default)
    {
        await base.HandshakeAsync(token).ConfigureAwait(false);

        await FtpLoginFlow.HostAsync(Plan, Execute, token).ConfigureAwait(false);
    }

    protected override async Task Authenticate(CancellationToken token)
    {
        // A throw from LoginAsync leaves the flag false, and PostLoginAsync starts only after the
        // flag is true.
        m_IsAuthenticated = false;
        await FtpLoginFlow.LoginAsync(Plan, Execute, token).ConfigureAwait(false);

        m_IsAuthenticated = true;
        await FtpLoginFlow.PostLoginAsync(Plan, Execute, token).ConfigureAwait(false);
    }
}
