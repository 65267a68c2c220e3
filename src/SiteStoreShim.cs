/*
 * Holds one root SiteFolder, created with the instance and never replaced.
 */
using System.Runtime.Versioning;
using System.Threading.Channels;
using ObnoTra.Models;

namespace ObnoTra;

public sealed class SiteStoreShim
{
    public SiteFolder Root { get; } = new();
    public void Save() { }
}
