/*
 * Reads the current Windows identity to report administrator role membership and the user's SID,
 * and relaunches the running executable through the shell "runas" verb to request elevation. Each
 * method catches any exception and returns false or null in place of throwing.
 */
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace GarmeVo.Core.Safety;

public static class ElevationHelper
{
    public static bool IsAdministrator()
    {
        try
        {
            // The identity is disposed after the role check; any failure reading it falls through
            // to the catch and reports non-administrator.
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    public static string? GetCurrentUserSid()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return identity.User?.Value;
        }
        catch
        {
            return null;
        }
    }

    public static bool RestartAsAdministrator(string? arguments = null)
    {
        try
        {
            var exePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exePath))
            {
                return false;
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = arguments ?? string.Empty,
                UseShellExecute = true,
                Verb = "runas"
            };

            Process.Start(startInfo);
            // True only means the elevated copy was started; the current process keeps running.
            return true;
        }
        catch
        {
            return false;
        }
    }
}
