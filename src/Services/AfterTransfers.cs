using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ObnoTra.Services;

/// <summary>
/// Runs the action chosen for when all transfers finish.
/// </summary>
public static class AfterTransfers
{
    /// <summary>One-off override. Null when not armed.</summary>
    public static AfterTransfersAction? Once { get; set; }

    /// <summary>What will actually happen now — the one-off override wins over the setting.</summary>
    public static AfterTransfersAction Effective(Settings s) => Once ?? s.AfterTransfersAction;

    public static string Label(AfterTransfersAction a) => a switch
    {
        AfterTransfersAction.Notify => L10n.T("Bildirim göster"),
        AfterTransfersAction.Sleep => L10n.T("Bilgisayarı uyku kipine al"),
        AfterTransfersAction.Hibernate => L10n.T("Bilgisayarı hazırda beklet"),
        AfterTransfersAction.Shutdown => L10n.T("Bilgisayarı kapat"),
        AfterTransfersAction.ExitApp => "obnoTra'yi kapat",
        _ => L10n.T("Hiçbir şey"),
    };

    /// <summary>
    /// These actions end the session or the app, so they get a countdown; Notify and nothing do
    /// not.
    /// </summary>
    public static bool NeedsCountdown(AfterTransfersAction a) =>
        a is AfterTransfersAction.Sleep or AfterTransfersAction.Hibernate
            or AfterTransfersAction.Shutdown or AfterTransfersAction.ExitApp;

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a false return failed.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    /// <summary>May throw — the caller reports it (shutdown needs rights, hibernate needs it enabled).</summary>
    public static void Execute(AfterTransfersAction a)
    {
        // Notify, ExitApp and nothing are not carried out here.
        switch (a)
        {
            case AfterTransfersAction.Sleep:
                // Sleep, not hibernate. Wake events stay enabled.
                if (!SetSuspendState(false, false, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                break;
            case AfterTransfersAction.Hibernate:
                // Fails when hibernation is switched off (powercfg /hibernate off).
                if (!SetSuspendState(true, false, false))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                break;
            // The full system path keeps shutdown.exe from being looked up on PATH. Double quotes
            // become single quotes so the translated text cannot close the /c argument.
            case AfterTransfersAction.Shutdown:
                // The system's own shutdown gives the user Windows' "about to shut down"
                // UI and 10 s to back out.
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                    "/s /t 10 /c \"" + L10n.T("obnoTra: aktarımlar tamamlandı").Replace("\"", "'") + "\"")
                { UseShellExecute = false, CreateNoWindow = true });
                break;
        }
    }
}
