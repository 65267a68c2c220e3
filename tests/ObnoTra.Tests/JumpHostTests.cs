/*
 * Checks the jump-host rules: which host names count as relative to the network behind a bastion,
 * under which host and port a target reached through a bastion is trusted, and how many sites
 * still depend on bastions that are being removed.
 */
using ObnoTra.Models;
using ObnoTra.Services.Remote;

namespace ObnoTra.Tests;

public class JumpHostTests
{
    [Theory]
    [InlineData("10.0.0.5", true)]
    [InlineData("[fd00::7]", true)]
    [InlineData("localhost", true)]
    [InlineData("db01", true)]
    [InlineData("nas.lan", true)]
    [InlineData("203.0.113.9", false)]
    [InlineData("sftp.example.com", false)]
    public void Network_relative_hosts(string host, bool relative) =>
        Assert.Equal(relative, JumpHost.IsNetworkRelative(host));

    [Fact]
    public void Loopback_target_is_trusted_under_the_bastion_host()
    {
        var bastion = new Site { Protocol = Protocol.Sftp, Host = "bastion.example.com", Port = 22 };
        // A loopback target keeps its own port 2222 but takes the bastion's host name, so its
        // trust is stored under the bastion.
        var local = JumpHost.TrustSiteFor(new Site { Protocol = Protocol.Sftp, Host = "127.0.0.1", Port = 2222 }, bastion);
        Assert.Equal(("bastion.example.com", 2222), (local.Host, local.Port));
        var other = new Site { Protocol = Protocol.Sftp, Host = "10.0.0.5", Port = 22 };
        // A target that is not loopback comes back as the same instance, unchanged.
        Assert.Same(other, JumpHost.TrustSiteFor(other, bastion));
    }

    [Fact]
    public void Dependents_count_only_sites_that_stay()
    {
        var bastion = new Site { Protocol = Protocol.Sftp };
        var viaBastion = new Site { Protocol = Protocol.Sftp, JumpSiteId = bastion.Id };
        var removedToo = new Site { Protocol = Protocol.Sftp, JumpSiteId = bastion.Id };
        // An FTP site keeps a stale jump id from an earlier SFTP setting but does not use it.
        var ftp = new Site { Protocol = Protocol.Ftp, JumpSiteId = bastion.Id };
        Site[] all = [bastion, viaBastion, removedToo, ftp];
        // Only SFTP sites count, and the FTP site is ignored. Removing just the bastion leaves two
        // dependents, viaBastion and removedToo. Removing removedToo as well leaves one.
        Assert.Equal(2, JumpHost.DependentsOf(all, [bastion.Id]));
        Assert.Equal(1, JumpHost.DependentsOf(all, [bastion.Id, removedToo.Id]));
    }
}
