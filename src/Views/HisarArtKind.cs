/*
 * Selects among five artwork kinds; Remote is the default, value zero.
 */
namespace ObnoTra.Views;

public enum HisarArtKind { Remote, Search, Folder, Queue, Lock }
