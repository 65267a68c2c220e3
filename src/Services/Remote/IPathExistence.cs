/*
 * Lets a client report a path's state through a single asynchronous probe.
 */
namespace ObnoTra.Services.Remote;

public interface IPathExistence
{
    Task<PathState> ProbePathAsync(string path, CancellationToken ct);
}
