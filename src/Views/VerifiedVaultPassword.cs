/*
 * Keeps one password in a SecretBox tied to a site id and a normalized vault path. It releases the
 * password, wrapped by Secrets.Protect, only for that same site and path, and returns null for any
 * other request.
 */
using System;
using ObnoTra.Models;
using ObnoTra.Services;
namespace ObnoTra.Views;

internal sealed class VerifiedVaultPassword : IDisposable
{
    private SecretBox? _box;
    private Guid _siteId;
    private string _path = "";
    public bool IsSet => _box != null;

    /// <summary>
    /// For example, " \a\b/ " becomes "a/b".
    /// </summary>
    internal static string NormalizePath(string? path) => (path ?? "").Trim().Replace('\\', '/').Trim('/');
    public void Set(string password, Guid siteId, string vaultPath) { Clear(); if (string.IsNullOrEmpty(password)) return; _box = new SecretBox(password); _siteId = siteId; _path = NormalizePath(vaultPath); }
    public void Clear() { _box?.Dispose(); _box = null; _siteId = Guid.Empty; _path = ""; }
    public string? ProtectedForTask(Guid siteId, string vaultPath) => _box is not null && _siteId == siteId && string.Equals(_path, NormalizePath(vaultPath), StringComparison.Ordinal) ? Secrets.Protect(_box.Reveal()) : null;
    public void Dispose() => Clear();
}
