/*
 * Checks MirrorPlan's name rules: the Equivalent comparer folding case and Unicode form, Deletes
 * and its empty-source flag, lone-surrogate detection alongside Nfc, and SkippedPaths matching by
 * path prefix.
 */
using ObnoTra.Services;

namespace ObnoTra.Tests;

public class MirrorPlanTests
{
    [Theory]
    [InlineData("a.TXT", "A.txt", true)]
    [InlineData("e\u0301.txt", "\u00e9.txt", true)]
    [InlineData("\u0130stanbul", "\u0131STANBUL", true)]
    [InlineData("a.txt", "a.txt ", false)]
    public void Equivalent_folds_case_and_unicode_form(string a, string b, bool same)
    {
        Assert.Equal(same, MirrorPlan.Equivalent.Equals(a, b));
        // Used as a HashSet comparer as well, so its hash must agree with Equals.
        Assert.Equal(same, new HashSet<string>([a], MirrorPlan.Equivalent).Contains(b));
    }

    [Fact]
    public void Deletes_keep_equivalent_names_and_flag_an_empty_source()
    {
        // Names equivalent to a source name survive; only c.txt has no match.
        var (dels, empty) = MirrorPlan.Deletes(["a.txt", "Dir/B.txt"], ["A.TXT", "dir/b.txt", "c.txt"]);
        Assert.Equal(new[] { "c.txt" }, dels);
        Assert.False(empty);
        // All of the target would go: the candidates stay visible, but the flag lets callers refuse.
        (dels, empty) = MirrorPlan.Deletes([], ["x"]);
        Assert.Equal(new[] { "x" }, dels);
        Assert.True(empty);
        Assert.False(MirrorPlan.Deletes([], []).SourceEmpty);
    }

    [Fact]
    public void Lone_surrogates_are_found_and_survive_nfc()
    {
        Assert.True(MirrorPlan.HasInvalidUtf16("a\uD800b"));
        Assert.True(MirrorPlan.HasInvalidUtf16("a\uDC00"));
        Assert.False(MirrorPlan.HasInvalidUtf16("\uD83D\uDE00"));
        Assert.Equal("\u00e9", MirrorPlan.Nfc("e\u0301"));
        // Nfc keeps a lone surrogate in place rather than failing or replacing it.
        Assert.Equal("a\uD800", MirrorPlan.Nfc("a\uD800"));
    }

    [Fact]
    public void Skipped_path_covers_itself_and_below_only()
    {
        var s = new MirrorPlan.SkippedPaths();
        s.Add("a");
        s.Add("A");
        // a and A count as one entry.
        Assert.Equal(1, s.Count);
        Assert.True(s.Covers("a"));
        Assert.True(s.Covers("A/b/c"));
        // Matching goes by whole path segments, so ab is not under a.
        Assert.False(s.Covers("ab"));
        // An empty path covers every path.
        s.Add("");
        Assert.True(s.Covers("zz/y"));
        s.Clear();
        Assert.False(s.Covers("a"));
    }
}
