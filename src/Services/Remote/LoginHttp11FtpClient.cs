/*
 * Sends FTP through an HTTP CONNECT proxy while the login follows an FtpLoginPlan rather than the
 * base login. The base handshake runs first, then FtpLoginFlow.HostAsync. Authentication is
 * LoginAsync followed by PostLoginAsync, and all of these are fed the plan and Execute. The other
 * members expose base listing and parsing to the app's interfaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Proxy.AsyncProxy;

namespace ObnoTra.Services.Remote;

/// <summary>Client HTTP CONNECT avec <see cref="FtpLoginPlan"/>.</summary>
internal sealed class LoginHttp11FtpClient : AsyncFtpClientHttp11Proxy, ILoginFtpClient, IHiddenNlstClient, IGuardedListingClient
{
    public Task<List<string>> GetHiddenNlstAsync(string path, CancellationToken ct) =>
        GetListingInternal(FtpHiddenNlst.Command(path), FtpListOption.Recursive | FtpListOption.NoPath, false, ct);

    public Task<string> AbsoluteListingPathAsync(string path, CancellationToken ct) => GetAbsolutePathAsync(path, ct);

    public Task<List<string>> RawListingAsync(string command, CancellationToken ct) =>
        GetListingInternal(command, FtpListOption.Auto, true, ct);

    /// <summary>
    /// The line parsed is raw[i], so i must index raw, and because it is passed by ref the parser
    /// may move it.
    /// </summary>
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

    /// <summary>
    /// Only the proxy profile reaches the base. The plan is stored unchecked and is first read
    /// during the handshake.
    /// </summary>
    public LoginHttp11FtpClient(FtpProxyProfile p, FtpLoginPlan plan)
        : base(p)
    {
        Plan = plan;
    }

    /// <summary>
    /// Copies keep both the proxy profile and the current plan.
    /// </summary>
    protected override BaseFtpClient Create() => new LoginHttp11FtpClient(Proxy, Plan);

    protected override async Task HandshakeAsync(CancellationToken token = default)
    {
        await base.HandshakeAsync(token).ConfigureAwait(false);

        await FtpLoginFlow.HostAsync(Plan, Execute, token).ConfigureAwait(false);
    }

    protected override async Task Authenticate(CancellationToken token)
    {
        m_IsAuthenticated = false;

        await FtpLoginFlow.LoginAsync(Plan, Execute, token).ConfigureAwait(false);

        m_IsAuthenticated = true;

        await FtpLoginFlow.PostLoginAsync(Plan, Execute, token).ConfigureAwait(false);
    }
}
