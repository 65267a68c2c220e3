/*
 * Turns a listing entry flagged as a link into a Linked skip message for its relative path.
 */
namespace ObnoTra.Services.Remote;

public static class RemoteScanOrder
{
    public static bool ExplicitLink(RemoteEntry e, string rel, out string note)
    {
        if (!e.IsLink) { note = ""; return false; }
        note = new LinkCheck(LinkVerdict.Linked, L10n.T("sunucu bağlantı olarak listeliyor")).Describe(rel);
        return true;
    }
}
