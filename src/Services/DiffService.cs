/*
 * Aligns two arrays of lines with a longest-common-subsequence table and turns the alignment into
 * side-by-side rows. Compare fills the table, walks it into equal, delete and insert steps, then
 * pairs neighbouring deletes and inserts into changed rows. LooksBinary is a separate NUL check
 * over the first 8000 bytes.
 */
namespace ObnoTra.Services;

/// <summary>
/// Yan yana dosya karşılaştırmasında tek satır.
/// </summary>
public sealed class DiffRow
{
    // Numarası olmayan taraf boş etiket gösterir.
    public int? LeftNo { get; init; }
    public int? RightNo { get; init; }
    public string LeftNoLabel => LeftNo?.ToString("") ?? "";
    public string RightNoLabel => RightNo?.ToString("") ?? "";
    public string Left { get; init; } = "";
    public string Right { get; init; } = "";
    public DiffState State { get; init; }
}

/// <summary>Satır tabanlı LCS diff.</summary>
public static class DiffService
{
    /// <summary>
    /// İki dosya metninden yan yana satırlar üretir: eşleşenler
    /// <see cref="DiffState.Same"/>, farklı olanlar <see cref="DiffState.Changed"/>;
    /// karşılığı olmayanlar <see cref="DiffState.Added"/>/<see cref="DiffState.Removed"/>.
    /// LCS ile hizalanır: ortadaki ekleme diğer tüm satırları sarsmaz.
    /// </summary>
    public static List<DiffRow> Compare(string[] a, string[] b)
    {
        int n = a.Length, m = b.Length;
        // dp[i, j] holds the common-subsequence length of a[i..] and b[j..]; the table takes
        // (n+1)·(m+1) ints, so two 10 000-line files need about 100 million entries.
        var dp = new int[n + 1, m + 1];
        for (int i = n - 1; i >= 0; i--)
            for (int j = m - 1; j >= 0; j--)
                dp[i, j] = a[i] == b[j] ? dp[i + 1, j + 1] + 1 : Math.Max(dp[i + 1, j], dp[i, j + 1]);

        // LCS tablosundan eşit/silme/ekleme işlem dizisi.
        var ops = new List<(char Kind, int L, int R)>();
        int x = 0, y = 0;
        while (x < n && y < m)
        {
            if (a[x] == b[y]) { ops.Add(('=', x, y)); x++; y++; }
            else if (dp[x + 1, y] >= dp[x, y + 1]) { ops.Add(('-', x, y)); x++; }
            else { ops.Add(('+', x, y)); y++; }
        }
        while (x < n) ops.Add(('-', x++, y));
        while (y < m) ops.Add(('+', x, y++));

        // Ardışık silme ve eklemeleri sırayla eşleyip Changed yap; artanlar Removed/Added.
        var rows = new List<DiffRow>();
        int p = 0;
        while (p < ops.Count)
        {
            if (ops[p].Kind == '=')
            {
                rows.Add(new DiffRow { LeftNo = ops[p].L + 1, Left = a[ops[p].L],
                    RightNo = ops[p].R + 1, Right = b[ops[p].R], State = DiffState.Same });
                p++;
                continue;
            }
            // Only a run of deletions directly followed by a run of insertions pairs up, index by
            // index. Example: a = [x, y], b = [x, z] gives '=' (0,0), '-' (1,1), '+' (2,1), so a
            // Same row 1/1 and a Changed row y/z numbered 2/2; three removals then one insertion
            // leave two Removed rows.
            var L = new List<int>(); var R = new List<int>();
            while (p < ops.Count && ops[p].Kind == '-') L.Add(ops[p++].L);
            while (p < ops.Count && ops[p].Kind == '+') R.Add(ops[p++].R);
            int k = Math.Min(L.Count, R.Count);
            for (int i = 0; i < k; i++)
                rows.Add(new DiffRow { LeftNo = L[i] + 1, Left = a[L[i]], RightNo = R[i] + 1,
                    Right = b[R[i]], State = DiffState.Changed });
            for (int i = k; i < L.Count; i++)
                rows.Add(new DiffRow { LeftNo = L[i] + 1, Left = a[L[i]], State = DiffState.Removed });
            for (int i = k; i < R.Count; i++)
                rows.Add(new DiffRow { RightNo = R[i] + 1, Right = b[R[i]], State = DiffState.Added });
        }
        return rows;
    }

    public static bool LooksBinary(byte[] bytes)
    {
        int n = Math.Min(bytes.Length, 8000);
        for (int i = 0; i < n; i++) if (bytes[i] == 0) return true;
        return false;
    }
}
