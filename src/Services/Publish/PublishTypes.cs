namespace ObnoTra.Services.Publish;

/// <summary>
/// Listed in plans as "+", "~" and "-" respectively.
/// </summary>
public enum PublishAction : byte { Add, Change, Delete }

/// <summary>Plandaki tek öğe: göreli yol, yapılacak işlem ve boyut.</summary>
public sealed record PublishItem(string Rel, PublishAction Action, long Size);
