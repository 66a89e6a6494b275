using System.Diagnostics;

namespace FenroRen;

/// <summary>
/// The "Sync time" button of the clock lock screen. It only asks Windows to correct its clock;
/// the lock itself is lifted by the next "Check Activation Now", once TrustedTime no longer sees
/// a rollback and the server has answered.
/// </summary>
public static class WindowsTimeSync
{
    /// <summary>
    /// Runs "w32tm /resync", the Windows Time service's own resync. Never throws: the page gets
    /// { ok, message } or { ok = false, error }, as from the other bridge handlers.
    /// </summary>
    public static async Task<object> TryResyncAsync()
    {
        // w32tm and the Windows Time service exist only on Windows.
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            return new { ok = false, error = "Automatic time sync is not available on this system. Correct the date and time in the system settings, then click Check Activation Now." };
        try
        {
            var exitCode = await Task.Run(() =>
            {
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = "w32tm",
                    Arguments = "/resync",
                    UseShellExecute = false,
                    CreateNoWindow = true
                }) ?? throw new InvalidOperationException("w32tm did not start.");
                // A resync normally answers within seconds; a stopped service or an unreachable
                // time server must not keep the button waiting.
                if (!p.WaitForExit(30_000)) { try { p.Kill(); } catch { } return -1; }
                return p.ExitCode;
            });
            if (exitCode == 0) return new { ok = true, message = "Windows time was synchronized. Click Check Activation Now." };
            // w32tm refuses without administrator rights or with the Windows Time service stopped.
            return new { ok = false, error = "Windows could not synchronize the time. Open Date & Time settings, choose Sync now, then click Check Activation Now." };
        }
        catch (Exception ex)
        {
            RuntimeSafety.LogException("WindowsTimeSync", ex);
            return new { ok = false, error = "Windows time sync could not be started. Open Date & Time settings to correct the time." };
        }
    }
}
