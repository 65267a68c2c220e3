/*
 * Records ("pins") where a chosen local root folder really resolves, and later checks that it
 * still resolves there before any path under it is used. Capture normalizes and validates a root
 * and returns the pin, and CaptureOrKeep reuses an earlier pin when the root text has not changed.
 * Verify compares the live resolution with the stored pin. MapToRealRoot rewrites a candidate path
 * from the root's spelling onto the resolved root. MapVerified, ValidateUnderPin and HoldChain
 * chain these steps, and HoldChain also takes a hold on Windows and re-validates while holding it.
 * Every failed check sets reason to the text from Message or to the outside-folder text.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ObnoTra.Services;

public static class LocalRootPin
{
    /// <summary>
    /// The shared rejection text is a localized prefix followed by the root as given; when root is
    /// null, the concatenation leaves just the prefix.
    /// </summary>
    public static string Message(string root) =>
        L10n.T("Yerel klasörün gerçek konumu seçildiğinden beri değişti ya da doğrulanamadı (bağlantı/junction olabilir); güvenlik için işlem yapılmadı. Klasörü yeniden seçip kaydedin: ") + root;


    /// <summary>
    /// Returns true for any ".." segment under either separator. On Windows it also returns true
    /// for device or extended-length prefixes and for any colon other than a leading drive
    /// letter's: "C:\data" passes, while "C:\data:s" and "data:x" fail. On other systems only ".."
    /// is checked.
    /// </summary>
    private static bool HasUnsafeSyntax(string path)
    {
        foreach (var seg in path.Split('\\', '/'))
            if (seg == "..") return true;

        if (!OperatingSystem.IsWindows()) return false;

        if (path.StartsWith("\\\\?\\", StringComparison.Ordinal) ||
            path.StartsWith("\\\\.\\", StringComparison.Ordinal) ||
            path.StartsWith("\\??\\", StringComparison.Ordinal) ||
            path.StartsWith("//?/", StringComparison.Ordinal) ||
            path.StartsWith("//./", StringComparison.Ordinal))
            return true;

        // Strips a leading ASCII drive letter and colon, so that colon is not counted by the check
        // below.
        var rest = path.Length >= 2 && path[1] == ':' && char.IsAsciiLetter(path[0])
            ? path[2..]
            : path;

        // Any remaining colon, such as a stream suffix after a file name, makes the path unsafe.
        return rest.Contains(':');
    }

    /// <summary>
    /// Returns the pin, or null with reason set. On success reason stays empty. The steps run in
    /// order: syntax check on the raw text, full-path normalization, a second syntax check, the
    /// existence check, and then the platform-specific resolution.
    /// </summary>
    public static string? Capture(string root, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(root) || HasUnsafeSyntax(root))
        {
            reason = Message(root);
            return null;
        }
        string frozen;
        // GetFullPath throws on malformed input, and any exception becomes a rejection. Trimming
        // the trailing separator makes "C:\data\" and "C:\data" produce the same value.
        try { frozen = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); }
        catch
        {
            reason = Message(root);
            return null;
        }
        // Checked again because a relative input has now been combined with the current directory,
        // which the first check never saw.
        if (HasUnsafeSyntax(frozen))
        {
            reason = Message(root);
            return null;
        }
        try
        {
            // Directory.Exists is false both for a missing path and for a file, so both are
            // rejected.
            if (!Directory.Exists(frozen))
            {
                reason = Message(root);
                return null;
            }
        }
        catch
        {
            reason = Message(root);
            return null;
        }

        if (OperatingSystem.IsWindows())
        {
            // The resolved location may be null. A drive root can come back as "D:", which gets a
            // separator appended to become "D:\", so it names the root of the drive rather than a
            // drive-relative path.
            var real = VerifiedDelete.FinalOfDirectory(frozen);
            if (real != null && real.Length == 2 && real[1] == ':'
                && char.IsAsciiLetter(real[0]))
                real += Path.DirectorySeparatorChar;
            if (string.IsNullOrWhiteSpace(real) || HasUnsafeSyntax(real))
            {
                reason = Message(root);
                return null;
            }
            // On Windows only the success of ValidateRootChain matters; the pin is the resolved
            // path, not the chain's return value.
            var chain1 = LocalPathSafety.ValidateRootChain(real, out _);
            if (chain1 == null)
            {
                reason = Message(root);
                return null;
            }
            return real;
        }
        // On other systems the pin is whatever ValidateRootChain returns for the normalized path.
        var chain = LocalPathSafety.ValidateRootChain(frozen, out _);
        if (chain == null)
        {
            reason = Message(root);
            return null;
        }
        return chain;
    }


    /// <summary>
    /// With the same root text the earlier pin is returned unchanged, so re-saving unchanged
    /// settings does not replace the recorded pin with whatever the root resolves to now. Otherwise
    /// the root is captured fresh.
    /// </summary>
    public static string? CaptureOrKeep(string newRoot, string? previousRoot,
        string? previousPin, out string reason)
    {
        var kept = KeepIfSameRoot(newRoot, previousRoot, previousPin);
        if (kept != null) { reason = ""; return kept; }
        return Capture(newRoot, out reason);
    }


    /// <summary>
    /// Returns null when either previous value is blank or the root texts differ, which tells the
    /// caller to capture again.
    /// </summary>
    public static string? KeepIfSameRoot(string newRoot, string? previousRoot,
        string? previousPin)
    {
        if (string.IsNullOrWhiteSpace(previousPin) ||
            string.IsNullOrWhiteSpace(previousRoot) ||
            !SameRootText(newRoot, previousRoot))
            return null;
        return previousPin;
    }

    /// <summary>
    /// Compares trimmed, fully qualified forms without a trailing separator, ignoring case on
    /// Windows. For example, " c:\Data\ " and "C:\data" count as equal there. An exception means
    /// "different", which forces a recapture.
    /// </summary>
    private static bool SameRootText(string a, string b)
    {
        try
        {
            var cmp = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a.Trim())),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b.Trim())),
                cmp);
        }
        catch { return false; }
    }

    /// <summary>
    /// Guarantees one trailing separator so that prefix tests on "C:\data\" do not match
    /// "C:\database". An empty input becomes a lone separator.
    /// </summary>
    private static string WithSeparator(string root) =>
        root.Length > 0 &&
        (root[^1] == Path.DirectorySeparatorChar || root[^1] == Path.AltDirectorySeparatorChar)
            ? root
            : root + Path.DirectorySeparatorChar;

    public static bool Verify(string? root, string? pin, out string reason) =>
        Verify(root, pin, out _, out reason);

    /// <summary>
    /// On success, realRoot receives the live resolution. Without a pin, the root passes if
    /// ValidateRootChain succeeds, and on Windows Capture must also return the same path. With a
    /// pin, the pin must pass the syntax check, and the live value must equal the normalized pin.
    /// </summary>
    public static bool Verify(string? root, string? pin, out string? realRoot, out string reason)
    {
        realRoot = null;
        reason = "";
        if (string.IsNullOrWhiteSpace(root))
        {
            reason = Message(root);
            return false;
        }
        var cmp = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        if (string.IsNullOrWhiteSpace(pin))
        {
            var chain0 = LocalPathSafety.ValidateRootChain(root, out _);
            if (chain0 == null) { reason = Message(root); return false; }
            if (OperatingSystem.IsWindows())
            {
                // Capture overwrites reason, so it is replaced with Message on failure.
                var live = Capture(root, out reason);
                if (live == null || !string.Equals(live, chain0, cmp)) { reason = Message(root); return false; }
                realRoot = live;
                return true;
            }
            realRoot = chain0;
            return true;
        }

        if (HasUnsafeSyntax(pin)) { reason = Message(root); return false; }

        string normPin;
        // The pin is normalized the same way Capture normalizes roots.
        // TrimEndingDirectorySeparator keeps the separator of a root, so a pin "D:\" still equals
        // the "D:\" Capture returns.
        try { normPin = Path.TrimEndingDirectorySeparator(Path.GetFullPath(pin.Trim())); }
        catch { reason = Message(root); return false; }

        if (OperatingSystem.IsWindows())
        {
            var live = Capture(root, out reason);
            if (live == null || !string.Equals(live, normPin, cmp))
            {
                reason = Message(root);
                return false;
            }
            realRoot = live;
            reason = "";
            return true;
        }

        var liveRoot = LocalPathSafety.ValidateRootChain(root, out _);
        if (liveRoot == null || !string.Equals(liveRoot, normPin, cmp))
        {
            reason = Message(root);
            return false;
        }
        realRoot = liveRoot;
        return true;
    }

    /// <summary>
    /// Translates a candidate written under root into the same path under realRoot, or returns null
    /// when it lies outside. Matching tries, in order: the root's own text with separators unified,
    /// then fully qualified forms, then a candidate already under realRoot. For example, root
    /// "C:\Links\Proj", realRoot "D:\Proj" and candidate "C:/Links/Proj/a/b.txt" on Windows give
    /// the remainder "a\b.txt" and the result "D:\Proj\a\b.txt".
    /// </summary>
    public static string? MapToRealRoot(string? root, string? realRoot, string candidatePath)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(realRoot) ||
            string.IsNullOrWhiteSpace(candidatePath))
            return null;
        // ".." is refused before any combining, so the remainder appended below cannot climb out
        // of the real root.
        if (HasUnsafeSyntax(candidatePath)) return null;

        try
        {
            var cmp = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            var realFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(realRoot));
            var frozen = Path.TrimEndingDirectorySeparator(root);
            var candidate = candidatePath
                .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            frozen = frozen.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);

            if (string.Equals(candidate, frozen, cmp) ||
                string.Equals(Path.TrimEndingDirectorySeparator(candidate), frozen, cmp))
                return realFull;

            var frozenSep = WithSeparator(frozen);
            // The length condition leaves the exact root, with or without a trailing separator, to
            // the equality test above.
            if (candidate.StartsWith(frozenSep, cmp) && candidate.Length > frozenSep.Length)
                return Path.Combine(realFull,
                    candidate[frozenSep.Length..].TrimStart(Path.DirectorySeparatorChar));

            // The second pass uses GetFullPath, so relative candidates and spellings that
            // GetFullPath normalizes still map.
            var fRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidatePath));
            if (string.Equals(fFull, fRoot, cmp)) return realFull;
            var fSep = WithSeparator(fRoot);
            if (fFull.StartsWith(fSep, cmp))
                return Path.Combine(realFull, fFull[fSep.Length..]);

            // A candidate already spelled under the real root is returned as written (separators
            // unified) when its text starts there, otherwise in its fully qualified form.
            if (string.Equals(fFull, realFull, cmp)) return realFull;
            var realSep = WithSeparator(realFull);
            if (fFull.StartsWith(realSep, cmp))
                return candidatePath.Replace(Path.AltDirectorySeparatorChar,
                    Path.DirectorySeparatorChar).StartsWith(realSep, cmp)
                        ? candidatePath.Replace(Path.AltDirectorySeparatorChar,
                            Path.DirectorySeparatorChar)
                        : fFull;

            return null;
        }
        catch { return null; }
    }

    public static string? MapVerified(string? root, string? pin, string candidatePath, out string reason)
    {
        // When mapping fails, the outside-folder text replaces any reason left by Verify.
        if (!Verify(root, pin, out var realRoot, out reason) || realRoot == null) return null;
        var mapped = MapToRealRoot(root, realRoot, candidatePath);
        if (mapped == null)
            reason = L10n.T("hedef seçilen klasörün dışında");
        return mapped;
    }

    /// <summary>
    /// After verifying and mapping, the mapped path goes through LocalPathSafety.ValidateDownload
    /// for writes or LocalPathSafety.Validate for reads, against the real root. Their result and
    /// reason are returned.
    /// </summary>
    public static string? ValidateUnderPin(string? root, string? pin, string candidatePath,
        bool forWrite, out string reason)
    {
        if (!Verify(root, pin, out var realRoot, out reason) || realRoot == null) return null;
        var mapped = MapToRealRoot(root, realRoot, candidatePath);
        if (mapped == null)
        {
            reason = L10n.T("hedef seçilen klasörün dışında");
            return null;
        }
        return forWrite
            ? LocalPathSafety.ValidateDownload(realRoot, mapped, out reason)
            : LocalPathSafety.Validate(realRoot, mapped, out reason);
    }

    /// <summary>
    /// Returns a disposable to keep for the duration of the work, or null with reason set; realPath
    /// is set only on success. Elsewhere than Windows a NoHold is returned, so callers can dispose
    /// the result in the same way on every platform.
    /// </summary>
    public static IDisposable? HoldChain(string? root, string? pin, string candidatePath,
        out string? realPath, out string reason)
    {
        realPath = null;
        var mapped = ValidateUnderPin(root, pin, candidatePath, forWrite: false, out reason);
        if (mapped == null) return null;
        if (OperatingSystem.IsWindows())
        {
            if (!Verify(root, pin, out var realRoot, out reason) || realRoot == null) return null;
            var hold = LocalRootHold.Acquire(realRoot, mapped, out reason);
            if (hold == null) return null;

            // The earlier checks are repeated while the hold is held. If they now fail, the hold
            // is released before returning null.
            if (ValidateUnderPin(root, pin, candidatePath, false, out reason) == null)
            {
                hold.Dispose();
                return null;
            }
            realPath = mapped;
            return hold;
        }
        realPath = mapped;
        return new NoHold();
    }

    /// <summary>
    /// Does nothing on Dispose.
    /// </summary>
    private sealed class NoHold : IDisposable { public void Dispose() { } }
}
