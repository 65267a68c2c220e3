using ObnoTra.Models;

namespace ObnoTra.Services.Remote;

/// <summary>One-shot row probe: the state plus the row data when a row was seen.</summary>
public sealed record PresenceProbe(PresenceState State, RemoteEntry? Entry, string? Why);

/// <summary>What one check learned about one file's row.</summary>
public interface IRawListingEvidence
{
    IReadOnlyList<string>? RawLines { get; }
    bool VerifiedEmpty { get; }
    IReadOnlyList<string>? SecondSource { get; }
    /// <summary>
    /// Default interface member: an implementer that declares no SubstringMatch reports false.
    /// </summary>
    bool SubstringMatch => false;
}

/// <summary>List&lt;string&gt; carrying the raw evidence of where its names came from.</summary>
public sealed class RawEvidenceList : List<string>, IRawListingEvidence
{
    /// <summary>
    /// The names are copied into the list; rawLines and secondSource are kept as the same
    /// references.
    /// </summary>
    public RawEvidenceList(IEnumerable<string> names, IReadOnlyList<string> rawLines,
        bool verifiedEmpty = false, IReadOnlyList<string>? secondSource = null,
        bool substringMatch = false) : base(names)
    {
        RawLines = rawLines;
        VerifiedEmpty = verifiedEmpty;
        SecondSource = secondSource;
        SubstringMatch = substringMatch;
    }

    /// <summary>
    /// This property is the one the interface uses, instead of its false default, so the
    /// constructor argument is what callers see.
    /// </summary>
    public bool SubstringMatch { get; }

    public IReadOnlyList<string>? RawLines { get; }
    public bool VerifiedEmpty { get; }
    public IReadOnlyList<string>? SecondSource { get; }
}
