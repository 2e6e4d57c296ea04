using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace GarmeVo.Core.Helpers;

public static class ShortcutResolver
{
    public static string? ResolveTargetPath(string lnkPath)
    {
        if (string.IsNullOrWhiteSpace(lnkPath) || !File.Exists(lnkPath)) return null;
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType == null) return null;
            dynamic? shell = Activator.CreateInstance(shellType);
            if (shell == null) return null;

            try
            {
                dynamic shortcut = shell.CreateShortcut(lnkPath);
                string? rawTarget = shortcut.TargetPath as string;
                // Blank targets give null; %VAR% references are expanded against the current
                // environment.
                return string.IsNullOrWhiteSpace(rawTarget) ? null : Environment.ExpandEnvironmentVariables(rawTarget.Trim());
            }
            finally
            {
                // Released in finally so the shell instance is freed even when CreateShortcut
                // throws.
                if (shell is not null && Marshal.IsComObject(shell))
                {
                    Marshal.ReleaseComObject(shell);
                }
            }
        }
        catch
        {
            // Any COM or file failure becomes null, so callers never see an exception.
            return null;
        }
    }

    /// <summary>
    /// IsStale and ShouldSkip are never both true; only a missing local target counts as stale.
    /// </summary>
    public static (bool IsStale, bool ShouldSkip, string Reason) EvaluateTarget(string targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return (false, false, "Special shell or URI shortcut (skipped for safety).");
        }

        if (targetPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            targetPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            targetPath.StartsWith("shell:", StringComparison.OrdinalIgnoreCase))
        {
            return (false, false, "Web or shell URI shortcut.");
        }

        // UNC paths return before any existence check, so no network probe runs.
        if (targetPath.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return (false, true, "Network location (skipped when offline).");
        }

        if (targetPath.Length >= 2 && targetPath[1] == ':')
        {
            // "D:\data\x.txt" gives "D:\", matching the DriveInfo.Name format.
            string rootDrive = targetPath.Substring(0, 2) + @"\";
            bool isReady = DriveInfo.GetDrives().Any(d => d.Name.Equals(rootDrive, StringComparison.OrdinalIgnoreCase) && d.IsReady);
            if (!isReady)
            {
                return (false, true, $"Drive {targetPath.Substring(0, 2)} is currently disconnected (removable/external drive).");
            }
        }

        bool exists = File.Exists(targetPath) || Directory.Exists(targetPath);
        if (!exists && targetPath.Contains(@"\Program Files (x86)\", StringComparison.OrdinalIgnoreCase))
        {
            // Example: "C:\Program Files (x86)\App\a.exe" is retried as "C:\Program
            // Files\App\a.exe".
            string modernPath = targetPath.Replace(@"\Program Files (x86)\", @"\Program Files\", StringComparison.OrdinalIgnoreCase);
            if (File.Exists(modernPath) || Directory.Exists(modernPath))
            {
                return (false, false, "Valid redirected target.");
            }
        }

        return exists 
            ? (false, false, "Valid target.") 
            : (true, false, "Target file or folder no longer exists on this drive.");
    }
}
