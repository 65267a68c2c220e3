/*
 * Carries FTP over a SOCKS5 proxy, with the login steps taken from an FtpLoginPlan. The base
 * handshake finishes before FtpLoginFlow.HostAsync runs. Authenticate then calls LoginAsync and
 * PostLoginAsync, setting m_IsAuthenticated between them. Every flow step gets the plan and
 * Execute. The listing members open the protected base listing and parser to the app's interfaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Proxy.AsyncProxy;

namespace ObnoTra.Services.Remote;

/// <summary>
/// Client SOCKS5 avec <see cref="FtpLoginPlan"/>.
/// Le flux plan-driven suit <see cref="FtpLoginFlow"/> (même schéma que
/// LoginFtpClient, HTTP CONNECT et SOCKS4).
/// </summary>
internal sealed class LoginSocks5FtpClient : AsyncFtpClientSocks5Proxy, ILoginFtpClient, IHiddenNlstClient, IGuardedListingClient
{
    public Task<List<string>> GetHiddenNlstAsync(string path, CancellationToken ct) =>
        GetListingInternal(FtpHiddenNlst.Command(path), FtpListOption.Recursive | FtpListOption.NoPath, false, ct);

    public Task<string> AbsoluteListingPathAsync(string path, CancellationToken ct) => GetAbsolutePathAsync(path, ct);

    public Task<List<string>> RawListingAsync(string command, CancellationToken ct) =>
        GetListingInternal(command, FtpListOption.Auto, true, ct);

    /// <summary>
    /// The base parser receives raw[i] as the current line, so an i outside raw throws before
    /// parsing.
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
    /// The plan is kept as given. Null is not rejected here and reaches FtpLoginFlow at handshake.
    /// </summary>
    public LoginSocks5FtpClient(FtpProxyProfile p, FtpLoginPlan plan)
        : base(p)
    {
        Plan = plan;
    }

    /// <summary>
    /// A copy built here keeps the SOCKS5 profile and the plan instead of fresh defaults.
    /// </summary>
    protected override BaseFtpClient Create() => new LoginSocks5FtpClient(Proxy, Plan);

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
