/*
 * Tests the encrypted backup vault over VaultFixture's FTP server. The tests cover create and open
 * by password or recovery key, backup, restore, check, forget and prune, the scheduled VaultJob,
 * byte-exact storage, sealed JSON, the recovery key format and retention selection. Each test
 * connects through fx.ConnectAsync and keeps its vault in its own remote folder, so tests sharing
 * one server stay apart. Vaults use the Fast key-derivation parameters to keep runs quick.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Vault;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>One FTP server and one private data folder (for VaultLocalState) for the vault tests.</summary>
public sealed class VaultFixture : IDisposable
{
    public FtpServer Ftp { get; } = new();
    public string Data { get; } = ServerProcess.TempDir("obnotra-data-");
    /// <summary>
    /// A new Site is built on every read, so a caller changing one cannot affect another.
    /// </summary>
    public Site Site => new() { Name = "kasa", Protocol = Protocol.Ftp, Host = "127.0.0.1", Port = Ftp.Port, Username = FtpServer.User, UseTls = false };

    /// <summary>
    /// Returns an already-connected client that the caller must dispose.
    /// </summary>
    public async Task<IRemoteClient> ConnectAsync()
    {
        var c = RemoteClientFactory.Create(Site, FtpServer.Password);
        await c.ConnectAsync(CancellationToken.None);
        return c;
    }

    public void Dispose()
    {
        Ftp.Dispose();
        try { Directory.Delete(Data, true); } catch { }
    }
}

/// <summary>In the AppSettings collection: the data folder is process-wide.</summary>
[Collection("AppSettings")]
public class VaultTests : IClassFixture<VaultFixture>
{
    private readonly VaultFixture fx;
    public VaultTests(VaultFixture fx) { this.fx = fx; AppPaths.UseDataDir(fx.Data); }

    // Tests only: the default (KdfParams.New) stays at the full PBKDF2 cost.
    static KdfParams Fast() => new() { Salt = Convert.ToBase64String(new byte[16]), Iterations = 1000 };
    static readonly CancellationToken Ct = CancellationToken.None;

    static string Folder(params (string Rel, byte[] Data)[] files)
    {
        var d = ServerProcess.TempDir("obnotra-src-");
        foreach (var (rel, data) in files)
        {
            var p = Path.Combine(d, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllBytes(p, data);
        }
        return d;
    }

    /// <summary>
    /// Compares the sorted relative paths of all files, then each file's bytes. Empty folders are
    /// not compared.
    /// </summary>
    static void AssertSameTree(string expected, string actual)
    {
        var files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(expected, f)).Order().ToList();
        Assert.Equal(files, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(actual, f)).Order());
        foreach (var f in files) Assert.Equal(File.ReadAllBytes(Path.Combine(expected, f)), File.ReadAllBytes(Path.Combine(actual, f)));
    }

    [Fact]
    public async Task Backup_twice_restore_check_forget_and_prune()
    {
        // Three files in the root and alt. The expected Dirs of 1 counts alt, not the root.
        var src = Folder(("a.txt", "merhaba"u8.ToArray()), ("alt/big.bin", RandomNumberGenerator.GetBytes(600_000)), ("alt/b.txt", new byte[5000]));
        await using var c = await fx.ConnectAsync();
        // The created vault is disposed and reopened by password, so the later steps go through
        // OpenAsync.
        var (created, key) = await Vault.CreateAsync(c, "/kasa1", "parola", true, null, Ct, Fast());
        created.Dispose();
        Assert.NotNull(key);

        using var v = await Vault.OpenAsync(c, "/kasa1", "parola", null, Ct);
        var s1 = await v.BackupAsync(new LocalFolderSource(src, null), new BackupOptions(), null, Ct);
        Assert.Equal((3, 1, 3, 0), (s1.Stats.Files, s1.Stats.Dirs, s1.Stats.NewFiles, s1.Stats.Failed));

        // Second run: one file changed, one added; only their data is stored again.
        File.WriteAllBytes(Path.Combine(src, "alt", "big.bin"), RandomNumberGenerator.GetBytes(600_000));
        File.WriteAllText(Path.Combine(src, "yeni.txt"), "yeni");
        var s2 = await v.BackupAsync(new LocalFolderSource(src, null), new BackupOptions(), null, Ct);
        Assert.Equal((4, 1, 1, 2), (s2.Stats.NewFiles + s2.Stats.ChangedFiles + s2.Stats.UnchangedFiles, s2.Stats.NewFiles, s2.Stats.ChangedFiles, s2.Stats.UnchangedFiles));
        Assert.Equal(s1.Id, s2.Parent);
        // The new big.bin (600000 bytes) plus the 4 bytes of yeni.txt give 600004, with up to 100
        // bytes allowed for overhead.
        Assert.InRange(s2.Stats.AddedBytes, 600_000, 600_004 + 100);

        var snaps = await v.SnapshotsAsync(Ct, force: true);
        // The list is expected newest first.
        Assert.Equal([s2.Id, s1.Id], snaps.Select(s => s.Id));

        var dst = ServerProcess.TempDir("obnotra-restore-");
        var r = await v.RestoreAsync("", dst, new RestoreOptions { Overwrite = true }, null, Ct);
        // All four files are restored with none failed, and the tree must match the source byte
        // for byte.
        Assert.Equal((4, 0), (r.Files, r.Failed));
        AssertSameTree(src, dst);

        var chk = await v.CheckAsync(new CheckOptions { SampleFiles = 30, ReadAllData = true }, null, Ct);
        Assert.True(chk.Ok, string.Join("; ", chk.Errors));
        // With ReadAllData, a non-zero PacksRead shows the check actually read the stored data.
        Assert.True(chk.PacksRead > 0);

        // Keeping the last one forgets the first snapshot; its old big.bin is then dead data.
        var gone = await v.ForgetAsync(new RetentionPolicy { Last = 1 }, false, Ct);
        Assert.Equal([s1.Id], gone.Select(s => s.Id));
        var pr = await v.PruneAsync(null, Ct);
        // Only the first snapshot referenced the old big.bin, so pruning must free at least its
        // 600000 bytes.
        Assert.True(pr.BytesFreed >= 600_000, $"freed {pr.BytesFreed}");
        chk = await v.CheckAsync(new CheckOptions { SampleFiles = 30, ReadAllData = true }, null, Ct);
        Assert.True(chk.Ok, string.Join("; ", chk.Errors));
        // After pruning, a full check must still pass with the one remaining snapshot.
        Assert.Equal(1, chk.Snapshots);
    }

    [Fact]
    public async Task Wrong_password_is_refused_and_the_recovery_key_opens()
    {
        await using var c = await fx.ConnectAsync();
        var (created, key) = await Vault.CreateAsync(c, "/kasa2", "doğru", true, null, Ct, Fast());
        created.Dispose();
        await Assert.ThrowsAsync<VaultAuthException>(() => Vault.OpenAsync(c, "/kasa2", "yanlış", null, Ct));
        // A freshly made recovery key is well-formed but wrong, so it must be refused like a wrong
        // password.
        await Assert.ThrowsAsync<VaultAuthException>(() => Vault.OpenWithRecoveryAsync(c, "/kasa2", RecoveryKey.New(), null, Ct));
        // The real recovery key still opens the vault when given in lower case with spaces instead
        // of hyphens.
        using var v = await Vault.OpenWithRecoveryAsync(c, "/kasa2", key!.ToLowerInvariant().Replace("-", " "), null, Ct);
        Assert.Empty(await v.SnapshotsAsync(Ct));
    }

    /// <summary>The scheduled job (TaskRunner → VaultJob) backing up a folder of another site,
    /// with excludes and a retention rule.</summary>
    [Fact]
    public async Task Scheduled_job_backs_up_a_remote_folder()
    {
        // The source holds index.html, css/a.css and debug.log. The "*.log" exclude leaves
        // debug.log out.
        Directory.CreateDirectory(Path.Combine(fx.Ftp.Root, "site", "css"));
        File.WriteAllText(Path.Combine(fx.Ftp.Root, "site", "index.html"), "<h1>merhaba</h1>");
        File.WriteAllBytes(Path.Combine(fx.Ftp.Root, "site", "css", "a.css"), RandomNumberGenerator.GetBytes(3000));
        File.WriteAllText(Path.Combine(fx.Ftp.Root, "site", "debug.log"), "gürültü");
        await using (var c = await fx.ConnectAsync())
            (await Vault.CreateAsync(c, "/kasa3", "parola", false, null, Ct, Fast())).Vault.Dispose();

        var spec = new VaultJobSpec
        {
            VaultSite = fx.Site, VaultPath = "/kasa3", VaultPassword = "parola", SourceSite = fx.Site, SourcePath = "/site",
            Excludes = "*.log", Retention = new RetentionPolicy { Last = 1 },
        };
        var logs = new List<string>();
        for (int i = 0; i < 2; i++)
        {
            // Both sites are fx.Site, so the password callback ignores its argument and always
            // returns the FTP password.
            var res = await VaultJob.RunAsync(spec, _ => FtpServer.Password, (_, m) => logs.Add(m), null, Ct);
            Assert.True(res.Ok, res.Summary + " | " + string.Join(" | ", logs));
        }

        await using var c2 = await fx.ConnectAsync();
        using var v = await Vault.OpenAsync(c2, "/kasa3", "parola", null, Ct);
        // With Retention Last = 1, two runs leave a single snapshot.
        var snap = Assert.Single(await v.SnapshotsAsync(Ct));
        Assert.Equal("127.0.0.1: /site", snap.Source);
        // The second run saw index.html and a.css unchanged. debug.log was excluded, so it is not
        // counted.
        Assert.Equal(2, snap.Stats.UnchangedFiles);
        var dst = ServerProcess.TempDir("obnotra-restore-");
        await v.RestoreAsync("son", dst, new RestoreOptions(), null, Ct);
        // The excluded file is removed from the source so the two trees can match.
        File.Delete(Path.Combine(fx.Ftp.Root, "site", "debug.log"));
        AssertSameTree(Path.Combine(fx.Ftp.Root, "site"), dst);
    }

    [Fact]
    public async Task A_sealed_json_file_crosses_ftp_byte_for_byte_in_auto_mode()
    {
        // Auto mode sends *.json as text; a server that turns CRLF into LF would break the seal.
        await using var c = await fx.ConnectAsync();
        var store = new VaultStore(c, "/bytes");
        // Contains CR LF pairs, a lone LF, a zero byte and 255. Any line-ending conversion would
        // change the file on the server's disk.
        byte[] data = [1, 13, 10, 13, 10, 0, 255, 10];
        await store.WriteAsync("lock.json", data, Ct);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(fx.Ftp.Root, "bytes", "lock.json")));
    }

    [Fact]
    public void Sealed_data_opens_only_unchanged_and_under_its_own_name()
    {
        using var keys = new VaultKeys(VaultKeys.NewMaster());
        var doc = new LockDoc { Host = "pc", Op = "yedek", Nonce = "ab" };
        // The third argument names the sealed data. Opening with another name, a flipped bit, or
        // another master key must each throw VaultAuthException.
        var sealedDoc = SealedJson.Seal(keys, doc, "lock");
        Assert.Equal("pc", SealedJson.Open<LockDoc>(keys, sealedDoc, "lock", 1 << 20).Host);

        Assert.Throws<VaultAuthException>(() => SealedJson.Open<LockDoc>(keys, sealedDoc, "index:0", 1 << 20));
        var tampered = (byte[])sealedDoc.Clone();
        tampered[^1] ^= 1;
        Assert.Throws<VaultAuthException>(() => SealedJson.Open<LockDoc>(keys, tampered, "lock", 1 << 20));
        using (var other = new VaultKeys(VaultKeys.NewMaster()))
            Assert.Throws<VaultAuthException>(() => SealedJson.Open<LockDoc>(other, sealedDoc, "lock", 1 << 20));
        // The plain-text limit holds after decompression.
        Assert.Throws<InvalidDataException>(() => SealedJson.Open<LockDoc>(keys, sealedDoc, "lock", 10));

        var kek = RecoveryKey.Derive(RecoveryKey.New());
        // The context string is bound into the wrapping. Opening with a string that differs only
        // in its last part must fail.
        var wrapped = VaultKeys.SealWith(kek, new byte[32], "obnotra-kasa-v1|x|parola");
        Assert.Throws<VaultAuthException>(() => VaultKeys.OpenWith(kek, wrapped, "obnotra-kasa-v1|x|kurtarma"));
    }

    [Fact]
    public void Recovery_key_is_8_groups_of_4_and_reads_back_loosely()
    {
        var key = RecoveryKey.New();
        Assert.Matches(new Regex("^([A-HJ-NP-Z2-9]{4}-){7}[A-HJ-NP-Z2-9]{4}$"), key);
        // Derive ignores case and surrounding whitespace, and accepts runs of spaces in place of
        // hyphens.
        Assert.Equal(RecoveryKey.Derive(key), RecoveryKey.Derive(" " + key.ToLowerInvariant().Replace("-", "  ") + "\n"));
        Assert.NotEqual(RecoveryKey.Derive(key), RecoveryKey.Derive(RecoveryKey.New()));
        // A key one character short is refused, as is one whose last character lies outside the
        // alphabet.
        Assert.Throws<VaultAuthException>(() => RecoveryKey.Derive(key[..^1]));
        Assert.Throws<VaultAuthException>(() => RecoveryKey.Derive(key[..^1] + "0"));   // 0 is not in the alphabet
    }

    // Source A, newest first: a0 today (failed), a1 yesterday (clean), a2 yesterday earlier,
    // a3 two days ago, a4 forty days ago (May). Source B has one old snapshot, always kept.
    [Theory]
    [InlineData(0, 2, 0, 0, "a2 a3 a4")]    // days: today, yesterday; a1 also as newest clean
    [InlineData(3, 0, 0, 0, "a3 a4")]
    [InlineData(0, 0, 0, 3, "a4")]
    [InlineData(0, 0, 2, 0, "a2 a3")]       // June and May
    [InlineData(1, 0, 0, 0, "a2 a3 a4")]       // only the newest and the newest clean (a0 failed)
    public void Retention_keeps_newest_clean_and_each_rule(int last, int daily, int monthly, int within, string removed)
    {
        var now = new DateTime(2024, 6, 15, 12, 0, 0, DateTimeKind.Utc);
        // Builds a snapshot at a given time. A non-zero failed count marks it as not clean.
        SnapshotDoc S(string id, string src, DateTime t, int failed = 0) => new() { Id = id, Source = src, TimeUtc = t, Stats = { Failed = failed } };
        var snaps = new[]
        {
            S("a0", "A", now, failed: 1), S("a1", "A", now.AddDays(-1)), S("a2", "A", now.AddDays(-1).AddHours(-1)),
            S("a3", "A", now.AddDays(-2)), S("a4", "A", now.AddDays(-40)), S("b0", "B", now.AddDays(-100)),
        };
        var policy = new RetentionPolicy { Last = last, Daily = daily, Monthly = monthly, WithinDays = within };
        // SelectForget returns the snapshots to drop, and the sorted ids are compared. For the
        // first row, Daily 2 keeps a0 (today) and a1 (newest of yesterday, also the newest clean),
        // so a2, a3 and a4 are removed. B's b0 never appears.
        Assert.Equal(removed, string.Join(" ", Vault.SelectForget(snaps, policy, now).Select(s => s.Id).Order()));
        // A policy with every rule at zero is refused with ArgumentException rather than
        // forgetting everything.
        Assert.Throws<ArgumentException>(() => Vault.SelectForget(snaps, new RetentionPolicy(), now));
    }
}
