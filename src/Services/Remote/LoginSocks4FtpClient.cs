/*
 * Routes FTP through a SOCKS4 proxy and drives the login from an FtpLoginPlan. After the base
 * handshake, FtpLoginFlow.HostAsync runs. Authenticate runs LoginAsync, marks the client
 * authenticated, then runs PostLoginAsync, and each step uses Execute to issue commands. The
 * listing members forward to the protected base listing and parser.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Proxy.AsyncProxy;

namespace ObnoTra.Services.Remote;

/// <summary>Client SOCKS4 avec <see cref="FtpLoginPlan"/>.</summary>
internal sealed class LoginSocks4FtpClient : AsyncFtpClientSocks4Proxy, ILoginFtpClient, IHiddenNlstClient, IGuardedListingClient
{
    /// <summary>
    /// Recursive and NoPath are passed with NLST -a. The boolean argument is false here and true in
    /// RawListingAsync.
    /// </summary>
    public Task<List<string>> GetHiddenNlstAsync(string path, CancellationToken ct) =>
        GetListingInternal(FtpHiddenNlst.Command(path), FtpListOption.Recursive | FtpListOption.NoPath, false, ct);

    public Task<string> AbsoluteListingPathAsync(string path, CancellationToken ct) => GetAbsolutePathAsync(path, ct);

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

    public FtpLoginPlan Plan { get; set; }

    public LoginSocks4FtpClient(FtpProxyProfile p, FtpLoginPlan plan)
        : base(p)
    {
        Plan = plan;
    }

    /// <summary>
    /// Create must name this subclass, since building the base type would drop the plan-driven
    /// login from copies.
    /// </summary>
    protected override BaseFtpClient Create() => new LoginSocks4FtpClient(Proxy, Plan);

    protected override async Task HandshakeAsync(CancellationToken token = default)
    {
        await base.HandshakeAsync(token).ConfigureAwait(false);

        await FtpLoginFlow.HostAsync(Plan, Execute, token).ConfigureAwait(false);
    }

    protected override async Task Authenticate(CancellationToken token)
    {
        // The flag is false during LoginAsync and becomes true only once it returns, before
        // PostLoginAsync.
        m_IsAuthenticated = false;

        await FtpLoginFlow.LoginAsync(Plan, Execute, token).ConfigureAwait(false);

        m_IsAuthenticated = true;

        await FtpLoginFlow.PostLoginAsync(Plan, Execute, token).ConfigureAwait(false);
    }
}
