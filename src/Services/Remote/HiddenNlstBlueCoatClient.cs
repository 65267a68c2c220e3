/*
 * Adapts FluentFTP's BlueCoat proxy client to the app's listing interfaces by exposing its
 * protected listing and parsing members. GetHiddenNlstAsync and RawListingAsync both end in
 * GetListingInternal, and they differ in the command sent, the list options and the boolean
 * argument.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using FluentFTP.Proxy;
using FluentFTP.Proxy.AsyncProxy;

namespace ObnoTra.Services.Remote;

/// <summary>Client proxy BlueCoat avec listage NLST des fichiers cachés.</summary>
internal sealed class HiddenNlstBlueCoatClient : AsyncFtpClientBlueCoatProxy, IHiddenNlstClient, IGuardedListingClient
{
    public HiddenNlstBlueCoatClient(FtpProxyProfile proxy)
        : base(proxy) { }

    /// <summary>
    /// Returns this subclass rather than a plain BlueCoat client, so any copy the base makes still
    /// implements these interfaces.
    /// </summary>
    protected override BaseFtpClient Create() => new HiddenNlstBlueCoatClient(Proxy);

    /// <summary>
    /// The path has CR and LF removed before NLST -a is prefixed, so it cannot end the command line
    /// early.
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
}
