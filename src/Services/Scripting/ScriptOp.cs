/*
 * Enumerates script operations: session, navigation, transfer, file, sync, PGP and control-flow
 * commands.
 */
namespace ObnoTra.Services.Scripting;

public enum ScriptOp
{
    Set, Log, Site, Disconnect,
    Lcd, Cd, Mkdir,
    Put, Get, MPut, MGet,
    Delete, Rmdir, DelTree, Rename, Chmod,
    Sync, CompareMode,
    PgpEncrypt, PgpDecrypt,
    Exists, RequireExists, FailOnError, ForEachSite, If, End, Wait,
}
