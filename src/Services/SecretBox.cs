using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ObnoTra.Models;

namespace ObnoTra.Services;

/// <summary>
/// An in-memory secret that is not a managed <see cref="string"/>. A .NET string
/// is immutable and can only be left to the garbage collector, which gives
/// neither a guaranteed zeroing time nor protection against a process dump.
///
/// The stored bytes are the UTF-8 image of the value, encrypted with
/// CryptProtectMemory in the Windows per-process scope. On other platforms it
/// passes through without protection.
///
/// <para>
/// The value is read back through <see cref="Reveal"/>, which returns a plain
/// managed string that cannot be erased; that copy is the caller's.
/// </para>
/// </summary>
public sealed class SecretBox : IDisposable
{
    private const uint SameProcess = 0; // CRYPTPROTECTMEMORY_SAME_PROCESS
    private const int BlockSize = 16; // CRYPTPROTECTMEMORY_BLOCK_SIZE

    /// <summary>The one empty instance shared by every "no secret" path — it
    /// holds no buffer, so there is nothing to protect or erase.</summary>
    public static SecretBox Empty { get; } = new("");

    /// <summary>
    /// Off Windows the padded buffer holds the UTF-8 bytes as they are.
    /// </summary>
    private static readonly bool Available = OperatingSystem.IsWindows();

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectMemory(byte[] pData, uint cbData, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectMemory(byte[] pData, uint cbData, uint dwFlags);

    private byte[]? _buf;
    /// <summary>
    /// The real byte count. The block padding after it is never returned.
    /// </summary>
    private readonly int _len;

    public SecretBox(string value)
    {
        var utf8 = Encoding.UTF8.GetBytes(value ?? "");
        _len = utf8.Length;
        // CryptProtectMemory requires the whole buffer to be a multiple of the
        // block size, so the live secret borrows part of a block-aligned array.
        var buf = new byte[(utf8.Length + BlockSize - 1) / BlockSize * BlockSize];
        Buffer.BlockCopy(utf8, 0, buf, 0, utf8.Length);
        CryptographicOperations.ZeroMemory(utf8);

        // An empty buffer is never passed to CryptProtectMemory.
        if (Available && buf.Length > 0
            && !CryptProtectMemory(buf, (uint)buf.Length, SameProcess))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CryptProtectMemory");
        }
        _buf = buf;
    }

    public bool IsEmpty => _len == 0;

    /// <summary>Decrypts a copy and hands back the managed string. The copy is
    /// zeroed before return; the returned string is the caller's.</summary>
    public string Reveal()
    {
        // After Dispose the buffer is null, so a disposed box reads back as empty instead of
        // throwing.
        if (_buf is null || _len == 0) return "";

        // Only a clone is decrypted, so the stored buffer stays encrypted even while a Reveal is
        // in progress.
        var clone = (byte[])_buf.Clone();
        if (Available && !CryptUnprotectMemory(clone, (uint)clone.Length, SameProcess))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CryptUnprotectMemory");
        }

        // Copy out before zeroing: Encoding.UTF8.GetString returns a fresh
        // string with no reference back into `clone`.
        var value = Encoding.UTF8.GetString(clone, 0, _len);
        CryptographicOperations.ZeroMemory(clone);
        return value;
    }

    /// <summary>Raw bytes, for APIs that take nothing else. The caller is
    /// expected to zero the result when done.</summary>
    public byte[] RevealBytes()
    {
        if (_buf is null || _len == 0) return [];

        var clone = (byte[])_buf.Clone();
        if (Available && !CryptUnprotectMemory(clone, (uint)clone.Length, SameProcess))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error(), "CryptUnprotectMemory");
        }

        var bytes = new byte[_len];
        Buffer.BlockCopy(clone, 0, bytes, 0, _len);
        CryptographicOperations.ZeroMemory(clone);
        return bytes;
    }

    public void Dispose()
    {
        // Safe to call twice. Later reads return empty.
        if (_buf is not null)
        {
            CryptographicOperations.ZeroMemory(_buf);
            _buf = null;
        }
    }
}
