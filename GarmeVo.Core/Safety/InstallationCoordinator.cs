/*
 * Serializes installation work through a single-slot semaphore handed out as disposable leases,
 * and runs a preflight that checks free space on the Windows drive, pending-reboot registry keys
 * and running processes whose names resemble the target. Only low disk space makes CanProceed
 * false; the reboot and process findings become warnings. The override parameters let a caller
 * supply disk, reboot and process values instead of querying the machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace GarmeVo.Core.Safety;

/// <summary>
/// Preflight check results before a major package installation or Windows update.
/// </summary>
public sealed record PreflightCheckResult(
    bool CanProceed,
    bool LowDiskSpace,
    long FreeDiskBytes,
    bool PendingRebootDetected,
    List<string> RunningMatchingProcesses,
    List<string> Warnings);

/// <summary>
/// Centralized coordinator ensuring only one elevated installation task runs at a time.
/// </summary>
public sealed class InstallationCoordinator
{
    /// <summary>
    /// Minimum free disk space required on the system drive before installing (2 GB default).
    /// </summary>
    public const long DefaultMinimumFreeBytes = 2147483648L; // 2 GB

    /// <summary>
    /// Capacity one, so IsBusy is true exactly while some lease is held.
    /// </summary>
    private readonly SemaphoreSlim _installGate = new(1, 1);
    /// <summary>
    /// Volatile so other threads reading CurrentOperation see the name set on acquire and cleared
    /// on release.
    /// </summary>
    private volatile string? _currentOperation;

    public bool IsBusy => _installGate.CurrentCount == 0;
    public string? CurrentOperation => _currentOperation;

    /// <summary>
    /// Attempts to acquire the installation gate lease.
    /// Returns a disposable lease if successful, or null if another installation is already running.
    /// </summary>
    public async Task<(bool Acquired, IDisposable? Lease)> TryAcquireAsync(string operationName, TimeSpan waitTimeout, CancellationToken ct = default)
    {
        // Returns false when waitTimeout elapses; a cancelled ct throws OperationCanceledException
        // instead of returning false.
        bool acquired = await _installGate.WaitAsync(waitTimeout, ct);
        if (!acquired)
        {
            return (false, null);
        }

        _currentOperation = operationName;
        return (true, new LeaseHandle(this));
    }

    private void Release()
    {
        // Cleared before the semaphore is released, so a new holder's name, set after it acquires,
        // cannot be wiped by this release.
        _currentOperation = null;
        _installGate.Release();
    }

    private sealed class LeaseHandle : IDisposable
    {
        private readonly InstallationCoordinator _owner;
        private int _disposed;

        public LeaseHandle(InstallationCoordinator owner)
        {
            _owner = owner;
        }

        public void Dispose()
        {
            // Only the first Dispose sees 0 and releases; repeated disposes do nothing, which
            // keeps the semaphore from being released past its maximum of one.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _owner.Release();
            }
        }
    }

    /// <summary>
    /// Generates platform-aware pre-update safety recommendations:
    /// 1. Low system disk space in C:\ (MSI, winget, or Windows Update require temp scratch space).
    /// 2. Pending Windows Reboot (prevents installation failures or incomplete system file replaces).
    /// 3. Running processes matching the target app name or package ID (locked files/installer conflicts).
    /// </summary>
    public static PreflightCheckResult RunPreflight(
        string targetAppName,
        string packageId,
        long minFreeBytes = DefaultMinimumFreeBytes,
        long? overrideFreeBytes = null,
        bool? overridePendingReboot = null,
        IEnumerable<string>? overrideRunningProcessNames = null)
    {
        var warnings = new List<string>();

        // 1. Disk Space check
        long freeBytes = overrideFreeBytes ?? GetSystemDriveFreeBytes();
        // A negative value means the free-space query failed, and it counts as not low so an
        // unknown reading never blocks. Example: 1.5 GB free against the 2 GB default is low, so
        // CanProceed is false.
        bool lowDiskSpace = freeBytes >= 0 && freeBytes < minFreeBytes;
        if (lowDiskSpace)
        {
            // Example: 1610612736 free bytes and the default minimum print as "1.50 GB free; at
            // least 2.0 GB recommended".
            warnings.Add($"Low free disk space on system drive ({(freeBytes / (1024.0 * 1024 * 1024)):F2} GB free; at least {(minFreeBytes / (1024.0 * 1024 * 1024)):F1} GB recommended before installing updates).");
        }

        // 2. Pending Reboot check
        bool pendingReboot = overridePendingReboot ?? IsWindowsRebootPending();
        if (pendingReboot)
        {
            warnings.Add("Windows has a pending system restart from an earlier update. Restarting before installing major updates is recommended.");
        }

        // 3. Running processes matching target
        var matchingRunning = FindRunningProcessesForTarget(targetAppName, packageId, overrideRunningProcessNames);
        if (matchingRunning.Count > 0)
        {
            warnings.Add($"'{targetAppName ?? packageId}' appears to be running ({string.Join(", ", matchingRunning)}). Save your work and close it before updating to prevent data loss or failed installs.");
        }

        return new PreflightCheckResult(
            CanProceed: !lowDiskSpace, // Block only on critical disk space. Warnings are non-blocking.
            LowDiskSpace: lowDiskSpace,
            FreeDiskBytes: freeBytes,
            PendingRebootDetected: pendingReboot,
            RunningMatchingProcesses: matchingRunning,
            Warnings: warnings);
    }

    public static long GetSystemDriveFreeBytes()
    {
        try
        {
            // Uses the root of the Windows folder, falling back to C:\ when GetPathRoot returns
            // null.
            var drive = new DriveInfo(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\");
            return drive.AvailableFreeSpace;
        }
        catch
        {
            // -1 signals an unknown value, which RunPreflight treats as not low.
            return -1;
        }
    }

    public static bool IsWindowsRebootPending()
    {
        try
        {
            // The mere presence of either key means a reboot is pending; their values are never
            // read.
            using var key1 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (key1 != null) return true;

            using var key2 = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            if (key2 != null) return true;
        }
        catch
        {
            // Ignore access/SecurityExceptions in sandboxed environments
        }
        return false;
    }

    /// <summary>
    /// Words common to many product names, dropped so they do not match unrelated processes.
    /// </summary>
    private static readonly HashSet<string> IgnoredGenericTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft", "windows", "software", "desktop", "client", "setup", "installer", "update", "runtime", "driver", "service", "helper", "system", "edition", "studio", "core"
    };

    public static List<string> FindRunningProcessesForTarget(string? appName, string? packageId, IEnumerable<string>? overrideProcessNames = null)
    {
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddToken(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Example: "Mozilla Firefox" yields the tokens "Mozilla" and "Firefox"; parts shorter
            // than four characters are discarded.
            var parts = raw.Split(new[] { '.', ' ', '-', '_', '/' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var clean = p.Trim();
                if (clean.Length >= 4 && !IgnoredGenericTokens.Contains(clean))
                {
                    tokens.Add(clean);
                }
            }
        }

        AddToken(appName);
        if (!string.IsNullOrWhiteSpace(packageId))
        {
            // Only the last dot-separated segment is used, so "Mozilla.Firefox" contributes
            // "Firefox" and the publisher prefix is ignored.
            var pkgParts = packageId.Split('.');
            if (pkgParts.Length > 0)
            {
                var tail = pkgParts[pkgParts.Length - 1];
                AddToken(tail);
            }
        }

        // With no usable tokens nothing could match, so the process list is not read at all.
        if (tokens.Count == 0) return new List<string>();

        IEnumerable<string> runningProcesses;
        if (overrideProcessNames != null)
        {
            runningProcesses = overrideProcessNames;
        }
        else
        {
            var list = new List<string>();
            try
            {
                // Each Process is disposed after its name is read; processes whose name cannot be
                // read are skipped.
                foreach (var p in Process.GetProcesses())
                {
                    try
                    {
                        list.Add(p.ProcessName);
                    }
                    catch { /* Ignore */ }
                    finally
                    {
                        p.Dispose();
                    }
                }
            }
            catch { /* Ignore */ }
            runningProcesses = list;
        }

        // A token matches a process name exactly, or as a substring when it is at least six
        // characters long, so short tokens like "code" need an exact name. Duplicates are removed
        // case-insensitively and at most five names are returned, keeping the warning text short.
        return runningProcesses
            .Where(pn => !string.IsNullOrWhiteSpace(pn) && tokens.Any(t =>
                pn.Equals(t, StringComparison.OrdinalIgnoreCase) ||
                (t.Length >= 6 && pn.Contains(t, StringComparison.OrdinalIgnoreCase))))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(5)
            .ToList();
    }
}
