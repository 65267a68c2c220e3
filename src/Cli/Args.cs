/*
 * Splits a command-line argument array into positional arguments, boolean flags and valued options
 * by matching each token against fixed sets of known names, and rejects unknown dash-prefixed
 * tokens. The constructor fills every collection in one pass. CheckAllowed then validates the
 * recorded flags and options against the per-command list from AllowedFor. Flag, Opt, All and Need
 * read the parsed results, and every error surfaces as a UsageException whose text goes through
 * L10n.T.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTra.Services;

namespace ObnoTra.Cli;

/// <summary>Very small option parser: positional arguments + --flag / --value pairs.</summary>
public sealed class Args
{
    /// <summary>
    /// Holds every value given for an option in Repeatable, in command-line order. Other valued
    /// options keep only their last value, in _opts.
    /// </summary>
    readonly Dictionary<string, List<string>> _all = new(StringComparer.Ordinal);
    public List<string> Pos { get; } = new();
    /// <summary>
    /// Keeps the last value seen for each valued option, so "--retry 2 --retry 5" leaves "5".
    /// </summary>
    readonly Dictionary<string, string> _opts = new(StringComparer.Ordinal);
    readonly HashSet<string> _flags = new(StringComparer.Ordinal);

    public Args(string[] argv)
    {
        for (int i = 0; i < argv.Length; i++)
        {
            var a = argv[i];
            // A bare "--" ends option parsing, and every remaining token becomes positional, even
            // one that starts with dashes.
            if (a == "--")
            {
                for (i++; i < argv.Length; i++) Pos.Add(argv[i]);
                return;
            }
            // Flags are tested before Valued, so a flag never consumes the token that follows it.
            if (Flags.Contains(a)) _flags.Add(a);
            else if (Valued.Contains(a))
            {
                // A following token that starts with "--" counts as a missing value, so "--exclude
                // --dry-run" throws instead of taking "--dry-run" as the pattern. A single-dash
                // token such as "-x" is accepted as a value.
                if (i + 1 >= argv.Length || argv[i + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new UsageException(L10n.T("Değer eksik:") + " " + a);
                // The pre-increment skips the consumed value, so the loop's own i++ moves on to
                // the token after it.
                _opts[a] = argv[++i];
                // Repeatable options also set _opts above, so Opt returns the last occurrence
                // while All returns every occurrence.
                if (Repeatable.Contains(a))
                {
                    if (!_all.TryGetValue(a, out var list)) _all[a] = list = new List<string>();
                    list.Add(_opts[a]);
                }
            }
            else
            {
                // A lone "-" passes as positional because of the length check, while any other
                // unknown token with a leading dash is rejected, including one like "-5".
                if (a.StartsWith('-') && a.Length > 1)
                    throw new UsageException(L10n.T("Bilinmeyen seçenek:") + " " + a);
                Pos.Add(a);
            }
        }
    }

    /// <summary>
    /// Names here take no value; a name must not also appear in Valued, because this set wins.
    /// </summary>
    static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "--verbose","-v","--help","-h","--delete","--dry-run","--no-content","--no-wordpress","--verify",
        "--no-skip","--no-recovery","--full","--no-overwrite","--allow-root","--list","--version","--agent",
        "--agent2","--allow-plain-http","--jump-agent","--jump-agent2","--no-safe-upload","-r","-p","--yes",
        "--recycle","--mirror","--timestamps","--case","--passive","--active","--epsv","--eprt","--ascii",
        "--binary","--ipv4","--ipv6","--safe-upload-ftp","--no-subdirs","--initial","--hidden"
    };
    static readonly HashSet<string> Valued = new(StringComparer.Ordinal)
    {
        "--compare","--exclude","--id","--include","--keep","--keep-daily","--keep-last",
        "--keep-monthly","--keep-weekly","--keep-within-days","--sample","--site-url","--snapshot",
        "--cert","--cert2","--host-key","--host-key2","--key","--key2","--key-cert","--key-cert2",
        "--password-env","--password2-env","--token-file","--token2-file","--agent-key","--agent-key2","--agent-source",
        "--jump","--jump2","--jump-key","--jump-key2","--jump-host-key","--jump-host-key2",
        "--jump-password-env","--jump-password2-env","--files","--dirs","--overwrite","--encoding","--list-flags",
        "--retry","--retry-delay","--server-type","--default-perm","--name-case",
        "--from","--to","--local-root","--url","--duration","--map"
    };
    /// <summary>
    /// Only names in this set accumulate in _all, and each of them must also be in Valued to be
    /// parsed at all.
    /// </summary>
    static readonly HashSet<string> Repeatable = new(StringComparer.Ordinal)
    {
        "--map"
    };
    /// <summary>
    /// These groups are concatenated by AllowedFor into per-command lists. Conn2 holds the
    /// second-endpoint variants used by migrate and vault backup.
    /// </summary>
    static readonly string[] Filt = { "--include", "--exclude", "--case" };
    static readonly string[] UpOpt = { "--default-perm", "--safe-upload-ftp" };
    static readonly string[] Conn1 = { "--cert", "--host-key", "--key", "--key-cert", "--password-env", "--token-file", "--agent", "--agent-key", "--agent-source", "--allow-plain-http", "--jump", "--jump-key", "--jump-agent", "--jump-host-key", "--jump-password-env", "--passive", "--active", "--epsv", "--eprt", "--ascii", "--binary", "--encoding", "--list-flags", "--retry", "--retry-delay", "--server-type", "--ipv4", "--ipv6", "--hidden" };
    static readonly string[] Conn2 = { "--cert2", "--host-key2", "--key2", "--key-cert2", "--password2-env", "--token2-file", "--agent2", "--agent-key2", "--jump2", "--jump-key2", "--jump-agent2", "--jump-host-key2", "--jump-password2-env" };
    static readonly string[] Keep = { "--keep-daily", "--keep-weekly", "--keep-monthly", "--keep-last", "--keep-within-days" };

    /// <summary>
    /// Options accepted by a command; null if the command is not checked.
    /// </summary>
    internal static string[]? AllowedFor(string cmd, string? sub) => cmd switch
    {
        "ls" or "trust" => Conn1,
        "get" => Conn1.Concat(new[] { "-r" }).Concat(Filt).Concat(new[] { "--overwrite", "--dry-run" }).ToArray(),
        "put" => Conn1.Concat(new[] { "--no-safe-upload", "-r" }).Concat(Filt).Concat(new[] { "--overwrite", "--dry-run" }).Concat(UpOpt).Concat(new[] { "--name-case" }).ToArray(),
        "mkdir" => Conn1.Concat(new[] { "-p" }).ToArray(),
        "rm" => Conn1.Concat(new[] { "-r", "--recycle", "--dry-run", "--yes" }).ToArray(),
        "mv" => Conn1.Concat(new[] { "--overwrite", "--recycle", "--dry-run", "--yes" }).ToArray(),
        "chmod" => Conn1.Concat(new[] { "-r", "--files", "--dirs", "--dry-run", "--allow-root" }).ToArray(),
        "sync" => Conn1.Concat(Filt).Concat(UpOpt).Concat(new[] { "--no-safe-upload", "--mirror", "--delete", "--timestamps", "--compare", "--dry-run", "--yes", "--recycle", "--allow-root" }).ToArray(),
        "watch" => Conn1.Concat(Filt).Concat(UpOpt).Concat(new[] { "--no-safe-upload", "--name-case", "--delete", "--yes", "--recycle", "--no-subdirs", "--initial", "--duration" }).ToArray(),
        "queue" => sub switch
        {
            "export" => new[] { "--from", "--yes" },
            "import" => new[] { "--to", "--local-root" },
            "run" => Conn1.Concat(UpOpt).Concat(new[] { "--map", "--url", "--local-root", "--dry-run", "--overwrite" }).ToArray(),
            _ => Conn1
        },
        "publish" => Conn1.Concat(new[] { "--delete", "--keep", "--compare", "--dry-run", "--allow-root" }).ToArray(),
        "rollback" => Conn1.Concat(new[] { "--list", "--id" }).ToArray(),
        "scan" => Conn1.Concat(new[] { "--site-url", "--no-content", "--no-wordpress" }).ToArray(),
        "migrate" => Conn1.Concat(Conn2).Concat(new[] { "--verify", "--exclude", "--dry-run", "--no-skip" }).ToArray(),
        "vault" => sub switch
        {
            "init" => Conn1.Concat(new[] { "--no-recovery" }).ToArray(),
            "backup" => Conn1.Concat(Conn2).Concat(new[] { "--exclude" }).Concat(Keep).ToArray(),
            "restore" => Conn1.Concat(new[] { "--snapshot", "--include", "--no-overwrite" }).ToArray(),
            "check" => Conn1.Concat(new[] { "--full", "--sample" }).ToArray(),
            "forget" => Conn1.Concat(Keep).Concat(new[] { "--dry-run" }).ToArray(),
            _ => Conn1
        },
        _ => null
    };
    /// <summary>
    /// Either returns true or throws, never false. Commands for which AllowedFor yields null accept
    /// any known option, and positional arguments are not checked here.
    /// </summary>
    public bool CheckAllowed(string cmd, string? sub)
    {
        var allowed = AllowedFor(cmd, sub);
        if (allowed is null) return true;
        // Flags are checked before valued options, and the first name that is not allowed throws.
        // For example, "ls --delete" fails because Conn1 lacks "--delete".
        foreach (var t in _flags.Concat(_opts.Keys))
        {
            // Outside the vault case the error text names only cmd, so a queue subcommand is
            // omitted from the message.
            if (t == "--verbose" || t == "-v") continue; // accepted everywhere
            if (Array.IndexOf(allowed, t) < 0)
                throw new UsageException(string.Format(L10n.T("{0} seçeneği '{1}' komutunda kullanılmaz."), t, cmd + (cmd == "vault" && sub is not null ? " " + sub : "")));
        }
        return true;
    }

    /// <summary>
    /// Exact, case-sensitive match, so "-v" and "--verbose" must be checked separately.
    /// </summary>
    public bool Flag(string n) => _flags.Contains(n);

    /// <summary>
    /// Returns an empty list for options outside Repeatable, even when they were given, because
    /// only Repeatable options fill _all.
    /// </summary>
    public IReadOnlyList<string> All(string n) => _all.TryGetValue(n, out var list) ? list : Array.Empty<string>();

    /// <summary>
    /// Returns null when the option is absent, so callers distinguish "not given" from an
    /// empty-string value.
    /// </summary>
    public string? Opt(string n) => _opts.TryGetValue(n, out var v) ? v : null;

    public string Need(int i, string what)
    {
        // A missing positional argument raises a usage error naming what, which is also passed
        // through L10n.T.
        if (i >= Pos.Count)
            throw new UsageException(L10n.T("Eksik argüman:") + " " + L10n.T(what));
        return Pos[i];
    }
}
