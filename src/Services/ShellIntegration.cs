/*
 * Adds, checks and removes the per-user shell context menu entries that open files and folders
 * with the running executable. Register writes both the file and directory keys, each with a
 * label, an icon and a command subkey, and IsRegistered reads back only the file key's command.
 * CleanupAll removes just the menu entries, send menu and URL schemes whose recorded executable
 * matches a removed path, comparing paths with SameExe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObnoTra.Services.Integration;
using Microsoft.Win32;

namespace ObnoTra.Services
{
    public static class ShellIntegration
    {
        const string Label = "obnoTra ile aç";
        public const string FileKey = @"Software\Classes\*\shell\obnoTra";
        public const string DirKey = @"Software\Classes\Directory\shell\obnoTra";

        public static string ExePath =>
            System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";

        public static bool IsRegistered() => IsRegistered(ShellRegistry.CurrentUser, ExePath);

        public static bool IsRegistered(ShellRegistry hive, string exe)
        {
            try
            {
                // Only the file key is read, so a missing directory key still counts as
                // registered, and any registry error reports false.
                var cmd = hive.GetString($@"{FileKey}\command", null);
                return !string.IsNullOrEmpty(cmd) && !string.IsNullOrEmpty(exe)
                                                  && cmd.Contains(exe, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static void Register() => Register(ShellRegistry.CurrentUser, ExePath);

        public static void Register(ShellRegistry hive, string exePath)
        {
            var exe = ShellSendMenu.ValidateExe(exePath);
            // Both parts are quoted so paths with spaces survive: for C:\A B\o.exe the command is
            // "C:\A B\o.exe" "%1", and the shell puts the clicked item in place of %1.
            var cmd = $"\"{exe}\" \"%1\"";
            foreach (var key in new[] { FileKey, DirKey })
            {
                using (var k = hive.Create(key))
                {
                    k.SetValue(null, L10n.T(Label));
                    k.SetValue("Icon", $"\"{exe}\",0");
                    using (var c = k.CreateSubKey("command"))
                        c.SetValue(null, cmd);
                }
            }
        }

        public static void Unregister() => Unregister(ShellRegistry.CurrentUser);

        public static void Unregister(ShellRegistry hive)
        {
            foreach (var key in new[] { FileKey, DirKey })
            {
                // Failures are ignored so that a missing file key does not stop removal of the
                // directory key.
                try { hive.DeleteTree(key); } catch { }
            }
        }

        public static void CleanupAll(ShellRegistry hive, string removedExe)
        {
            foreach (var key in new[] { FileKey, DirKey })
            {
                try
                {
                    // A key whose command names another executable is left in place.
                    if (SameExe(ShellSendMenu.ExeOf(hive.GetString($@"{key}\command", null)), removedExe))
                        hive.DeleteTree(key);
                }
                catch { }
            }

            try
            {
                // Without a registered executable, the first verb key whose Icon value yields one
                // decides the owner; when none does, owner is null and the send menu is removed
                // anyway.
                var owner = ShellSendMenu.RegisteredExe(hive)
                            ?? ShellSendMenu.VerbKeys.Select(k => ShellSendMenu.ExeOf(hive.GetString(k, "Icon"))).FirstOrDefault(x => x != null);
                if (owner == null || SameExe(owner, removedExe))
                    ShellSendMenu.Remove(hive);
            }
            catch { }

            foreach (var scheme in UrlProtocol.Schemes)
            {
                try
                {
                    var st = UrlProtocol.Inspect(hive, scheme);
                    if (st.Owner == UrlProtocol.Owner.Ours && SameExe(ShellSendMenu.ExeOf(st.Command), removedExe))
                        UrlProtocol.Unregister(hive, scheme, true);
                }
                catch { }
            }
        }

        internal static bool SameExe(string? a, string? b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)) return false;
            // GetFullPath resolves relative segments before comparing; if it throws, a plain
            // case-insensitive compare of the raw strings is used instead.
            try { return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
        }
    }
}
