/*
 * Checks the text rules used on imported data. These cover which local paths, characters, host
 * names, user names and site fields are accepted; how untrusted text is tested for NFC, shortened
 * and quoted with hidden characters made visible; and how files are read with a size cap and
 * optional strict UTF-8.
 */
using System.Text;
using ObnoTra.Models;
using ObnoTra.Services;
using ObnoTra.Services.Importers;

namespace ObnoTra.Tests;

public class ImportTextTests
{
    // The job: a shared queue file must not aim writes at a network share or a device path.
    [Theory]
    [InlineData(@"\\srv\share\f.txt")]
    [InlineData("//srv/share/f.txt")]
    [InlineData(@"\\?\C:\f.txt")]
    [InlineData(@"\\.\pipe\x")]
    [InlineData("a\u202Eb.txt")]
    public void Queue_import_refuses_network_device_and_bidi_local_paths(string path) =>
        Assert.NotNull(QueueExchange.CheckLocal(path));

    [Fact]
    public void Local_path_rules()
    {
        Assert.True(ImportText.LocalPathOk("/home/u/f.txt"));
        Assert.True(ImportText.LocalPathOk("rel/f.txt"));
        Assert.False(ImportText.LocalPathOk("rel/f.txt", 32000, false, true));
        Assert.True(ImportText.LocalPathOk(@"\\srv\share\f", 32000, true, false));
        // A limit of 5 refuses "/home/u/f.txt", which is 13 characters long.
        Assert.False(ImportText.LocalPathOk("/home/u/f.txt", 5));
        // A path that is only whitespace is refused.
        Assert.False(ImportText.LocalPathOk("  "));
    }

    [Fact]
    public void Bad_and_bidi_characters()
    {
        foreach (var c in "\0\n\u007F\u0085\u200B\u200D\u2028\u2060\uFEFF\u202E\u2066\u061C")
            Assert.True(ImportText.IsBadChar(c), $"U+{(int)c:X4}");
        foreach (var c in "aşİı é€-_ ")
            Assert.False(ImportText.IsBadChar(c), $"U+{(int)c:X4}");
        Assert.True(ImportText.IsBidiControl('\u202E'));
        // A zero-width space counts as bad, but it is not a bidi control.
        Assert.False(ImportText.IsBidiControl('\u200B'));
        // Display shows them instead of letting them act.
        Assert.Equal("a⟨U+202E⟩b", Display.MarkControls("a\u202Eb"));
    }

    [Fact]
    public void Nfc_and_clean()
    {
        Assert.True(ImportText.IsNfc("café"));
        // A plain e followed by a combining acute accent looks like "é" but is not NFC.
        Assert.False(ImportText.IsNfc("cafe\u0301"));
        Assert.True(ImportText.IsNfc(null));
        // A lone high surrogate fails the NFC check.
        Assert.False(ImportText.IsNfc("a\uD800"));
        // "😀 ok" is 5 UTF-16 units (a surrogate pair, a space and two letters), which fits within
        // 10.
        Assert.True(ImportText.Clean("😀 ok", 10));
        // "abc" has 3 characters, which is over the limit of 2.
        Assert.False(ImportText.Clean("abc", 2));
        Assert.False(ImportText.Clean("a\uDC00", 10));
        Assert.False(ImportText.Clean(null, 10));
        // Broken UTF-8 decodes to a value Clean refuses.
        Assert.Equal("café", ImportText.Decode(Encoding.UTF8.GetBytes("café")));
        // 0xC3 starts a two-byte sequence that never completes, so the decoded value is refused.
        Assert.False(ImportText.Clean(ImportText.Decode([0x61, 0xC3]), 10));
    }

    [Fact]
    public void Quote_bounds_and_shows_hidden_characters()
    {
        Assert.Equal("“ab⟨U+202E⟩cd”", ImportText.Quote("ab\u202Ecd", 80));
        // With a limit of 5, the result is four characters plus the ellipsis, inside the quote
        // marks.
        Assert.Equal("“xxxx…”", ImportText.Quote("xxxxxxxxxx", 5));
        Assert.Equal("“”", ImportText.Quote(null, 5));
    }

    [Theory]
    [InlineData("example.com", true)]
    [InlineData("::1", true)]
    [InlineData("-oProxyCommand=x", false)]
    [InlineData("a b", false)]
    [InlineData("u@host", false)]
    [InlineData("host/x", false)]
    [InlineData("", false)]
    public void Host_names(string host, bool ok) => Assert.Equal(ok, ImportText.ValidHost(host));

    [Fact]
    public void User_names_and_safe_names()
    {
        Assert.True(ImportText.ValidUser(null));
        Assert.True(ImportText.ValidUser("user@example.com"));
        Assert.False(ImportText.ValidUser(" user"));
        Assert.False(ImportText.ValidUser("u\nx"));
        // SafeName trims the text and removes the bidi character. It falls back to the given
        // default when nothing remains, and caps the length at 120 characters.
        Assert.Equal("ab", ImportText.SafeName(" a\u202Eb ", "?"));
        Assert.Equal("?", ImportText.SafeName("\u200B", "?"));
        Assert.Equal(120, ImportText.SafeName(new string('n', 300), "?").Length);
    }

    [Fact]
    public void Site_fields_problem()
    {
        // Returns null when the fields are acceptable, and a problem text otherwise.
        Assert.Null(ImportText.SiteFieldsProblem(new Site { Name = "Web", Host = "example.com", Username = "u" }));
        Assert.NotNull(ImportText.SiteFieldsProblem(new Site { Name = "W\u202Eeb", Host = "example.com" }));
        Assert.NotNull(ImportText.SiteFieldsProblem(new Site { Name = "Web", Host = "bad host" }));
        Assert.NotNull(ImportText.SiteFieldsProblem(new Site { Name = "Web", RemotePath = "/a\nb" }));
    }

    [Fact]
    public void Read_limited_refuses_large_or_broken_files()
    {
        var f = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(f, [0xEF, 0xBB, 0xBF, (byte)'o', (byte)'k']);
            // The BOM is stripped from the result. The file is 5 bytes including the BOM, which is
            // over the limit of 4, so the second read throws.
            Assert.Equal("ok", ImportText.ReadLimited(f, 16, true));
            Assert.Throws<InvalidDataException>(() => ImportText.ReadLimited(f, 4, true));
            File.WriteAllBytes(f, [0x61, 0xFF]);
            // 0xFF is never valid in UTF-8. With strict reading it throws, and without it the byte
            // becomes U+FFFD.
            Assert.Throws<InvalidDataException>(() => ImportText.ReadLimited(f, 16, true));
            Assert.Equal("a\uFFFD", ImportText.ReadLimited(f, 16, false));
        }
        finally { File.Delete(f); }
    }
}
