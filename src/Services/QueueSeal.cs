/*
 * Signs queued transfers with an HMAC-SHA256 over site, direction, paths, link flag and optional
 * local root pin. The key is a random 32-byte secret kept in a queue.key file beside the queue,
 * protected with DPAPI for the current user. KeyFor caches each key file's result under a lock for
 * two seconds and reloads it once the file's bytes change. Without a key, Compute returns null and
 * Check reports KeyUnavailable.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ObnoTra.Services;

public static class QueueSeal
{
    /// <summary>
    /// Passed to both Protect and Unprotect, so a key file only unprotects with this same value for
    /// the same user.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obnoTra-queue-seal-v1");
    private static readonly TimeSpan Recheck = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Key is null when the file was unusable; Blob holds the raw file bytes, so a later check can
    /// tell whether the file changed.
    /// </summary>
    private sealed class Entry { public byte[]? Key; public byte[]? Blob; public DateTime CheckedUtc; }
    private static readonly Dictionary<string, Entry> Keys =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolves the full path, so relative and absolute names of one queue share a key, as do all
    /// queue files in one directory.
    /// </summary>
    public static string KeyFileFor(string queueFile) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(queueFile))!, "queue.key");

    internal static void ForgetCachedKeys()
    {
        lock (Keys) Keys.Clear();
    }

    internal static byte[]? KeyFor(string queueFile)
    {
        var f = KeyFileFor(queueFile);
        lock (Keys)
        {
            var now = DateTime.UtcNow;
            if (Keys.TryGetValue(f, out var cached))
            {
                // Inside the two-second window the cached key, even a null one, is returned
                // without touching the disk.
                if (now - cached.CheckedUtc < Recheck) return cached.Key;
                var bytes = TryRead(f);
                // After the window, an identical file only refreshes the timestamp. A missing,
                // unreadable or changed file goes to LoadOrCreate, which may create a new key that
                // older seals fail against.
                if (bytes != null && cached.Blob != null && bytes.AsSpan().SequenceEqual(cached.Blob))
                {
                    cached.CheckedUtc = now;
                    return cached.Key;
                }
            }
            var (key, blob) = LoadOrCreate(f);
            Keys[f] = new Entry { Key = key, Blob = blob, CheckedUtc = now };
            return key;
        }
    }

    private static byte[]? TryRead(string f)
    {
        try { return File.Exists(f) ? File.ReadAllBytes(f) : null; } catch { return null; }
    }

    internal static (byte[]? Key, byte[]? Blob) LoadOrCreate(string f)
    {
        // An IOException on reading retries after 25 ms, and losing a creation race loops back to
        // read the other writer's key.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (File.Exists(f))
            {
                byte[] enc;
                try { enc = File.ReadAllBytes(f); }
                catch (IOException) { Thread.Sleep(25); continue; } // Yazıcı kilitlemiş olabilir
                catch { return (null, null); }
                try
                {
                    var key = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                    // A short or undecryptable key returns the blob without a key, so the file is
                    // not overwritten and stays cached as unusable until it changes.
                    return key.Length >= 32 ? (key, enc) : (null, enc); // Bozuk dosya
                }
                catch { return (null, enc); } // Bozuk dosya — imzalama kapalı kalır
            }
            var fresh = RandomNumberGenerator.GetBytes(32);
            byte[] blob;
            try { blob = ProtectedData.Protect(fresh, Entropy, DataProtectionScope.CurrentUser); }
            catch { return (null, null); }
            var dir = Path.GetDirectoryName(f)!;
            // Writes a uniquely named temp file, then moves it without overwriting; if another
            // process created the key first, the move fails and the temp file is deleted.
            var tmp = Path.Combine(dir, "queue.key." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                    Directory.CreateDirectory(dir);
                    using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        fs.Write(blob);
                    File.Move(tmp, f);
                    return (fresh, blob);
            }
            catch (IOException) when (File.Exists(f))
            {
                try { File.Delete(tmp); } catch { }
                continue;
            }
            catch
            {
                try { File.Delete(tmp); } catch { }
                return (null, null);
            }
        }
        return (null, null);
    }

    public static string? Compute(string queueFile, Guid siteId, int direction, string localPath,
        string localRoot, bool rejectLinksInPath, string remotePath, string remoteRoot,
        string? localRootPin = null)
    {
        var key = KeyFor(queueFile);
        return key == null ? null
            : Convert.ToBase64String(HMACSHA256.HashData(key, Input(siteId, direction, localPath, localRoot,
                                         rejectLinksInPath, remotePath, remoteRoot, localRootPin)));
    }

    public static SealCheck Check(string? seal, string queueFile, Guid siteId, int direction, string localPath,
        string localRoot, bool rejectLinksInPath, string remotePath, string remoteRoot,
        string? localRootPin = null)
    {
        var key = KeyFor(queueFile);
        if (key == null)
            return SealCheck.KeyUnavailable;
        if (string.IsNullOrEmpty(seal))
            return SealCheck.Invalid;
        byte[] fields, expected;
        try { fields = Convert.FromBase64String(seal); }
        catch (FormatException) { return SealCheck.Invalid; }
        expected = HMACSHA256.HashData(key, Input(siteId, direction, localPath, localRoot, rejectLinksInPath, remotePath, remoteRoot, localRootPin, true));
        if (CryptographicOperations.FixedTimeEquals(fields, expected))
            return SealCheck.Valid;
        // Without a pin, a seal computed with the pin field left out entirely also passes; a null
        // pin still writes a -1 length, so the two digests differ.
        if (localRootPin == null && CryptographicOperations.FixedTimeEquals(fields, HMACSHA256.HashData(
                key, Input(siteId, direction, localPath, localRoot, rejectLinksInPath, remotePath, remoteRoot, null, false))))
            return SealCheck.Valid;
        return SealCheck.Invalid;
    }

    private static byte[] Input(Guid siteId, int direction, string localPath, string localRoot,
        bool rejectLinksInPath, string remotePath, string remoteRoot, string? localRootPin = null,
        bool includePinField = true)
    {
        // Each field is an Int32 little-endian character count followed by the string's UTF-16
        // chars as bytes, with -1 marking null. This keeps "ab"+"c" apart from "a"+"bc" and null
        // apart from empty.
        var ms = new MemoryStream();
        Write("v1");
        Write(siteId.ToString("D"));
        Write(direction.ToString(CultureInfo.InvariantCulture));
        Write(localPath);
        Write(localRoot);
        Write(rejectLinksInPath ? "1" : "0");
        Write(remotePath);
        Write(remoteRoot);
        if (includePinField) Write(localRootPin);
        return ms.ToArray();

        void Write(string? v)
        {
            Span<byte> span = stackalloc byte[4];
            BinaryPrimitives.WriteInt32LittleEndian(span, v?.Length ?? -1);
            ms.Write(span);
            if (v != null) ms.Write(MemoryMarshal.AsBytes(v.AsSpan()));
        }
    }
}
