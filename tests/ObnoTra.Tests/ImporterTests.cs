/*
 * Turns site-manager XML, an INI session file and a hosting-panel domain export or API reply into
 * import batches. It checks which entries become candidates, which are listed in NotImported with
 * a reason, how folders, jump hosts and duplicates are recorded, and what ExternalImport.Apply
 * writes to a redirected data folder. Parsing yields a batch, MarkDuplicates compares the batch
 * with an existing folder tree, and Apply saves the included candidates, links jump hosts or locks
 * sites whose jump was left out.
 */
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Importers;
using ObnoTra.Tests.Servers;

namespace ObnoTra.Tests;

/// <summary>Sites from FileZilla, WinSCP and HestiaCP files.
/// In the AppSettings collection: applying writes sites.json in the process-wide data folder.</summary>
[Collection("AppSettings")]
public class ImporterTests
{
    /// <summary>
    /// Each call makes a new temp folder, so files with the same name never overwrite each other.
    /// The text is written as UTF-8 without a BOM.
    /// </summary>
    private static string Write(string name, string text)
    {
        var path = Path.Combine(ServerProcess.TempDir("obnotra-import-"), name);
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    /// <summary>
    /// Throws unless exactly one candidate has that name.
    /// </summary>
    private static ImportCandidate Named(ImportBatch b, string name) => b.Sites.Single(c => c.Site.Name == name);

    private const string SiteManagerXml = """
        <?xml version="1.0" encoding="UTF-8" standalone="yes" ?>
        <FileZilla3 version="3.66.4" platform="windows">
          <Servers>
            <Server>
              <Host>ftp.example.com</Host><Port>21</Port><Protocol>0</Protocol>
              <User>web</User><Pass encoding="base64">c2VjcmV0</Pass><Logontype>1</Logontype>
              <Name>Ana site</Name><RemoteDir>1 0 4 home 7 my site</RemoteDir><PasvMode>MODE_ACTIVE</PasvMode>
            </Server>
            <Folder expanded="1">Müşteriler
              <Folder>Eski
                <Server><Host>sftp.example.org</Host><Port>2222</Port><Protocol>1</Protocol><User>deploy</User>
                  <Logontype>5</Logontype><Keyfile>/home/me/.ssh/id_ed25519</Keyfile><Name>Depo</Name></Server>
              </Folder>
              <Server><Host></Host><Protocol>0</Protocol><Name>Bozuk</Name></Server>
              <Server><Host>box.example</Host><Protocol>18</Protocol><Name>Kutu</Name></Server>
            </Folder>
          </Servers>
        </FileZilla3>
        """;

    // The job: SiteManagerWindow's FileZilla import (MainWindow.PrepareFileZillaImport = parse +
    // MarkDuplicates against the live tree) → ImportPreviewWindow(batch, "FileZilla").
    [Fact]
    public void FileZilla_sitemanager_becomes_a_batch_with_folders_locks_and_reasons()
    {
        var root = new SiteFolder();
        // The tree already holds Depo from an earlier import, so MarkDuplicates should flag the
        // new Depo.
        root.Sites.Add(new Site { Name = "Depo", Source = "filezilla", SourceKey = "eski/Depo" });
        var batch = FileZillaImporter.ParseFile(Write("sitemanager.xml", SiteManagerXml));
        ExternalImport.MarkDuplicates(batch, root);

        // Four servers are in the file, but only two become candidates. The empty host and the
        // unsupported protocol both go to NotImported.
        Assert.Equal(2, batch.Sites.Count);
        var main = Named(batch, "Ana site");
        Assert.Equal((Protocol.FtpsExplicit, "/home/my site", LoginMethod.Ask, ConnectionMode.Active, ""),
            (main.Site.Protocol, main.Site.RemotePath, main.Site.Login, main.Site.Mode, main.Folder));
        // The stored password is not carried over, so the login becomes Ask and there is no
        // protected password.
        Assert.Null(main.Site.PasswordProtected);
        Assert.True(main.Include);
        var depo = Named(batch, "Depo");
        Assert.Equal(("Müşteriler/Eski", 2222, Protocol.Sftp), (depo.Folder, depo.Site.Port, depo.Site.Protocol));
        // The key file is shown, never read: the site waits for an identity.
        Assert.True(depo.Site.IdentityNeedsSetup);
        Assert.Contains(depo.Notes, n => n.Contains("id_ed25519"));
        // Same name from FileZilla already in the tree.
        Assert.True(depo.Duplicate);
        // A duplicate starts out excluded, so it is not added again unless it is chosen.
        Assert.False(depo.Include);
        Assert.Contains(batch.NotImported, n => n.Contains("Bozuk") && n.Contains("sunucu adı boş ya da geçersiz"));
        Assert.Contains(batch.NotImported, n => n.Contains("Kutu") && n.Contains("protokol desteklenmiyor"));
        // The password that was not imported is reported against its site.
        Assert.Contains(batch.NotImported, n => n.Contains("Ana site") && n.Contains("parola"));
    }

    [Theory]
    [InlineData("1 0", "/")]
    [InlineData("1 0 4 home 3 www", "/home/www")]
    [InlineData("1 0 4 home 9 www", null)]     // length past the end
    [InlineData("1 0 2 ..", null)]             // no climbing out
    [InlineData("3 0 3 C:\\", null)]           // DOS paths are not taken
    public void FileZilla_remote_dir_decoding(string raw, string? expected) =>
        Assert.Equal(expected, FileZillaImporter.RemotePath(raw));

    [Fact]
    public void FileZilla_refuses_a_file_that_is_not_a_site_manager_file()
    {
        // XML without a Servers element is refused.
        Assert.Throws<InvalidDataException>(() => FileZillaImporter.Parse("<FileZilla3><Settings/></FileZilla3>"));
        // An entity-expanding DTD is not processed at all.
        Assert.Throws<InvalidDataException>(() => FileZillaImporter.Parse(
            "<!DOCTYPE x [<!ENTITY a \"aaaa\">]><FileZilla3><Servers/></FileZilla3>"));
    }

    private const string WinScpIni = """
        [Configuration\Interface]
        Updates=0
        [Sessions\Work/web]
        HostName=web.example
        UserName=deploy
        FSProtocol=2
        Tunnel=1
        TunnelHostName=gw.example
        TunnelUserName=ops
        Password=A35C4E5D6B
        [Sessions\ftp%20site]
        HostName=ftp.example
        FSProtocol=5
        Ftps=3
        [Sessions\broken]
        FSProtocol=0
        [SshHostKeys]
        ssh-ed25519@22:web.example=0x1234
        """;

    [Fact]
    public void WinScp_ini_sessions_tunnel_and_skips()
    {
        // There are three candidates: web, "ftp site", and the jump host built from web's tunnel
        // settings. The broken session has no host name.
        var batch = WinScpImporter.ParseFile(Write("WinSCP.ini", WinScpIni));
        Assert.Equal(3, batch.Sites.Count);
        var web = Named(batch, "web");
        // The session name "Work/web" splits into folder "Work" and name "web". The tunnel user
        // and host, with port 22, make up the jump key.
        Assert.Equal(("Work", "jump:ops@gw.example:22"), (web.Folder, web.JumpKey));
        var hop = batch.Sites.Single(c => c.Key == web.JumpKey);
        // The hop is found through the jump key and is marked Implicit because it came from tunnel
        // settings, not from a session of its own.
        Assert.True(hop.Implicit);
        // %20 in the section name is read as a space.
        Assert.Equal(Protocol.FtpsExplicit, Named(batch, "ftp site").Site.Protocol);
        Assert.Contains(batch.NotImported, n => n.Contains("broken") && n.Contains("sunucu adı boş ya da geçersiz"));
        // The host key section is listed as not imported.
        Assert.Contains(batch.NotImported, n => n.StartsWith("[SshHostKeys]"));
        Assert.Contains(batch.NotImported, n => n.Contains("web") && n.Contains("parola"));
    }

    private const string HestiaDomains = """
        {
          "example.com": { "IP": "192.0.2.10", "FTP_USER": "admin_deploy:admin_ci", "FTP_PATH": "public_html:ci/out", "SUSPENDED": "no" },
          "blog.example": { "FTP_USER": "", "FTP_PATH": "", "SUSPENDED": "no" },
          "old.example": { "FTP_USER": "admin_old", "SUSPENDED": "yes" },
          "bad host": { "FTP_USER": "admin_x", "SUSPENDED": "no" }
        }
        """;

    [Fact]
    public void Hestia_export_file_gives_one_ftps_site_per_ftp_account()
    {
        var export = HestiaImporter.ParseFile(Write("domains.json", HestiaDomains));
        Assert.Equal(4, export.Sites.Count);
        var batch = HestiaImporter.ToBatch(export);
        // example.com pairs its colon-separated users and paths in order: admin_deploy goes with
        // public_html and admin_ci goes with ci/out, which makes two sites. Each of the other
        // three domains is skipped with a reason.
        Assert.Equal(2, batch.Sites.Count);
        var ci = Named(batch, "example.com (admin_ci)");
        // The path gets a leading slash, and the login is Ask because no password is imported.
        Assert.Equal((Protocol.FtpsExplicit, "example.com", "admin_ci", "/ci/out", LoginMethod.Ask),
            (ci.Site.Protocol, ci.Site.Host, ci.Site.Username, ci.Site.RemotePath, ci.Site.Login));
        Assert.Contains(batch.NotImported, n => n.Contains("blog.example") && n.Contains("FTP hesabı yok"));
        Assert.Contains(batch.NotImported, n => n.Contains("old.example") && n.Contains("askıya"));
        Assert.Contains(batch.NotImported, n => n.Contains("bad host") && n.Contains("sunucu adı"));
        // A text answer that is not JSON is refused with InvalidDataException.
        Assert.Throws<InvalidDataException>(() => HestiaImporter.ParseFile(Write("x.json", "Error: no such user")));
    }

    // The job: HestiaImportDialog's "Adresten al" → FetchAsync over the panel API → ToBatch.
    [Fact]
    public async Task Hestia_fetch_over_the_panel_api_lists_each_users_domains()
    {
        using var panel = new PanelStub();
        var url = $"http://127.0.0.1:{panel.Port}";
        var export = await HestiaImporter.FetchAsync(url, "hestia-access:hestia-secret", CancellationToken.None);
        var batch = HestiaImporter.ToBatch(export);
        var site = batch.Sites.Single();
        // The host is the panel's own address from the URL, and the folder is the panel user that
        // owns the domain.
        Assert.Equal(("hestia.example", "127.0.0.1", "admin_deploy", "/public_html", "admin"),
            (site.Site.Name, site.Site.Host, site.Site.Username, site.Site.RemotePath, site.Folder));
        Assert.Contains(batch.NotImported, n => n.Contains("old.example"));
        // A wrong key: Hestia's text answer reaches the user.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => HestiaImporter.FetchAsync(url + "/api", "x:y", CancellationToken.None));
        Assert.Contains("authentication failed", ex.Message);
    }

    [Fact]
    public void Applying_a_batch_saves_sites_links_the_jump_and_marks_a_second_import_duplicate()
    {
        // The store writes sites.json into this temp data folder instead of the real one.
        AppPaths.UseDataDir(ServerProcess.TempDir("obnotra-data-"));
        var store = new SiteStore();
        var batch = WinScpImporter.ParseFile(Write("WinSCP.ini", WinScpIni));
        var r = ExternalImport.Apply(batch, store, "WinSCP");
        // Three sites are added (web, "ftp site" and the hop), and one jump link is made from web
        // to the hop.
        Assert.Equal((3, 1), (r.Added, r.JumpsLinked));

        // A fresh store loads from disk, which proves that Apply saved the sites.
        var onDisk = new SiteStore();
        onDisk.Load();
        var top = onDisk.Root.Folders.Single(f => f.Name == "WinSCP");
        var web = top.Folders.Single(f => f.Name == "Work").Sites.Single();
        // The hop is placed directly in the top folder, not under Work.
        var hop = top.Sites.Single(s => s.Host == "gw.example");
        Assert.Equal(hop.Id, web.JumpSiteId);
        // Nothing secret came across, and loosening flags are off.
        Assert.All(onDisk.Root.AllSites(), s => Assert.True(s.PasswordProtected is null && !s.AcceptAnyCertificate));

        var again = WinScpImporter.ParseFile(Write("WinSCP.ini", WinScpIni));
        // Duplicates are now checked against the tree on disk, so every candidate of the same file
        // is flagged and excluded.
        ExternalImport.MarkDuplicates(again, onDisk.Root);
        Assert.All(again.Sites, c => Assert.True(c.Duplicate && !c.Include));
    }

    [Fact]
    public void Applying_with_a_jump_that_is_not_imported_locks_the_site()
    {
        AppPaths.UseDataDir(ServerProcess.TempDir("obnotra-data-"));
        var store = new SiteStore();
        var batch = WinScpImporter.ParseFile(Write("WinSCP.ini", WinScpIni));
        // Leaving out the hop means web's jump cannot be linked.
        batch.Sites.Single(c => c.Implicit).Include = false;
        var r = ExternalImport.Apply(batch, store, "WinSCP");
        // Two sites are added and none is linked. Web is locked instead, so it stays saved but
        // cannot run until its route is set up.
        Assert.Equal((2, 0, 1), (r.Added, r.JumpsLinked, r.Locked));
        var web = store.Root.AllSites().Single(s => s.Name == "web");
        Assert.True(web.RouteNeedsSetup);
        Assert.Null(web.JumpSiteId);
        Assert.NotNull(RemoteArchive.LockRefusal(web));
    }
}
