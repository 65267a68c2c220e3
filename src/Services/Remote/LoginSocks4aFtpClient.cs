/*
 * Connects through a SOCKS4a proxy and lets an FtpLoginPlan replace the base login sequence.
 * HandshakeAsync completes the base handshake before FtpLoginFlow.HostAsync. Authenticate clears
 * m_IsAuthenticated, runs LoginAsync, sets the flag, then runs PostLoginAsync. Each flow step
 * receives Plan and the base Execute method. The remaining members expose the base listing and
 * parsing to the app's interfaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Proxy.AsyncProxy;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Client SOCKS4a (résolution DNS du host côté proxy) avec <see cref="FtpLoginPlan"/>.
///
/// Usage : construire avec un <see cref="FluentFTP.FtpProxyProfile"/> et un plan prédéfini.
/// La connexion FTP passe par le handshake SOCKS4a.
/// </summary>
internal sealed class LoginSocks4aFtpClient : AsyncFtpClientSocks4aProxy, ILoginFtpClient, IHiddenNlstClient, IGuardedListingClient
{
    public Task<List<string>> GetHiddenNlstAsync(string path, CancellationToken ct) =>
        GetListingInternal(FtpHiddenNlst.Command(path), FtpListOption.Recursive | FtpListOption.NoPath, false, ct);

    public Task<string> AbsoluteListingPathAsync(string path, CancellationToken ct) => GetAbsolutePathAsync(path, ct);

    /// <summary>
    /// The command is sent verbatim with FtpListOption.Auto, so callers must keep CR and LF out of
    /// it themselves.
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

    public FtpLoginPlan Plan { get; set; }

    public LoginSocks4aFtpClient(FtpProxyProfile p, FtpLoginPlan plan)
        : base(p)
    {
        Plan = plan;
    }

    /// <summary>
    /// Passing Proxy and Plan lets a copy repeat the same proxy route and login.
    /// </summary>
    protected override BaseFtpClient Create() => new LoginSocks4aFtpClient(Proxy, Plan);

    protected override async Task HandshakeAsync(CancellationToken token = default)
    {
        await base.HandshakeAsync(token).ConfigureAwait(false);
        await FtpLoginFlow.HostAsync(Plan, Execute, token).ConfigureAwait(false);
    }

    protected override async Task Authenticate(CancellationToken token)
    {
        // If LoginAsync fails, the client stays unauthenticated and PostLoginAsync never runs.
        m_IsAuthenticated = false;
        await FtpLoginFlow.LoginAsync(Plan, Execute, token).ConfigureAwait(false);
        m_IsAuthenticated = true;
        await FtpLoginFlow.PostLoginAsync(Plan, Execute, token).ConfigureAwait(false);
    }

}
