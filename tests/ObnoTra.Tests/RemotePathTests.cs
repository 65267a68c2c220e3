/*
 * Pins down RemotePath's text rules for server paths: normalizing, splitting and combining,
 * judging listed names, depth and listing limits, and converting permission text to mode bits. One
 * case checks LocalRootPin.MapToRealRoot with a doubled separator. Everything is pure string work,
 * so no server is needed.
 */
using ObnoTra.Services.Remote;

namespace ObnoTra.Tests;

public class RemotePathTests
{
    /// <summary>
    /// "." and ".." resolve by text, ".." never climbs above "/", and a backslash or "..." is kept
    /// as an ordinary name.
    /// </summary>
    [Theory]
    [InlineData("", "/")]
    [InlineData("a//b/", "/a/b")]
    [InlineData("/a/./b/../c", "/a/c")]
    [InlineData("/../a/../..", "/")]
    [InlineData("/a\\b/...", "/a\\b/...")]
    public void Normalize_resolves_dots_by_text_and_clamps_at_root(string raw, string want) =>
        Assert.Equal(want, RemotePath.Normalize(raw));

    [Fact]
    public void A_doubled_separator_after_the_local_root_text_still_maps_under_the_real_root() =>
        Assert.Equal("/data/real/etc/passwd", ObnoTra.Services.LocalRootPin.MapToRealRoot("/srv/site", "/data/real", "/srv/site//etc/passwd"));

    [Fact]
    public void Parent_name_and_combine_agree_on_normalized_paths()
    {
        Assert.Equal(("/a", "b"), (RemotePath.Parent("/a/b/"), RemotePath.Name("/a/b/")));
        Assert.Equal(("/", ""), (RemotePath.Parent("/"), RemotePath.Name("/")));
        Assert.Equal("/", RemotePath.Parent("/a"));
        Assert.Equal("/a", RemotePath.Combine("/", "a"));
        // A listed name never makes the result absolute, and an empty name is the folder itself.
        Assert.Equal("/www/x", RemotePath.Combine("/www/", "/x"));
        Assert.Equal("/www", RemotePath.Combine("/www", ""));
    }

    /// <summary>
    /// Empty, "..", and any name holding a backslash count as traversal. Unsafe also covers control
    /// characters, a trailing dot and the reserved device name "nul" even with an extension.
    /// </summary>
    [Theory]
    [InlineData("", true, true)]
    [InlineData("..", true, true)]
    [InlineData("a\\b", true, true)]
    [InlineData("a\nb", false, true)]
    [InlineData("x.", false, true)]
    [InlineData("nul.txt", false, true)]
    [InlineData("console.log", false, false)]
    [InlineData("a:b", false, false)]
    public void Name_checks(string name, bool traversal, bool unsafeName)
    {
        Assert.Equal(traversal, RemotePath.IsTraversalName(name));
        Assert.Equal(unsafeName, RemotePath.IsUnsafeName(name));
    }

    [Fact]
    public void Dot_segments_depth_and_listing_limits()
    {
        Assert.True(RemotePath.HasDotSegment("/a/./b"));
        Assert.False(RemotePath.HasDotSegment("/a/.b/..c"));
        // Exactly MaxDepth segments is allowed; one more is too deep. The listing limit works the
        // same way at MaxListEntries.
        var deep = string.Concat(Enumerable.Repeat("/d", RemotePath.MaxDepth));
        Assert.False(RemotePath.TooDeep(deep));
        Assert.True(RemotePath.TooDeep(deep + "/e"));
        RemotePath.CheckListSize(RemotePath.MaxListEntries);
        Assert.Throws<InvalidDataException>(() => RemotePath.CheckListSize(RemotePath.MaxListEntries + 1));
    }

    /// <summary>
    /// 0x1ED is 0755, 0x1A4 is 0644 and 0xFE5 is 07745: setuid, setgid and sticky add 07000. A
    /// leading type letter and a trailing '+' are dropped. Unknown letters give -1, which shows as
    /// "".
    /// </summary>
    [Theory]
    [InlineData("drwxr-xr-x", 0x1ED, "rwxr-xr-x")]
    [InlineData("-rw-r--r--+", 0x1A4, "rw-r--r--")]
    [InlineData("rwsr-Sr-t", 0xFE5, "rwsr-Sr-t")]
    [InlineData("flcdmpe", -1, "")]
    [InlineData("-rwxr-xr-q", -1, "")]
    public void Mode_text_round_trips(string text, int mode, string shown)
    {
        Assert.Equal(mode, RemotePath.StringToMode(text));
        Assert.Equal(shown, RemotePath.ModeToString(mode));
    }
}
