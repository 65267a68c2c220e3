/*
 * Runs the publish command: checks the local folder and remote target, builds PublishOptions from
 * flags, connects, and has PublishPlanner compare the source tree with the server. The plan is
 * printed item by item, and blocked-item notes are logged. The command then stops early on a root
 * block, an empty plan or --dry-run, or hands the plan and options to SafePublisher. When items
 * were blocked, an otherwise successful run returns Failed rather than Ok.
 */
using ObnoTra.Services;
using ObnoTra.Services.Publish;
using ObnoTra.Services.Remote;

namespace ObnoTra.Cli;

public static partial class Cli
{
    /// <summary>publish/rollback exit codes: SafetyBlock = refused or failed with the site unchanged.</summary>
    internal static class ExitCodes
    {
        public const int Ok = 0, SafetyBlock = 2, Failed = 3;
    }

    public static async Task<int> RunPublishAsync(Args a, CancellationToken ct)
    {
        var src = a.Need(1, "YEREL_KLASÖR");
        if (!Directory.Exists(src)) throw new UsageException(L10n.T("Proje klasörü bulunamadı:") + " " + src);
        var (site, remote) = ParseUrl(a.Need(2, "ADRES"), a);
        // The remote path is normalized before the check, so a root target is refused without
        // --allow-root.
        if (PublishPaths.Norm(remote) == "/" && !a.Flag("--allow-root"))
            throw new UsageException(L10n.T("Hedef olarak sunucunun kökü verildi; bilerek istiyorsanız --allow-root ekleyin."));
        var opts = new PublishOptions
        {
            DeleteExtraneous = a.Flag("--delete"),
            Keep = IntOpt(a, "--keep", 1, 50, 5),
            Compare = (a.Opt("--compare") ?? "time").ToLowerInvariant() switch
            {
                "size" => CompareMode.Size,
                "hash" => CompareMode.Hash,
                "time" => CompareMode.SizeAndTime,
                var x => throw new UsageException(L10n.T("--compare size, time ya da hash olmalı:") + " " + x)
            }
        };
        // The ".obnotra-cop" folder under the normalized target is excluded through the options
        // given to both the planner and the publisher.
        opts = opts with { ExcludedRemotePaths = [RemotePath.Combine(PublishPaths.Norm(remote), ".obnotra-cop")] };

        await using var client = await ConnectAsync(site, ct);
        var plan = await PublishPlanner.BuildAsync(client, src, remote,
                       GalnozoIgnore.Load(src), opts, ct, Log);
        Out(string.Format(L10n.T("Plan: {0} yeni, {1} değişen, {2} kaldırılacak · {3} aynı · {4} yok sayıldı"),
            plan.Adds, plan.Changes, plan.Deletes, plan.Unchanged, plan.Ignored));
        foreach (var it in plan.Items)
            Out("  " + (it.Action == PublishAction.Add ? "+" : it.Action == PublishAction.Change ? "~" : "-") + " " + it.Rel);
        if (!plan.IsEmpty) Out(SafePublisher.BinaryNote);
        foreach (var note in plan.BlockNotes()) Log(LogLevel.Warn, note);
        // Returns only after the block notes are logged, and before anything is written.
        if (plan.RootBlocked) return ExitCodes.SafetyBlock;

        if (plan.IsEmpty)
        {   // Engellenenler varken "her şey güncel" yalan olur: yayınlanamayanlar var.
            Out(plan.Blocked > 0 ? L10n.T("Yayınlanacak değişiklik yok; bazı öğeler engellendi (yukarıda).")
                : plan.Unchanged == 0
                    ? L10n.T("Kaynak klasörde yayınlanacak dosya yok (boş ya da hepsi .ciciignore ile dışlanmış); sunucuda hiçbir şey değiştirilmedi ya da silinmedi.")
                    : L10n.T("Site güncel; yayınlanacak bir şey yok."));
            // Example: zero changes and two blocked items returns Failed; zero changes and zero
            // unchanged files reports an empty source folder and returns Ok.
            return plan.Blocked > 0 ? ExitCodes.Failed : ExitCodes.Ok;
        }
        if (a.Flag("--dry-run"))
        {
            Out(L10n.T("Deneme kipi (--dry-run): sitede hiçbir şey değişmedi."));
            return plan.Blocked > 0 ? ExitCodes.Failed : ExitCodes.Ok;
        }
        try
        {
            await new SafePublisher(client, Log).PublishAsync(plan, opts, ct);
            return plan.Blocked > 0 ? ExitCodes.Failed : ExitCodes.Ok;
        }
        catch (PublishException pe)
        {
            Log(LogLevel.Error, pe.Message);
            // SiteUnchanged separates a refusal that left the site untouched (SafetyBlock) from a
            // partial failure (Failed).
            return pe.SiteUnchanged ? ExitCodes.SafetyBlock : ExitCodes.Failed;
        }
    }
}
