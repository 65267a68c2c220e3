/*
 * Runs the panel integrations against PanelFixture: a PanelStub that answers as DirectAdmin,
 * cPanel, WHM and Plesk with its own FTPS port, and an sshd over a copy of a Hestia server's
 * files. API tests list sites, grant FTP accounts, save them as sites, log in and revoke, through
 * PanelApi and SelfTest. Agent tests install the script over root SSH, then grant an SFTP key,
 * read status and logs and revoke through PanelAgent. The fixture is built once for the class, and
 * each test points AppPaths at its data folder and sets App.Settings with no retries.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Panels;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>
/// The panel stand-in, and an sshd that logs in root for obnotra-agent.sh over a copy of a Hestia
/// server's files: one site (example.com, owner obnotrasftp) with its PHP version, a database,
/// an error log and a certificate that runs out in ten days.
/// </summary>
public sealed class PanelFixture : IDisposable
{
    public const string Domain = "example.com";
    public PanelStub Stub { get; } = new();
    public string Files { get; } = ServerProcess.TempDir("obnotra-panelfs-");
    public string Data { get; } = ServerProcess.TempDir("obnotra-paneldata-");
    public SshServer Ssh { get; }

    public PanelFixture()
    {
        // Host key saving becomes a no-op, so accepting the test sshd's key writes no settings.
        HostKeyTrust.SaveSettings = () => { };
        string F(string rel) { var p = Path.Combine(Files, rel); Directory.CreateDirectory(Path.GetDirectoryName(p)!); return p; }
        // Hestia's data folder for the test SSH user, under which the web, db and ssl files go.
        const string users = "usr/local/hestia/data/users/" + SshServer.User;
        File.WriteAllText(F("usr/local/hestia/conf/hestia.conf"), "VERSION='1.9.2'\n");
        // The PHP-8_2 backend is what the status check later reads as 8.2.
        File.WriteAllText(F(users + "/web.conf"), $"DOMAIN='{Domain}' IP='192.0.2.1' BACKEND='PHP-8_2' SSL='yes'\n");
        File.WriteAllText(F(users + "/db.conf"), $"DB='{SshServer.User}_wp' DBUSER='{SshServer.User}_wp' TYPE='mysql'\n");
        // A 4096-byte table file gives the database a size the status test checks as at least
        // 4096.
        File.WriteAllText(F($"var/lib/mysql/{SshServer.User}_wp/wp_posts.ibd"), new string('x', 4096));
        // The real passwd line of the test user is copied into the fake tree.
        File.WriteAllText(F("etc/passwd"), SshServer.Run("getent", "passwd", SshServer.User));
        File.WriteAllText(F($"home/{SshServer.User}/web/{Domain}/public_html/index.php"), "<?php echo 1;\n");
        // The last line holds quotes and a backslash, which LogAsync must return unchanged.
        File.WriteAllText(F($"var/log/apache2/domains/{Domain}.error.log"), "first\n[error] \"quoted\" \\ path\n");
        using var rsa = RSA.Create(2048);
        var cert = new CertificateRequest("CN=" + Domain, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(10).AddHours(1));
        File.WriteAllText(F(users + $"/ssl/{Domain}.crt"), cert.ExportCertificatePem());
        Ssh = new SshServer(Files);
    }

    public void Dispose()
    {
        Ssh.Dispose();
        Stub.Dispose();
        // Cleanup errors are ignored for each folder so one failure does not keep the other.
        foreach (var d in new[] { Files, Data }) try { Directory.Delete(d, true); } catch { }
    }
}

[Collection("AppSettings")]
public sealed class PanelTests : IClassFixture<PanelFixture>, IDisposable
{
    private readonly PanelFixture f;
    private const string Host = "127.0.0.1";

    public PanelTests(PanelFixture f)
    {
        this.f = f;
        AppPaths.UseDataDir(f.Data);
        // No retries, so refused logins fail at once.
        App.Settings = new Settings { RetryAttempts = 0 };
    }

    public void Dispose() => App.Settings = new Settings();

    private PanelApiConnection Conn(PanelApiKind kind, string user, string key) =>
        new(kind, Host, f.Stub.Port, user, key, Https: false, AcceptAnyCertificate: true, FtpPort: f.Stub.FtpPort);

    private Task<string> PleskKeyAsync() =>
        PleskApi.MintKeyAsync(Conn(PanelApiKind.Plesk, "admin", ""), "plesk-admin-pw", null, default);

    private static async Task<IRemoteClient> LoginAsync(Site site, string password)
    {
        var c = RemoteClientFactory.Create(site, password);
        // On a failed connect the client is disposed and the error passed on.
        try { await c.ConnectAsync(default); }
        catch { await c.DisposeAsync(); throw; }
        return c;
    }

    [Theory]
    [InlineData("directadmin", "alice", "da-login-key")]
    [InlineData("cpanel", "bob", "cpanel-token-bob")]
    [InlineData("whm", "root", "whm-token")]
    [InlineData("plesk", "admin", null)]
    public async Task Panel_self_test_grants_an_account_logs_in_over_ftps_and_revokes_it(string kind, string user, string? key)
    {
        var keyFile = Path.Combine(f.Data, kind + ".key");
        // Written with a trailing newline, as the key file passed to --panel-test.
        File.WriteAllText(keyFile, (key ?? await PleskKeyAsync()) + "\n");

        var rc = await SelfTest.RunPanelAsync(["--panel-test", kind, Host, f.Stub.Port.ToString(), user, keyFile,
            "--http", "--accept-cert", "--ftp-port", f.Stub.FtpPort.ToString()]);

        var log = File.ReadAllText(Path.Combine(AppPaths.LogDir, "paneltest.log"));
        // The log text is the failure message, so a failing run shows what the self test did.
        Assert.True(rc == 0, log);
        Assert.Contains("parola değişti=True", log);
        // The account is locked into the site's document root, which holds the site's index.
        Assert.Matches("FTPS bağlantı OK: / → \\d+ öğe: .*index.html", log);
        Assert.Contains("revoke sonrası giriş reddedildi", log);
    }

    [Theory]
    [InlineData(PanelApiKind.DirectAdmin, "alice")]
    [InlineData(PanelApiKind.CPanel, "bob")]
    [InlineData(PanelApiKind.Whm, "root")]
    [InlineData(PanelApiKind.Plesk, "admin")]
    public async Task A_wrong_key_is_refused(PanelApiKind kind, string user)
    {
        using var api = PanelApi.Create(Conn(kind, user, "wrong-key"));
        var ex = await Assert.ThrowsAsync<IOException>(() => api.TestAsync(default));
        Assert.Contains("reddedildi", ex.Message);
    }

    [Fact]
    public async Task Whm_lists_every_account_and_an_addon_site_logs_in_under_the_main_domain()
    {
        var conn = Conn(PanelApiKind.Whm, "root", "whm-token");
        using var api = PanelApi.Create(conn);
        var sites = await api.ListSitesAsync(default);
        Assert.Equal(new[] { "addon.example ek alan", "blog.bob.example alt alan", "bob.example ana", "carol.example ana" },
            sites.Select(s => s.Domain + " " + s.Note).Order());

        var addon = sites.Single(s => s.Domain == "addon.example");
        var grant = await api.EnsureFtpAccountAsync(addon, default);
        // An addon domain's FTP user is qualified with its owner's main domain, bob.example.
        Assert.Equal(addon.FtpUser + "@bob.example", grant.User);
        var store = new SiteStore();
        var site = PanelApi.Apply(store, conn, addon, grant, store.Root);
        // The saved site uses explicit FTPS on the stub's FTP port and the SourceKey host|domain.
        Assert.Equal((Protocol.FtpsExplicit, f.Stub.FtpPort, $"{Host}|addon.example"), (site.Protocol, site.Port, site.SourceKey));
        await using (var c = await LoginAsync(site, grant.Password))
            Assert.Contains(await c.ListAsync("/", default), e => e.Name == "index.html");

        await api.RevokeAsync(addon, default);
        // After revoke the same password must no longer log in.
        await Assert.ThrowsAnyAsync<Exception>(() => LoginAsync(site, grant.Password));
    }

    [Fact]
    public async Task Plesk_lists_only_hosted_domains_and_mints_no_key_for_a_wrong_admin_password()
    {
        await Assert.ThrowsAsync<IOException>(() =>
            PleskApi.MintKeyAsync(Conn(PanelApiKind.Plesk, "admin", ""), "wrong", null, default));
        using var api = PanelApi.Create(Conn(PanelApiKind.Plesk, "admin", await PleskKeyAsync()));
        var sites = await api.ListSitesAsync(default);
        // forward.example has no hosting; a subdomain belongs to its base domain's subscription.
        Assert.Equal(new[] { "plesk.example plesk.example", "sub.plesk.example plesk.example" },
            sites.Select(s => s.Domain + " " + s.Owner).Order());
    }

    [Theory]
    [InlineData(PanelApiKind.DirectAdmin, "alice", "da-login-key")]
    [InlineData(PanelApiKind.CPanel, "bob", "cpanel-token-bob")]
    [InlineData(PanelApiKind.Plesk, "admin", null)]
    public async Task Revoking_an_account_that_is_not_there_succeeds(PanelApiKind kind, string user, string? key)
    {
        using var api = PanelApi.Create(Conn(kind, user, key ?? await PleskKeyAsync()));
        var site = (await api.ListSitesAsync(default)).Last();
        // The stub keeps its accounts in this file, so a revoke shows up as a change to it.
        var data = Path.Combine(f.Stub.Root, "data", "panels.json");
        await api.RevokeAsync(site, default);
        var after = File.ReadAllText(data);
        Assert.DoesNotContain(site.FtpUser, after);
        // The second revoke finds nothing to remove and must leave the file exactly the same.
        await api.RevokeAsync(site, default);
        Assert.Equal(after, File.ReadAllText(data));
    }

    /// <summary>Runs the agent's install line as root would, with the script served from a file.</summary>
    private async Task InstallAgentAsync()
    {
        // SshKeyGen looks for Windows' ssh-keygen only; here the agent key is made by the system's,
        // then EnsureKeyAsync seals it on disk as it does a key it finds.
        if (!PanelAgent.HasKey)
            SshServer.Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-C", "obnotra-agent@test", "-f", PanelAgent.PrivateKeyPath);
        // Runs whether the key was just made or already existed.
        await PanelAgent.EnsureKeyAsync(default);
        var script = Path.Combine(f.Data, "obnotra-agent.sh");
        File.WriteAllText(script, PanelAgent.EmbeddedScript());
        SshServer.Run("bash", new Dictionary<string, string> { ["OBNOTRA_AGENT_ROOT"] = f.Files },
            "-c", PanelAgent.InstallCommand("file://" + script));
    }

    [Fact]
    public async Task Agent_installs_then_lists_grants_reports_and_revokes_over_root_ssh()
    {
        await InstallAgentAsync();
        int port = f.Ssh.Port;
        var info = await PanelAgent.InfoAsync(Host, port, default);
        // Panel and version come from the copied hestia.conf.
        Assert.Equal(("hestia", "1.9.2"), (info.Panel, info.Version));
        Assert.True(PanelAgent.SupportsCockpit(info.Agent));
        var entry = Assert.Single((await PanelAgent.ListAsync(Host, port, default)).Sites);
        // One site, owned by the SSH user, able to use SFTP and not yet granted.
        Assert.Equal((PanelFixture.Domain, SshServer.User, true, false), (entry.Domain, entry.User, entry.Sftp, entry.Granted));

        // The grant puts the agent key into the site owner's keys: the saved site logs in by it.
        var grant = await PanelAgent.GrantAsync(Host, port, PanelFixture.Domain, default);
        var store = new SiteStore();
        var site = PanelAgent.Apply(store, Host, port, "Hestia", entry, grant, store.Root);
        Assert.Equal((Protocol.Sftp, SshServer.User, $"/home/{SshServer.User}/web/{PanelFixture.Domain}/public_html"),
            (site.Protocol, site.Username, site.RemotePath));
        // An empty password shows the login goes through the key the grant installed.
        await (await LoginAsync(site, "")).DisposeAsync();
        Assert.True(Assert.Single((await PanelAgent.ListAsync(Host, port, default)).Sites).Granted);

        var st = await PanelAgent.StatusAsync(Host, port, PanelFixture.Domain, default);
        // PHP 8.2, one file (index.php) and the one database from db.conf.
        Assert.Equal(("8.2", 1, $"{SshServer.User}_wp"), (st.Php, (int)st.Files, Assert.Single(st.Databases).Name));
        Assert.True(st.Databases[0].Bytes >= 4096 && st.DiskBytes > 0 && st.FreeBytes > 0);
        // The certificate runs ten days and an hour ahead, so the label reads ten days left.
        Assert.Equal((string.Format(L10n.T("{0} gün kaldı"), 10), 1), Cockpit.SslLabel(st, DateTime.UtcNow));
        var log = await PanelAgent.LogAsync(Host, port, PanelFixture.Domain, 1, default);
        // Asking for one line returns the log's last line with its quotes and backslash intact.
        Assert.Equal((st.ErrorLog, "[error] \"quoted\" \\ path"), (log.File, Assert.Single(log.Lines)));

        await PanelAgent.RevokeAsync(Host, port, PanelFixture.Domain, default);
        // After revoke the key no longer logs in.
        await Assert.ThrowsAnyAsync<Exception>(() => LoginAsync(site, ""));
        Assert.False(Assert.Single((await PanelAgent.ListAsync(Host, port, default)).Sites).Granted);
    }

    [Fact]
    public async Task Agent_refuses_an_unknown_site_and_a_database_the_site_does_not_own()
    {
        await InstallAgentAsync();
        int port = f.Ssh.Port;
        var ex = await Assert.ThrowsAsync<IOException>(() => PanelAgent.GrantAsync(Host, port, "nosuch.example", default));
        Assert.Contains("no such site", ex.Message);
        ex = await Assert.ThrowsAsync<IOException>(() => PanelAgent.DbDumpAsync(Host, port, PanelFixture.Domain, "other_db", default));
        // other_db is not in the site's db.conf, so dumping it is refused.
        Assert.Contains("does not belong", ex.Message);

        await PanelAgent.GrantAsync(Host, port, PanelFixture.Domain, default);
        // RevokeAll returns how many grants it removed: one, then zero once none are left.
        Assert.Equal(1, await PanelAgent.RevokeAllAsync(Host, port, default));
        Assert.Equal(0, await PanelAgent.RevokeAllAsync(Host, port, default));
    }
}
