/*
 * Declares small capability interfaces that a remote client can implement separately: directory
 * probing, physical path resolution, guarded raw FTP listings, login plans and hidden-name
 * listings.
 */
using FluentFTP;
using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

public enum LinkVerdict { Real, Linked, Unverified }

public interface IPhysicalPathProbe
{
    Task<string?> RealDirectoryPathAsync(string path, CancellationToken ct);
}

public interface IPhysicalParent
{
    Task<string?> PhysicalParentAsync(string path, CancellationToken ct);
}

public interface IDirProbe
{
    bool AlwaysStrict { get; }

    Task<DirProbe> ProbeDirAsync(string path, bool facts, CancellationToken ct);
}

internal interface IGuardedListingClient
{
    Task<string> AbsoluteListingPathAsync(string path, CancellationToken ct);

    Task<List<string>> RawListingAsync(string command, CancellationToken ct);

    /// <summary>
    /// The path, current item and line index are taken by ref, so one call can consume several raw
    /// lines and update the caller's state as it goes.
    /// </summary>
    bool ParseListingLine(ref string? path, ref FtpListItem? item, List<FtpListItem> lst, List<string> raw, ref int i, string command, bool includeSelf, bool machine);
}

internal interface ILoginFtpClient
{
    FtpLoginPlan Plan { get; set; }
}

internal interface IHiddenNlstClient
{
    Task<List<string>> GetHiddenNlstAsync(string path, CancellationToken ct);
}
