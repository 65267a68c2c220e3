/*
 * Runs CloudMigrator between two local FTP servers. PlanAsync sorts source files into copy and
 * skip lists with warnings. RunAsync carries out a plan and reports copied and verified counts.
 * Files are placed by writing into each server's root folder, and the clients come from
 * PublishTests.ConnectAsync.
 */
using ObnoTra.Models;
using ObnoTra.Services.Migrate;
using ObnoTra.Services.Publish;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>Server-to-server migration between two local FTP servers, called as src/Cli/Cli.Sync.cs calls it.</summary>
public sealed class MigrateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own source and destination servers, disposed together.
    /// </summary>
    private readonly FtpServer _src = new(), _dst = new();

    public void Dispose() { _src.Dispose(); _dst.Dispose(); }

    private static void Put(string root, string rel, string text)
    {
        var p = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
    }

    [Fact]
    public async Task Migrate_copies_and_verifies_a_tree_dry_run_changes_nothing_and_exclude_works()
    {
        Put(_src.Root, "data/a.txt", "alpha");
        // A 70,000-byte file whose copied length is checked later.
        Put(_src.Root, "data/sub/b.bin", new string('b', 70_000));
        Put(_src.Root, "data/logs/x.log", "log");
        await using var source = await PublishTests.ConnectAsync(_src);
        await using var dest = await PublishTests.ConnectAsync(_dst);
        var opt = new MigrateOptions
        {
            FullVerify = true,
            DestCaseInsensitive = MigrateOptions.IsCaseInsensitive(Protocol.Ftp),
            Exclude = GalnozoIgnore.Parse("logs"),
        };
        var m = new CloudMigrator(source, dest);

        var plan = await m.PlanAsync("/data", "/copy", opt, CancellationToken.None);
        Assert.Equal(new[] { "a.txt", "sub/b.bin" }, plan.Copy.Select(i => i.Rel));
        Assert.Empty(plan.Warnings);
        // --dry-run stops after the plan: the destination is untouched.
        Assert.False(Directory.Exists(Path.Combine(_dst.Root, "copy")));

        // With FullVerify both copied files are also verified, giving (2, 2).
        var r = await m.RunAsync(plan, "/data", "/copy", opt, CancellationToken.None);
        Assert.True(r.Ok);
        Assert.Equal((2, 2), (r.Copied, r.Verified));
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(_dst.Root, "copy/a.txt")));
        Assert.Equal(70_000, new FileInfo(Path.Combine(_dst.Root, "copy/sub/b.bin")).Length);
        Assert.False(Directory.Exists(Path.Combine(_dst.Root, "copy/logs")));

        // Run again: everything is already there.
        plan = await m.PlanAsync("/data", "/copy", opt, CancellationToken.None);
        // Both files now exist at the destination, so nothing is copied and both are skipped.
        Assert.Empty(plan.Copy);
        Assert.Equal(2, plan.Skip.Count);
    }

    [Fact]
    public async Task Plan_leaves_out_case_twins_for_a_case_insensitive_destination()
    {
        Put(_src.Root, "s/Read.txt", "1");
        Put(_src.Root, "s/read.TXT", "2");
        Put(_src.Root, "s/Same.txt", "same");
        Put(_src.Root, "s/new.txt", "n");
        // Read.txt and read.TXT differ only in case, and d/same.TXT matches Same.txt when case is
        // ignored.
        Put(_dst.Root, "d/same.TXT", "SAME");
        await using var source = await PublishTests.ConnectAsync(_src);
        await using var dest = await PublishTests.ConnectAsync(_dst);
        var m = new CloudMigrator(source, dest);

        var plan = await m.PlanAsync("/s", "/d", new MigrateOptions { DestCaseInsensitive = true }, CancellationToken.None);
        // The case twins are left out and Same.txt is skipped, leaving only new.txt.
        Assert.Equal(new[] { "new.txt" }, plan.Copy.Select(i => i.Rel));
        Assert.Equal(new[] { "Same.txt" }, plan.Skip.Select(i => i.Rel));
        Assert.Contains(plan.Warnings, w => w.Contains("Read.txt") && w.Contains("read.TXT"));
        // A case-sensitive destination keeps them apart.
        plan = await m.PlanAsync("/s", "/d", new MigrateOptions(), CancellationToken.None);
        // Default options keep case apart, so all four source files are planned for copy.
        Assert.Equal(4, plan.Copy.Count);
    }
}
