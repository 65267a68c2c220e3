/*
 * Collects script lines for a macro while recording is on and returns them as one text when
 * recording stops. Start resets the buffer and writes a header comment and a fail-on-error line.
 * Each public command method formats its operation through Add, which quotes the arguments and
 * drops a line identical to the one just before it. Stop joins everything with newlines and clears
 * the buffer. The line list and the last-line memo are static state shared under Lock, and Changed
 * is raised outside the lock.
 */
using System.Text;

namespace ObnoTra.Services.Scripting;

/// <summary>
/// Makro KAYDETME. Yürütülen komutları betik satırları olarak toplayıp
/// makro dosyasının metnini üretir. Çekirdek değişmez — yalnızca okur.
/// </summary>
public static class MacroRecorder
{
    private static readonly object Lock = new();
    private static readonly List<string> Lines = new();

    public static bool IsRecording { get; private set; }
    public static event Action? Changed;

    public static int Count
    {
        get
        {
            lock (Lock) return Lines.Count;
        }
    }

    public static void Start()
    {
        lock (Lock)
        {
            Lines.Clear();
            _lastLine = null;
            Lines.Add(string.Format(L10n.T("# obnoTra makro kaydı — {0:yyyy-MM-dd HH:mm}"), DateTime.Now));
            Lines.Add("fail-on-error on");
            IsRecording = true;
        }
        Changed?.Invoke();
    }

    public static string Stop()
    {
        string text;
        lock (Lock)
        {
            IsRecording = false;
            text = string.Join(Environment.NewLine, Lines) + Environment.NewLine;
            Lines.Clear();
            _lastLine = null;
        }
        Changed?.Invoke();
        return text;
    }

    public static void Site(string name) => Add("site", name);

    public static void Cd(string remotePath) => Add("cd", remotePath);

    public static void Lcd(string localPath) => Add("lcd", localPath);

    public static void Put(string local, string remote) => Add("put", local, remote);

    public static void Get(string remote, string local) => Add("get", remote, local);

    public static void Mkdir(string remotePath) => Add("mkdir", remotePath);

    public static void Delete(string remotePath) => Add("delete", remotePath);

    public static void DelTree(string remotePath) => Add("deltree", remotePath, "--onayla");

    public static void Rename(string from, string to) => Add("rename", from, to);

    /// <summary>
    /// Only the low nine permission bits are kept and written in octal, padded to three digits: 493
    /// gives 755, and 8 gives 010.
    /// </summary>
    public static void Chmod(int mode, string remotePath)
        => Add("chmod", Convert.ToString(mode & 0x1FF, 8).PadLeft(3, '0'), remotePath);

    /// <summary>Ham satırı yorum olarak ekler.</summary>
    public static void Comment(string text)
    {
        // Comment lines skip the duplicate check, leave _lastLine unchanged and raise no Changed
        // event.
        if (IsRecording)
            lock (Lock) Lines.Add("# " + text.Replace('\n', ' '));
    }

    private static string? _lastLine;

    private static void Add(string op, params string[] args)
    {
        if (!IsRecording) return;
        // Art arda aynı satır tekrar kaydedilmez.
        var line = op + " " + string.Join(' ', args.Select(Quote));
        lock (Lock)
        {
            // Only consecutive repeats are dropped: cd /a, cd /a, cd /b, cd /a records three
            // lines.
            if (line == _lastLine) return;
            Lines.Add(line);
            _lastLine = line;
        }
        Changed?.Invoke();
    }

    public static string Quote(string s)
    {
        // Non-empty text with no whitespace, quote, backslash or hash is written bare. Anything
        // else, including the empty string, is wrapped in quotes, with quotes and backslashes
        // escaped.
        if (s.Length > 0 && !s.Any(c => char.IsWhiteSpace(c) || c == '"' || c == '\\' || c == '#'))
            return s;
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            if (c is '"' or '\\') sb.Append('\\');
            sb.Append(c);
        }
        return sb.Append('"').ToString();
    }
}
