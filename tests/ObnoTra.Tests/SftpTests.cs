using System.Formats.Tar;
using System.IO.Compression;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Remote;
using ObnoTra.Tests.Servers;
using Renci.SshNet.Common;

namespace ObnoTra.Tests;

/// <summary>Two real sshd: the SFTP server and a second one used as the jump host.</summary>
public sealed class SftpFixture : IDisposable
{
    public SshServer Ssh { get; } = new();
    public SshServer Jump { get; } = new();

    // First-contact pins stay in memory; the tests never write the user's settings file.
    // First contact is accepted here (the CLI's runs leave RejectUnknown set in this process).
    public SftpFixture()
    {
        HostKeyTrust.SaveSettings = () => { };
        HostKeyTrust.RejectUnknown = false;
    }

    public void Dispose()
    {
        Ssh.Dispose();
        Jump.Dispose();
    }
}

public class SftpTests(SftpFixture f) : IClassFixture<SftpFixture>
{
    private static Site SiteFor(SshServer s) =>
        new() { Protocol = Protocol.Sftp, Host = "127.0.0.1", Port = s.Port, Username = SshServer.User };

    private static async Task<IRemoteClient> ConnectAsync(Site site, string password = "")
    {
        var c = RemoteClientFactory.Create(site, password);
        try { await c.ConnectAsync(default); }
        catch { await c.DisposeAsync(); throw; }
        return c;
    }

    private string NewDir(string name)
    {
        var d = Path.Combine(f.Ssh.Root, name);
        Directory.CreateDirectory(d);
        SshServer.Run("chown", SshServer.User + ":", d);
        return d;
    }

