using ObnoTra.Services.Remote;

namespace ObnoTra.Services;

/// <summary>
/// Hataların yeniden denemeye değer (geçici) olup olmadığını belirler ve yeniden
/// denemeler arasındaki bekleme süresini hesaplar.
/// </summary>
public static class RetryPolicy
{
    public static bool IsTransient(Exception ex)
    {
        // Disk dolu: yeniden denemek işe yaramaz.
        const int ERROR_DISK_FULL = 112;
        const int ERROR_HANDLE_DISK_FULL = 39;
        // Order matters: these permanent checks run before the broad type-name and IOException
        // rules below.
        if (ex is OperationCanceledException) return false;
        if (ex is SshAgentException) return false;
        if (ex is HostKeyRejectedException) return false;
        if (ex is JumpHostException jx && jx.Permanent) return false;
        // Yüklemenin sonucu bilinmiyorsa tekrar gönderilmez.
        for (var x = ex; x != null; x = x.InnerException)
            if (x is CloudHttp.UploadOutcomeUnknownException) return false;
        // FileNotFound and DirectoryNotFound are IOExceptions. Listing them here keeps them away
        // from the final IOException → true.
        if (ex is UnauthorizedAccessException or System.Security.SecurityException
            or ArgumentException or NotSupportedException or PathTooLongException
            or DirectoryNotFoundException or FileNotFoundException or ObjectDisposedException)
            return false;
        if (ex is IOException ioe)
        {
            // The low 16 bits of the HRESULT carry the Win32 code.
            var c = ioe.HResult & 0xFFFF;
            if (c == ERROR_HANDLE_DISK_FULL || c == ERROR_DISK_FULL) return false;
        }
        if (ex is System.Net.Sockets.SocketException or TimeoutException) return true;

        var typeName = ex.GetType().Name;
        // SSH bağlantı kesilme nedeni kalıcıysa yeniden denenmez.
        var reason = ex.GetType().GetProperty("DisconnectReason")?.GetValue(ex)?.ToString();
        if (reason is not null && PermanentDisconnectReasons.Contains(reason)) return false;
        // Types are matched by simple name, without namespace.
        if (TransientTypeNames.Contains(typeName)) return true;
        if (PermanentTypeNames.Contains(typeName)) return false;
        // FTP yanıt kodu: 4xx geçici.
        if (TryFtpCode(ex, out var code)) return code / 100 == 4;
        if (ex is IOException) return true;
        // An unknown type is decided by its inner exception. With no inner exception the result is
        // false.
        return ex.InnerException is not null && IsTransient(ex.InnerException);
    }

    internal static readonly HashSet<string> PermanentDisconnectReasons = new(StringComparer.Ordinal)
    {
        "HostNotAllowedToConnect", "ProtocolError", "KeyExchangeFailed", "MacError",
        "CompressionError", "ServiceNotAvailable", "ProtocolVersionNotSupported",
        "HostKeyNotVerifiable", "AuthenticationCanceledByUser", "NoMoreAuthenticationMethodsAvailable",
        "IllegalUserName",
    };

    private static readonly HashSet<string> TransientTypeNames = new(StringComparer.Ordinal)
    {
        "SshConnectionException", "SshOperationTimeoutException", "ProxyException", "FtpException",
    };

    private static readonly HashSet<string> PermanentTypeNames = new(StringComparer.Ordinal)
    {
        "SshAuthenticationException", "SftpPermissionDeniedException", "SftpPathNotFoundException",
        "SshPassPhraseNullOrEmptyException", "FtpAuthenticationException", "FtpSecurityNotAvailableException",
    };

    /// <summary>İstisnadaki CompletionCode ya da Code özelliğinden FTP yanıt kodunu okur.</summary>
    private static bool TryFtpCode(Exception ex, out int code)
    {
        code = 0;
        var prop = ex.GetType().GetProperty("CompletionCode") ?? ex.GetType().GetProperty("Code");
        var v = prop?.GetValue(ex);
        if (v is int i) { code = i; return true; }
        // Only the first three characters are parsed.
        if (v is string s && int.TryParse(s.AsSpan(0, Math.Min(3, s.Length)), out var n)) { code = n; return true; }
        return false;
    }

    /// <summary>Üstel bekleme: her denemede iki katına çıkar, 30 saniyede (ya da daha büyükse taban sürede) durur; üzerine rastgele sapma eklenir.</summary>
    public static TimeSpan Backoff(int attempt, double baseSeconds)
    {
        if (baseSeconds <= 0) baseSeconds = 1;
        baseSeconds = Math.Min(baseSeconds, MaxDelaySec);
        // The cap is max(30, base). Example: base 2 at attempt 3 gives 2·2² = 8 s, and attempt 8
        // gives 256, capped to 30. With base 60, every attempt waits 60 s. Attempt is clamped to
        // 1..8, so 0 acts like 1.
        var exp = Math.Min(Math.Max(30, baseSeconds), baseSeconds * Math.Pow(2, Math.Clamp(attempt, 1, 8) - 1));
        // The jitter of 0–1 s is added after the cap.
        return TimeSpan.FromSeconds(exp + Random.Shared.NextDouble()); // + jitter
    }

    /// <summary>Taban bekleme süresinin üst sınırı (saniye).</summary>
    public const int MaxDelaySec = 300;
}
