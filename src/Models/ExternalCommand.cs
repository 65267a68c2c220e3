/*
 * Holds one external program entry for running on a file; Clone returns a shallow copy, and every
 * member is a string.
 */
namespace ObnoTra.Models;

/// <summary>An external program the user can run on a file.</summary>
public sealed class ExternalCommand
{
    public string Name { get; set; } = "";
    public string Program { get; set; } = "";
    public string Arguments { get; set; } = "%1";
    public string ApprovedHash { get; set; }

    public ExternalCommand Clone() => (ExternalCommand)MemberwiseClone();
}