    [Fact]
    public async Task Password_login_transfers_with_resume_and_offset()
    {
        var dir = NewDir("xfer");
        var data = new byte[300_000];
        Random.Shared.NextBytes(data);
        var local = Path.Combine(Path.GetTempPath(), "obnotra-sftp-" + Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(local, data);
        try
        {
            await using var c = await ConnectAsync(SiteFor(f.Ssh), SshServer.Password);
            var seen = new List<TransferProgress>();
            await c.UploadAsync(local, dir + "/a.bin", new SyncProgress(seen.Add), default);
            Assert.Equal(data, File.ReadAllBytes(dir + "/a.bin"));
            Assert.Equal(data.Length, seen[^1].Transferred);

            // A cut-off upload is continued from the server's length.
            using (var cut = File.OpenWrite(dir + "/a.bin")) cut.SetLength(100_000);
            await c.UploadAsync(local, dir + "/a.bin", null, default, resume: true);
            Assert.Equal(data, File.ReadAllBytes(dir + "/a.bin"));

            // A cut-off download is continued from the local length.
            File.WriteAllBytes(local, data[..50_000]);
            await c.DownloadAsync(dir + "/a.bin", local, null, default, resume: true);
            Assert.Equal(data, File.ReadAllBytes(local));

            await using var s = await c.OpenReadAsync(dir + "/a.bin", 250_000, default);
            var rest = new MemoryStream();
            await s.CopyToAsync(rest);
            Assert.Equal(data[250_000..], rest.ToArray());
        }
        finally { File.Delete(local); }
    }

    [Fact]
    public async Task Safe_upload_keeps_the_old_file_until_the_new_one_is_whole()
    {
        var dir = NewDir("safe");
        File.WriteAllText(dir + "/t.bin", "eski");
        SshServer.Run("chown", SshServer.User + ":", dir + "/t.bin");
        var data = new byte[300_000];
        Random.Shared.NextBytes(data);
        var local = Path.Combine(f.Ssh.Root, "safe-local.bin");
        File.WriteAllBytes(local, data);
        var during = new List<string>();
        await using var c = await ConnectAsync(SiteFor(f.Ssh), SshServer.Password);
        await c.UploadAsync(local, dir + "/t.bin", new SyncProgress(_ => during.Add(File.ReadAllText(dir + "/t.bin"))), default);

        Assert.NotEmpty(during);
        Assert.All(during, text => Assert.Equal("eski", text));
        Assert.Equal(data, File.ReadAllBytes(dir + "/t.bin"));
        Assert.Equal([dir + "/t.bin"], Directory.GetFiles(dir));
    }

    [Fact]
    public async Task File_operations()
    {
        var dir = NewDir("ops");
        await using var c = await ConnectAsync(SiteFor(f.Ssh), SshServer.Password);
        await c.CreateDirectoryAsync(dir + "/sub", default);
        await File.WriteAllTextAsync(dir + "/sub/x.txt", "x");
        await File.WriteAllTextAsync(dir + "/a.txt", "hello");
        SshServer.Run("chown", "-R", SshServer.User + ":", dir);

        var list = await c.ListAsync(dir, default);
        Assert.Equal(["a.txt", "sub"], list.Select(e => e.Name).Order());
        Assert.True(list.Single(e => e.Name == "sub").IsDirectory);
        Assert.Equal(5, list.Single(e => e.Name == "a.txt").Size);

        await c.RenameAsync(dir + "/a.txt", dir + "/b.txt", default);
        await c.ChmodAsync(dir + "/b.txt", Convert.ToInt32("640", 8), default);
        Assert.Equal((UnixFileMode)Convert.ToInt32("640", 8), File.GetUnixFileMode(dir + "/b.txt"));
        var when = new DateTime(2021, 5, 6, 7, 8, 9, DateTimeKind.Local);
        Assert.True(await c.SetModifiedTimeAsync(dir + "/b.txt", when, default));
        Assert.Equal(when, File.GetLastWriteTime(dir + "/b.txt"));
        Assert.Equal(5, await c.GetFileSizeAsync(dir + "/b.txt", default));
        Assert.Equal(-1, await c.GetFileSizeAsync(dir + "/sub", default));
        Assert.True(await c.FileExistsAsync(dir + "/b.txt", default));
        Assert.False(await c.FileExistsAsync(dir + "/a.txt", default));
        Assert.Contains("desteklemiyor", await c.ExecuteRawAsync("SITE HELP", default));

        await c.DeleteFileAsync(dir + "/b.txt", default);
        await c.DeleteDirectoryAsync(dir + "/sub", default);
        await c.RemoveEmptyDirectoryAsync(dir, default);
        Assert.False(Directory.Exists(dir));
    }

    [Fact]
    public async Task Links_are_acted_on_as_names_never_followed()
    {
        var dir = NewDir("links");
        await using var c = await ConnectAsync(SiteFor(f.Ssh), SshServer.Password);
        await c.CreateDirectoryAsync(dir + "/keep", default);
        await c.CreateDirectoryAsync(dir + "/tree", default);
        await File.WriteAllTextAsync(dir + "/keep/k.txt", "k");
        var extras = RemoteExtrasRules.Of(c)!;
        await extras.CreateSymlinkAsync("../keep", dir + "/tree/dirlink", default);
        await extras.CreateSymlinkAsync("keep/k.txt", dir + "/filelink", default);
        Assert.Equal("../keep", new FileInfo(dir + "/tree/dirlink").LinkTarget);

        // A link to a folder lists as a folder that is a link; the guards' probes see through it.
        var entry = (await c.ListAsync(dir + "/tree", default)).Single();
        Assert.True(entry is { IsLink: true, IsDirectory: true });
        var sftp = (SftpRemoteClient)RemoteClientChain.Unwrap(c);
        var probe = await sftp.ProbeDirAsync(dir + "/tree/dirlink", true, default);
        Assert.True(probe.FactsSayLink);
        Assert.Equal(dir + "/keep", probe.RealPath);
        Assert.ThrowsAny<SftpException>(() => sftp.MkdirExclusive(dir + "/tree/dirlink"));
        Assert.ThrowsAny<SftpException>(() => sftp.StrictRealPath(dir + "/missing/deeper"));

        // Deleting a link, or a tree holding one, leaves the target alone.
        await c.DeleteFileAsync(dir + "/filelink", default);
        await c.DeleteDirectoryAsync(dir + "/tree", default);
        Assert.False(Directory.Exists(dir + "/tree"));
        Assert.Equal("k", File.ReadAllText(dir + "/keep/k.txt"));
    }

    [Fact]
    public void Cli_mkdir_p_makes_the_missing_parents()
    {
        var dir = NewDir("mkdirp");
        var env = new Dictionary<string, string> { ["OBNOTRA_HOME"] = ServerProcess.TempDir("obnotra-clihome-"), ["OBNOTRA_PASSWORD"] = SshServer.Password };
        SshServer.Run(Path.Combine(AppContext.BaseDirectory, "obnotra"), env, "mkdir", "-p",
            $"sftp://{SshServer.User}@127.0.0.1:{f.Ssh.Port}{dir}/m1/m%202/m3", "--host-key", "SHA256:" + f.Ssh.HostKeySha256);
        Assert.True(Directory.Exists(dir + "/m1/m 2/m3"));
    }

    [Fact]
    public async Task Wrong_password_is_an_authentication_error()
    {
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => ConnectAsync(SiteFor(f.Ssh), "wrong-password"));
        Assert.IsType<SshAuthenticationException>(ex);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Key_login(bool certificate)
    {
        var site = SiteFor(f.Ssh);
        site.PrivateKeyFile = certificate ? f.Ssh.CertKeyFile : f.Ssh.KeyFile;
        if (certificate) site.SshCertificateFile = f.Ssh.CertFile;
        await using var c = await ConnectAsync(site);
        Assert.Equal("/home/" + SshServer.User, await c.GetWorkingDirectoryAsync(default));
    }

    [Fact]
    public async Task Agent_login()
    {
        using var agent = new SshAgent();
        agent.Add(f.Ssh.KeyFile);
        Environment.SetEnvironmentVariable("SSH_AUTH_SOCK", agent.Socket);
        var site = SiteFor(f.Ssh);
        site.SshAgent = true;
        await using var c = await ConnectAsync(site);
        Assert.True(c.IsConnected);
    }

    [Fact]
    public async Task Jump_host_carries_the_connection_and_names_the_pin()
    {
        var bastion = SiteFor(f.Jump);
        var target = SiteFor(f.Ssh);
        target.JumpSiteId = bastion.Id;
        var (lookup, password) = (JumpHost.Lookup, JumpHost.Password);
        JumpHost.Lookup = id => id == bastion.Id ? bastion : null;
        JumpHost.Password = _ => SshServer.Password;
        var id = HostKeyTrust.IdFor(target, bastion);
        HostKeyTrust.Forget(App.Settings, id);
        try
        {
            await using var c = await ConnectAsync(target, SshServer.Password);
            Assert.NotNull(await c.ListAsync(f.Ssh.Root, default));
            // A loopback target seen from the bastion is pinned together with the bastion.
            Assert.Equal($"127.0.0.1:{f.Ssh.Port}@127.0.0.1:{f.Jump.Port}", id.Key);
            Assert.Contains(id.Key, App.Settings.KnownHostKeys.Keys);
            Assert.Contains("Accepted password for " + SshServer.User, f.Jump.Output);
        }
        finally { (JumpHost.Lookup, JumpHost.Password) = (lookup, password); }
    }

    [Fact]
    public async Task Unknown_host_key_is_refused_unattended_and_accepted_once_pinned()
    {
        var site = SiteFor(f.Ssh);
        var id = HostKeyTrust.IdFor(site, null);
        HostKeyTrust.Forget(App.Settings, id);
        HostKeyTrust.RejectUnknown = true;
        try
        {
            await Assert.ThrowsAsync<HostKeyRejectedException>(() => ConnectAsync(site, SshServer.Password));
            Assert.DoesNotContain(id.Key, App.Settings.KnownHostKeys.Keys);
            App.Settings.KnownHostKeys[id.Key] = f.Ssh.HostKeySha256;
            await using var c = await ConnectAsync(site, SshServer.Password);
            Assert.True(c.IsConnected);
        }
        finally { HostKeyTrust.RejectUnknown = false; }
    }

    [Fact]
    public async Task Server_side_tar_archive_is_downloaded()
    {
        var dir = NewDir("archive");
        await File.WriteAllTextAsync(dir + "/a.txt", "archived");
        var site = SiteFor(f.Ssh);
        site.AllowServerCommands = true;
        var local = Path.Combine(Path.GetTempPath(), "obnotra-arch-" + Guid.NewGuid().ToString("N") + ".tar.gz");
        try
        {
            var r = await RemoteArchive.TryCreateAsync(site, SshServer.Password, dir, local, null, default);
            Assert.True(r.Ok, r.Reason);
            using var tar = new TarReader(new GZipStream(File.OpenRead(local), CompressionMode.Decompress));
            var names = new List<string>();
            while (tar.GetNextEntry() is { } e) names.Add(e.Name);
            Assert.Contains("./a.txt", names);
        }
        finally { File.Delete(local); }
    }

    /// <summary>Collects reports on the reporting thread, unlike Progress&lt;T&gt;.</summary>
    private sealed class SyncProgress(Action<TransferProgress> report) : IProgress<TransferProgress>
    {
        public void Report(TransferProgress value) { lock (report) report(value); }
    }
}
