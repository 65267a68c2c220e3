/*
 * Tests the engine logic behind several windows against real files, a local FTP server and the
 * app's global statics. The constructor points AppPaths at a fresh temp data folder and resets
 * App.Settings, App.Sites and App.Tasks. Dispose locks Secrets and resets settings and sites
 * again, because the master password and key ring tests change that shared state. The AppSettings
 * collection keeps this class from running in parallel with other classes in that collection,
 * which touch the same statics.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Integration;
using ObnoTra.Services.Remote;
using ObnoTra.Services.Scripting;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// The engine halves of the windows that have no WPF in them: the filter form, find/replace,
/// the master password, client certificates, the OpenPGP key ring, saved scripts and the
/// "copy as command line" of the site manager.
/// </summary>
[Collection("AppSettings")]
public sealed class WindowClassesTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance per test, so each test gets its own temp folder for the data
    /// dir, certificates, PGP files and scripts.
    /// </summary>
    private readonly string _dir = ServerProcess.TempDir("obnotra-wincls-");

    public WindowClassesTests()
    {
        AppPaths.UseDataDir(Path.Combine(_dir, "data"));
        App.Settings = new Settings { RetryAttempts = 0 };
        App.Sites = new SiteStore();
        App.Tasks = new TaskStore();
    }

    public void Dispose()
    {
        // Locking comes first, so a test that unlocked the master key never leaves it unlocked for
        // the next test.
        Secrets.Lock();
        App.Settings = new Settings();
        App.Sites = new SiteStore();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Filter_form_fields_parse_back_what_they_show_and_refuse_the_wrong_kind()
    {
        Assert.True(FilterForm.TryParseSize("10M", out var size, out _));
        // 10M is 10 × 2^20 = 10485760 bytes, so the suffix is binary, and formatting that value
        // gives back "10M".
        Assert.Equal(10L << 20, size);
        Assert.Equal("10M", FilterForm.FormatSize(size));
        // 1500 is not a whole multiple of 1024, so whatever FormatSize shows must still parse back
        // to exactly 1500.
        Assert.True(FilterForm.TryParseSize(FilterForm.FormatSize(1500), out size, out _));
        Assert.Equal(1500, size);
        // Blank input is accepted and yields a null size rather than zero.
        Assert.True(FilterForm.TryParseSize("  ", out size, out _));
        Assert.Null(size);
        // D is not a size suffix, so parsing fails and the error text it returns is not empty.
        Assert.False(FilterForm.TryParseSize("7D", out _, out var e1));
        Assert.NotEmpty(e1);

        var when = new DateTime(2026, 3, 4, 14, 30, 0);
        Assert.True(FilterForm.TryParseDate(FilterForm.FormatDate(when), out var d, out _));
        Assert.Equal(when, d);
        // A day the month doesn't have is refused, and so is a size-like string.
        Assert.False(FilterForm.TryParseDate("2026-02-30", out _, out _));
        Assert.False(FilterForm.TryParseDate("7D", out _, out _));

        Assert.True(FilterForm.TryParseDays("30", out var days, out _));
        Assert.Equal(30, days);
        // Zero is refused as a day count.
        Assert.False(FilterForm.TryParseDays("0", out _, out _));
        // 50 connections are capped at 32, while 0 gives null.
        Assert.Equal(32, FilterForm.ParseMaxConnections("50"));
        Assert.Null(FilterForm.ParseMaxConnections("0"));

        // This filter sets a minimum size above its maximum, a day count together with a date, and
        // remote list flags. One of the three errors depends on remoteApplies, so the count drops
        // from 3 to 2 when remote listing doesn't apply.
        var reversed = new SiteFilter { MinSize = 10, MaxSize = 5, NewerThanDays = 3, ModifiedAfter = when, RemoteListFlags = "-R" };
        Assert.Equal(3, FilterForm.Errors(reversed, remoteApplies: true).Count());
        Assert.Equal(2, FilterForm.Errors(reversed, remoteApplies: false).Count());
    }

    [Fact]
    public void Filter_form_try_gives_the_engines_verdict_and_the_rule_behind_it()
    {
        var f = new SiteFilter { Include = "*.php;*.log", Exclude = ".git;*.log>10M", MaxSize = 50L << 20 };
        // 20M is over the *.log>10M exclusion, so the file is skipped and the reason names that
        // rule. At 1024 bytes the same file passes, with the reason naming the *.log include.
        var big = FilterForm.Try(f, "error.log", false, 20L << 20, null);
        Assert.True(big.Skipped);
        Assert.Contains("*.log>10M", big.Reason);
        var small = FilterForm.Try(f, "error.log", false, 1024, null);
        Assert.False(small.Skipped);
        Assert.Contains("*.log", small.Reason);
        // readme.txt matches no include pattern, so it is skipped. .git is excluded even though it
        // is a folder.
        Assert.True(FilterForm.Try(f, "readme.txt", false, 10, null).Skipped);
        Assert.True(FilterForm.Try(f, ".git", true, -1, null).Skipped);
        // Folders are exempt from the include list, so they can be walked into.
        Assert.False(FilterForm.Try(f, "src", true, -1, null).Skipped);
        // The size limit cannot be decided without a size: in doubt, not transferred.
        Assert.True(FilterForm.Try(f, "index.php", false, -1, null).Skipped);
        // 60M is above MaxSize (50M), so the file is skipped even though *.php is included.
        Assert.True(FilterForm.Try(f, "huge.php", false, 60L << 20, null).Skipped);

        var site = new Site();
        // Apply creates site.Options to hold the filter. Applying null clears it, and here, with
        // no other option set, Options becomes null again.
        FilterForm.Apply(site, f);
        Assert.Equal("*.php;*.log", site.Options!.Filter!.Include);
        Assert.StartsWith("Site", FilterForm.Describe(site));
        FilterForm.Apply(site, null);
        Assert.Null(site.Options);
    }

    [Fact]
    public async Task Find_replace_writes_with_a_backup_and_skips_a_file_another_transfer_is_writing()
    {
        using var ftp = new FtpServer();
        File.WriteAllText(Path.Combine(ftp.Root, "a.txt"), "foo bar foo");
        File.WriteAllText(Path.Combine(ftp.Root, "b.txt"), "foo");
        var site = new Site { Name = "t", Host = "127.0.0.1", Port = ftp.Port, Username = FtpServer.User };
        await using var c = RemoteClientFactory.Create(site, FtpServer.Password);
        await c.ConnectAsync(CancellationToken.None);
        var files = new List<string> { "/a.txt", "/b.txt" };
        var rx = new Regex("foo");

        // With false the run is only a preview. It counts 3 matches in 2 files and writes nothing,
        // as the unchanged a.txt shows.
        var preview = await FindReplaceRunner.ProcessAsync(c, files, rx, "baz", false, null, CancellationToken.None, site);
        Assert.Equal((3, 2, 0), (preview.Matches, preview.Files, preview.Written));
        Assert.Equal("foo bar foo", File.ReadAllText(Path.Combine(ftp.Root, "a.txt")));

        var backups = new Dictionary<string, string>();
        // While this test holds the write lock for /b.txt, the runner must report that file in
        // LockSkipped, not count it as an error, and leave it unchanged.
        var held = RemoteWriteLocks.Key(site, "/b.txt");
        Assert.True(RemoteWriteLocks.TryAcquire(held));
        try
        {
            // The callback receives each written file's remote path and a temp file with its old
            // text. Only a.txt is written, so exactly one backup, holding the old content, is
            // recorded.
            var run = await FindReplaceRunner.ProcessAsync(c, files, rx, "baz", true,
                (fp, tmp) => { backups[fp] = File.ReadAllText(tmp); return Task.CompletedTask; }, CancellationToken.None, site);
            Assert.Equal(["/b.txt"], run.LockSkipped);
            Assert.Equal((1, 0), (run.Written, run.Errors));
        }
        finally { RemoteWriteLocks.Release(held); }
        Assert.Equal("baz bar baz", File.ReadAllText(Path.Combine(ftp.Root, "a.txt")));
        Assert.Equal("foo", File.ReadAllText(Path.Combine(ftp.Root, "b.txt")));
        Assert.Equal("foo bar foo", Assert.Single(backups).Value);
    }

    [Fact]
    public void Master_password_reseals_every_secret_and_comes_off_again()
    {
        // Exactly two secrets exist, the site password and the proxy password, which is why Enable
        // reports 2 re-encrypted and none skipped.
        var site = new Site { Name = "s", PasswordProtected = Secrets.Protect("site-pw")! };
        App.Sites.Root.Sites.Add(site);
        App.Settings.ProxyPass = "proxy-pw";

        var on = MasterPassword.Enable("dogru-ana-parola");
        Assert.Equal((2, 0), (on.Reencrypted, on.Skipped));
        Assert.True(MasterPassword.IsEnabled);
        Assert.True(Secrets.IsMasterEncrypted(site.PasswordProtected));

        // After Lock, a master-encrypted secret can't be read: Unprotect gives null until
        // TryUnlock succeeds with the right password.
        Secrets.Lock();
        Assert.True(Secrets.MasterLocked);
        Assert.Null(Secrets.Unprotect(site.PasswordProtected));
        Assert.False(MasterPassword.TryUnlock("yanlis-parola-00"));
        Assert.True(MasterPassword.TryUnlock("dogru-ana-parola"));
        Assert.Equal("site-pw", Secrets.Unprotect(site.PasswordProtected));

        // Disable moves the same two secrets off the master key, and both still read back
        // unchanged.
        var off = MasterPassword.Disable();
        Assert.Equal(2, off.Reencrypted);
        Assert.False(MasterPassword.IsEnabled);
        Assert.False(Secrets.IsMasterEncrypted(site.PasswordProtected));
        Assert.Equal("site-pw", Secrets.Unprotect(site.PasswordProtected));
        Assert.Equal("proxy-pw", App.Settings.ProxyPass);
        // A four-letter candidate is not accepted as a new master password.
        Assert.False(MasterPassword.IsAcceptableNew("kisa"));
    }

    [Fact]
    public void Client_certificate_loads_through_the_sites_tls_identity()
    {
        // ClientCert.Create writes a PFX and a separate public CER. The site stores the PFX
        // password protected, so TlsClientCert.Load has to unprotect it to open the PFX with its
        // private key.
        var (pfx, cer) = ClientCert.Create("deploy@ornek", "sertifika-parolasi", Path.Combine(_dir, "cert"), 5);
        var site = new Site { ClientCertFile = pfx, ClientCertPasswordProtected = Secrets.Protect("sertifika-parolasi")! };
        using var cert = TlsClientCert.Load(site)!;
        Assert.True(cert.HasPrivateKey);
        Assert.Equal("CN=deploy@ornek", cert.Subject);
        Assert.Contains(cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().Single().EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>(),
            o => o.Value == "1.3.6.1.5.5.7.3.2");
        // The CER holds the same certificate as the PFX, as the matching thumbprints show.
        Assert.Equal(cert.Thumbprint, X509CertificateLoader.LoadCertificateFromFile(cer).Thumbprint);
        // A second certificate of the same name never overwrites the first.
        Assert.NotEqual(pfx, ClientCert.Create("deploy@ornek", "x", Path.Combine(_dir, "cert"), 1).Pfx);
    }

    [Fact]
    public void Pgp_round_trip_through_a_generated_key_ring()
    {
        // One generated key adds two ring entries, a public one and a secret one. Passing the
        // secret-key file to DescribePublicKey must throw.
        var (pub, sec) = PgpKeyRing.Generate("Deneme", "deneme@ornek.test", "pgp-parola", bits: 2048);
        Assert.Equal(2, PgpKeyRing.List().Count);
        Assert.Equal("Deneme <deneme@ornek.test>", pub.UserId);
        Assert.Contains("Deneme", PgpService.DescribePublicKey(pub.File));
        Assert.ThrowsAny<Exception>(() => PgpService.DescribePublicKey(sec.File));

        var plain = Path.Combine(_dir, "rapor.txt");
        File.WriteAllText(plain, "gizli rapor içeriği");
        var enc = plain + ".asc";
        // With ASCII armor on, the output is text that starts with the armor header.
        PgpService.Encrypt(plain, enc, pub.File, asciiArmor: true, integrity: true);
        Assert.StartsWith("-----BEGIN PGP MESSAGE-----", File.ReadAllText(enc));
        var back = Path.Combine(_dir, "geri.txt");
        // A wrong passphrase throws and leaves no output file behind.
        Assert.ThrowsAny<Exception>(() => PgpService.Decrypt(enc, back, sec.File, "yanlis", true));
        Assert.False(File.Exists(back));
        PgpService.Decrypt(enc, back, sec.File, "pgp-parola", true);
        Assert.Equal("gizli rapor içeriği", File.ReadAllText(back));

        // Export, delete and import bring the same key back into the ring.
        var exported = Path.Combine(_dir, "pub.asc");
        PgpKeyRing.Export(pub, exported);
        // After the delete only the secret entry remains. Importing the exported file adds a
        // public entry back, bringing the count back to two.
        PgpKeyRing.Delete(pub);
        Assert.Single(PgpKeyRing.List());
        Assert.False(PgpKeyRing.Import(exported).IsSecret);
        Assert.Equal(2, PgpKeyRing.List().Count);
    }

    [Fact]
    public void Script_store_saves_lists_reads_and_deletes()
    {
        // Surrounding spaces and the trailing extension are stripped from the saved name.
        var saved = ScriptStore.Save("  yedek al.galnozo ", "log \"merhaba\"");
        Assert.Equal("yedek al", saved.Name);
        ScriptStore.Save("another", "log 1");
        // The list is not in save order: "another", saved second, comes first.
        Assert.Equal(["another", "yedek al"], ScriptStore.List().Select(s => s.Name));
        Assert.Equal("log \"merhaba\"", ScriptStore.Read(saved));
        ScriptStore.Delete(saved);
        Assert.Equal(["another"], ScriptStore.List().Select(s => s.Name));
        // A name that climbs out of the scripts folder with .. throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ScriptStore.Save("../disari", "x"));
    }

    [Fact]
    public void Cli_command_is_quoted_for_each_shell_and_refuses_what_it_cannot_carry()
    {
        var jump = new Site { Name = "j", Protocol = Protocol.Sftp, Host = "bastion", Port = 2222, Username = "ops" };
        var site = new Site
        {
            Name = "s", Protocol = Protocol.Sftp, Host = "10.0.0.5", Port = 22, Username = "deploy",
            RemotePath = "/var/www/my site", PrivateKeyFile = "/home/me/keys/it's key", JumpSiteId = jump.Id,
        };
        // The jump host is found by JumpSiteId in the site list passed in. The last call leaves
        // the jump site out, which yields an issue instead.
        var (line, issue) = CliCommand.BuildSaved(site, [site, jump], CliShell.Posix);
        Assert.Null(issue);
        // The POSIX line, read back by a real shell, gives exactly the intended arguments.
        var psi = new ProcessStartInfo("/bin/sh", ["-c", "printf '%s\\n' " + line!["obnotra ".Length..]]) { RedirectStandardOutput = true };
        using var p = Process.Start(psi)!;
        var argv = p.StandardOutput.ReadToEnd().TrimEnd('\n').Split('\n');
        // The space in the remote path is percent-encoded in the URL, and port 22 is left out of
        // it. The key path arrives as one argument with its apostrophe intact, and the jump site
        // becomes user@host:2222.
        Assert.Equal(["ls", "sftp://deploy@10.0.0.5/var/www/my%20site", "--key", "/home/me/keys/it's key", "--jump", "ops@bastion:2222"], argv);

        // PowerShell single quotes double an inner apostrophe, while cmd's double quotes need no
        // escaping for it.
        Assert.Contains("'/home/me/keys/it''s key'", CliCommand.BuildSaved(site, [site, jump], CliShell.PowerShell).Line);
        Assert.Contains("\"/home/me/keys/it's key\"", CliCommand.BuildSaved(site, [site, jump], CliShell.Cmd).Line);
        // cmd expands %USERNAME% even inside double quotes, so the cmd builder reports an issue
        // instead of producing a line.
        site.PrivateKeyFile = "C:\\keys\\%USERNAME%.key";
        Assert.NotNull(CliCommand.BuildSaved(site, [site, jump], CliShell.Cmd).Issue);
        Assert.NotNull(CliCommand.BuildSaved(site, [site], CliShell.Posix).Issue);
    }
}
