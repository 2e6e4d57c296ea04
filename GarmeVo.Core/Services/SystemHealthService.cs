/*
 * Builds one health snapshot in fixed steps: portable .NET values first, then each Windows probe
 * run through Probe, which writes into the shared snapshot, then findings, score, status and
 * headline, all derived from what the probes left. Probe order matters: the WMI memory and
 * processor readings overwrite the portable ones only because they run later. Defender and System
 * Restore results go through local flags, so BuildFindings can tell "could not read" apart from a
 * real negative answer. ComputeScore is the only step that depends on nothing but its input list.
 */
using System.Management;
using System.Runtime.InteropServices;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Read-only system health checkup: OS, CPU, memory, volumes, physical disks, battery, Defender and
/// System Restore, turned into findings and a 0-100 score. Each probe catches its own failure and
/// leaves its values unknown, so the snapshot always returns with what could be read.
/// </summary>
public sealed class SystemHealthService
{
    /// <summary>
    /// Used by Probe for unexpected failures and by ReadPhysicalDisks when it falls back to the
    /// older disk class.
    /// </summary>
    private readonly ActionLogService _log;

    public SystemHealthService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Takes one health snapshot (WMI runs on a background thread).
    /// </summary>
    public Task<SystemHealthSnapshot> CaptureSnapshotAsync()
    {
        return Task.Run(() =>
        {
            // Uptime is milliseconds since boot divided by 3,600,000; for example 90,000,000 ms
            // gives 25.0 hours.
            var snap = new SystemHealthSnapshot
            {
                MachineName = Environment.MachineName,
                CapturedAtUtc = DateTime.UtcNow,
                // Portable values first; the WMI probes below replace them on Windows.
                OsCaption = RuntimeInformation.OSDescription,
                OsVersion = Environment.OSVersion.Version.ToString(),
                // Logical processors: the real core count comes from Win32_Processor below.
                CpuCores = Environment.ProcessorCount,
                UptimeHours = Environment.TickCount64 / 3_600_000.0
            };

            // The GC reading runs before the operating system query so that WMI's RAM figures,
            // when available, overwrite it; in the reverse order the GC's numbers would win.
            Probe("Memory", () => ReadPortableMemory(snap));
            Probe("OperatingSystem", () => ReadOperatingSystem(snap));
            Probe("Processor", () => ReadProcessor(snap));
            // Each list is assigned only when its reader returns, so a failed probe leaves the
            // snapshot's existing value in place.
            Probe("Volumes", () => snap.Volumes = ReadVolumes());
            Probe("PhysicalDisks", () => snap.PhysicalDisks = ReadPhysicalDisks());
            Probe("Battery", () => snap.Battery = ReadBattery());

            // Stays null when the Defender query fails or returns no row; the snapshot flag turns
            // that into false, but BuildFindings receives the nullable value and raises a finding
            // only for a confirmed false.
            bool? defenderOn = null;
            Probe("Defender", () => defenderOn = ReadDefenderRealTime());
            snap.DefenderRealTimeEnabled = defenderOn == true;

            // Becomes true only when the restore point query completes, so an access-denied query
            // (no Administrator rights) does not produce a false "no restore point" finding from
            // the count of 0.
            bool restoreRead = false;
            Probe("SystemRestore", () =>
            {
                var created = WmiQuery.Select(@"\\.\root\default", "SELECT CreationTime FROM SystemRestore",
                    o => ToDate(o["CreationTime"]));
                snap.RestorePointCount = created.Count;
                // Unparsable dates are null and are filtered out; with no dates at all, Max over
                // the nullable sequence returns null rather than throwing.
                snap.LatestRestorePointDate = created.Where(d => d.HasValue).Max();
                restoreRead = true;
            });

            // Findings are built only after every probe has run, because they read volumes, disks,
            // battery, RAM and uptime together.
            snap.Findings = BuildFindings(snap, defenderOn, restoreRead);
            snap.OverallScore = ComputeScore(snap.Findings);
            // Example: two PotentialIssue findings and one OptionalSuggestion give 100 - 23 = 77,
            // which is "Good".
            snap.OverallStatus = snap.OverallScore >= 90 ? "Excellent"
                : snap.OverallScore >= 75 ? "Good"
                : snap.OverallScore >= 50 ? "Fair"
                : "Poor";
            // Picks the finding with the highest Severity value; OrderByDescending is stable, so
            // on a tie the finding added first in BuildFindings is named.
            var worst = snap.Findings.OrderByDescending(f => f.Severity).FirstOrDefault();
            snap.HeadlineMessage = worst == null
                ? "No problems found in this checkup."
                : $"{snap.Findings.Count} item(s) to review. Most important: {worst.Title}.";
            return snap;
        });
    }

    /// <summary>
    /// The score rule: 100, minus 25 per VerifiedProblem, 10 per PotentialIssue and 3 per
    /// OptionalSuggestion, kept within 0-100. Pure so the rule is unit-testable.
    /// </summary>
    public static int ComputeScore(IEnumerable<FindingItem> findings)
    {
        // Example: five VerifiedProblem findings give a penalty of 125, and the clamp turns 100 -
        // 125 into 0; Healthy or any other tier adds nothing.
        int penalty = findings.Sum(f => f.Severity switch
        {
            SeverityTier.VerifiedProblem => 25,
            SeverityTier.PotentialIssue => 10,
            SeverityTier.OptionalSuggestion => 3,
            _ => 0
        });
        return Math.Clamp(100 - penalty, 0, 100);
    }

    /// <summary>
    /// Runs one probe so its failure cannot stop the others; expected failures are dropped
    /// silently, everything else is logged under "SystemHealth." plus the probe name.
    /// </summary>
    private void Probe(string name, Action probe)
    {
        try { probe(); }
        // Expected, not errors: WMI off Windows, and classes (System Restore) that need Administrator rights.
        catch (Exception ex) when (ex is PlatformNotSupportedException or UnauthorizedAccessException
            || ex is ManagementException { ErrorCode: ManagementStatus.AccessDenied }) { }
        catch (Exception ex) { _log.LogError($"SystemHealth.{name}", ex); }
    }

    /// <summary>
    /// Sets only the total when the GC has no load figure yet (MemoryLoadBytes is 0), so RAM usage
    /// stays unset until the operating system query fills it.
    /// </summary>
    private static void ReadPortableMemory(SystemHealthSnapshot snap)
    {
        // The GC's view of physical memory: the total is always known, the load only after a GC.
        var info = GC.GetGCMemoryInfo();
        if (info.TotalAvailableMemoryBytes > 0) snap.TotalRamBytes = info.TotalAvailableMemoryBytes;
        if (info.MemoryLoadBytes > 0) SetRam(snap, info.MemoryLoadBytes, info.TotalAvailableMemoryBytes);
    }

    private static void ReadOperatingSystem(SystemHealthSnapshot snap)
    {
        // With no row, FirstOrDefault yields a tuple of nulls, so every check below simply does
        // nothing.
        var os = WmiQuery.Select(@"\\.\root\cimv2",
            "SELECT Caption, Version, TotalVisibleMemorySize, FreePhysicalMemory FROM Win32_OperatingSystem",
            o => (Caption: o["Caption"]?.ToString()?.Trim(), Version: o["Version"]?.ToString()?.Trim(),
                TotalKb: ToLong(o["TotalVisibleMemorySize"]), FreeKb: ToLong(o["FreePhysicalMemory"])),
            maxItems: 1).FirstOrDefault();
        if (!string.IsNullOrEmpty(os.Caption)) snap.OsCaption = os.Caption;
        if (!string.IsNullOrEmpty(os.Version)) snap.OsVersion = os.Version;
        // WMI reports kilobytes; for example 16,777,216 KB total and 4,194,304 KB free give 12 GiB
        // used of 16 GiB, 75.0%.
        if (os.TotalKb is long total && total > 0 && os.FreeKb is long free)
            SetRam(snap, (total - free) * 1024, total * 1024);
    }

    /// <summary>
    /// Callers pass a used amount and the total it belongs to; the percentage is rounded to one
    /// decimal.
    /// </summary>
    private static void SetRam(SystemHealthSnapshot snap, long used, long total)
    {
        snap.UsedRamBytes = used;
        snap.TotalRamBytes = total;
        snap.RamUsagePercent = Math.Round(used * 100.0 / total, 1);
    }

    /// <summary>
    /// Example: two sockets of 8 cores with loads 20 and 40 give 16 cores and 30.0% usage; the core
    /// count is replaced only when every socket reports one, so a partial answer cannot undercount.
    /// </summary>
    private static void ReadProcessor(SystemHealthSnapshot snap)
    {
        var cpus = WmiQuery.Select(@"\\.\root\cimv2", "SELECT Name, NumberOfCores, LoadPercentage FROM Win32_Processor",
            o => (Name: o["Name"]?.ToString()?.Trim(), Cores: ToLong(o["NumberOfCores"]), Load: ToLong(o["LoadPercentage"])));
        if (cpus.Count == 0) return;
        // The name shown is that of the first processor returned.
        snap.CpuName = cpus[0].Name ?? string.Empty;
        // Several sockets add their cores and average their load.
        if (cpus.All(c => c.Cores.HasValue)) snap.CpuCores = (int)cpus.Sum(c => c.Cores!.Value);
        var loads = cpus.Where(c => c.Load.HasValue).Select(c => (double)c.Load!.Value).ToList();
        if (loads.Count > 0) snap.CpuUsagePercent = Math.Round(loads.Average(), 1);
    }

    private static List<VolumeHealthInfo> ReadVolumes()
    {
        var volumes = new List<VolumeHealthInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            // A drive that cannot be read (not ready, access denied) is skipped on its own.
            try
            {
                // Skips removable, network and optical drives, drives that are not ready and
                // zero-sized ones; the size check also keeps the division below from dividing by
                // zero.
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady || drive.TotalSize <= 0) continue;
                long total = drive.TotalSize, free = drive.AvailableFreeSpace;
                // Example: 50 GB free of 500 GB is 10% free, so UsedPercent is 90.0 and the volume
                // is a PotentialIssue.
                double freePercent = free * 100.0 / total;
                volumes.Add(new VolumeHealthInfo
                {
                    Name = drive.Name,
                    Label = drive.VolumeLabel,
                    DriveFormat = drive.DriveFormat,
                    FreeBytes = free,
                    TotalBytes = total,
                    UsedPercent = Math.Round(100 - freePercent, 1),
                    // Under 5% free is almost full; under 15% (the automation alert default) is low.
                    Severity = freePercent < 5 ? SeverityTier.VerifiedProblem
                        : freePercent < 15 ? SeverityTier.PotentialIssue
                        : SeverityTier.Healthy
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return volumes;
    }

    /// <summary>
    /// Prefers the Storage namespace and joins its reliability counters by DeviceId; if that
    /// namespace fails, disks come from Win32_DiskDrive instead and have no temperature or wear.
    /// PlatformNotSupportedException is not caught here, so it reaches Probe, which ignores it.
    /// </summary>
    private List<PhysicalDiskHealthInfo> ReadPhysicalDisks()
    {
        // Each disk keeps its DeviceId next to it only for the join with the reliability counters
        // below.
        List<(string DeviceId, PhysicalDiskHealthInfo Disk)> disks;
        try
        {
            disks = WmiQuery.Select(@"\\.\root\Microsoft\Windows\Storage",
                "SELECT DeviceId, FriendlyName, MediaType, BusType, HealthStatus, Size FROM MSFT_PhysicalDisk",
                o => (o["DeviceId"]?.ToString() ?? string.Empty, new PhysicalDiskHealthInfo
                {
                    Model = o["FriendlyName"]?.ToString()?.Trim() ?? string.Empty,
                    MediaType = ToLong(o["MediaType"]) switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" },
                    BusType = BusTypeName(ToLong(o["BusType"])),
                    SizeBytes = ToLong(o["Size"]) ?? 0,
                    HealthStatus = ToLong(o["HealthStatus"]) switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" }
                }));
        }
        catch (Exception ex) when (ex is not PlatformNotSupportedException)
        {
            // Older systems lack the Storage namespace; Win32_DiskDrive gives the SMART predicted-failure status.
            _log.LogError("SystemHealth.MSFT_PhysicalDisk", ex);
            // Returns at once, so the counter step below never runs for fallback disks; each is
            // graded here directly.
            return WmiQuery.Select(@"\\.\root\cimv2", "SELECT Model, MediaType, InterfaceType, Size, Status FROM Win32_DiskDrive",
                o => Grade(new PhysicalDiskHealthInfo
                {
                    Model = o["Model"]?.ToString()?.Trim() ?? string.Empty,
                    MediaType = o["MediaType"]?.ToString()?.Trim() ?? "Unspecified",
                    BusType = o["InterfaceType"]?.ToString()?.Trim() ?? "Unknown",
                    SizeBytes = ToLong(o["Size"]) ?? 0,
                    HealthStatus = o["Status"]?.ToString()?.Trim() ?? "Unknown"
                }));
        }

        // The reliability counters usually need Administrator rights; without them temperature and
        // wear stay unknown. A 0 reading means "not reported" for both.
        try
        {
            // A failure here is swallowed, leaving temperature and wear unset while the disks
            // themselves are still returned.
            var counters = WmiQuery.Select(@"\\.\root\Microsoft\Windows\Storage",
                "SELECT DeviceId, Temperature, Wear FROM MSFT_StorageReliabilityCounter",
                o => (DeviceId: o["DeviceId"]?.ToString() ?? string.Empty, Temp: ToLong(o["Temperature"]), Wear: ToLong(o["Wear"])));
            foreach (var (deviceId, disk) in disks)
            {
                // The selector maps a missing DeviceId to an empty string, so a null DeviceId can
                // only come from FirstOrDefault's default tuple, meaning no counter matched this
                // disk.
                var c = counters.FirstOrDefault(x => x.DeviceId == deviceId);
                if (c.DeviceId == null) continue;
                // Lifted comparisons on a null reading are false, so a missing value and a 0 both
                // leave the field unset.
                if (c.Temp > 0) disk.TemperatureCelsius = (int)c.Temp.Value;
                if (c.Wear > 0) disk.WearPercent = (int)c.Wear.Value;
            }
        }
        catch { }

        // Grading happens after the counters are merged so that wear and temperature can affect
        // the verdict.
        return disks.Select(d => Grade(d.Disk)).ToList();
    }

    /// <summary>
    /// Checks run in priority order: the drive's failing verdict, then any state other than healthy
    /// or unknown, then wear or heat only when the state is fine. Example: "Warning" is a
    /// PotentialIssue even at 30 °C; "Healthy" with 92% wear is a PotentialIssue; when wear and
    /// heat both exceed their limits, the wear message is shown.
    /// </summary>
    private static PhysicalDiskHealthInfo Grade(PhysicalDiskHealthInfo disk)
    {
        // "Unhealthy" (Storage) and "Pred Fail" (SMART) are the drive's own verdicts.
        if (disk.HealthStatus is "Unhealthy" or "Pred Fail")
        {
            disk.Severity = SeverityTier.VerifiedProblem;
            disk.PlainEnglishSummary = "Windows reports this drive as failing. Back up your files now and plan to replace it.";
        }
        else if (disk.HealthStatus is not ("Healthy" or "OK" or "Unknown"))
        {
            disk.Severity = SeverityTier.PotentialIssue;
            disk.PlainEnglishSummary = $"Windows reports the drive state '{disk.HealthStatus}'. Back up your files and check the drive soon.";
        }
        else if (disk.WearPercent >= 90 || disk.TemperatureCelsius >= 70)
        {
            disk.Severity = SeverityTier.PotentialIssue;
            disk.PlainEnglishSummary = disk.WearPercent >= 90
                ? $"This drive has used {disk.WearPercent}% of its rated write endurance. Keep backups current."
                : $"This drive runs hot ({disk.TemperatureCelsius} °C). Check the cooling and airflow.";
        }
        else
        {
            disk.Severity = SeverityTier.Healthy;
            disk.PlainEnglishSummary = disk.HealthStatus == "Unknown"
                ? "Windows does not report a health state for this drive."
                : "Windows reports this drive as healthy.";
        }
        return disk;
    }

    /// <summary>
    /// Codes without a name here, such as 5, come back as "Bus type 5"; null and 0 are "Unknown".
    /// </summary>
    private static string BusTypeName(long? busType) => busType switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "IEEE 1394", 6 => "Fibre Channel", 7 => "USB", 8 => "RAID",
        9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC", 14 => "Virtual",
        15 => "File Backed Virtual", 16 => "Storage Spaces", 17 => "NVMe",
        null or 0 => "Unknown",
        _ => $"Bus type {busType}"
    };

    /// <summary>
    /// A battery exists when Win32_Battery returns any row; only the first row's charge is used.
    /// </summary>
    private static BatteryHealthInfo ReadBattery()
    {
        var charges = WmiQuery.Select(@"\\.\root\cimv2", "SELECT EstimatedChargeRemaining FROM Win32_Battery",
            o => ToLong(o["EstimatedChargeRemaining"]));
        var battery = new BatteryHealthInfo { HasBattery = charges.Count > 0 };
        if (!battery.HasBattery) return battery;
        if (charges[0] is long charge) battery.ChargePercent = (int)charge;

        // Capacity and cycle count come from the battery driver's root\WMI classes, which not every
        // battery fills; 0 means "not reported".
        try
        {
            var design = WmiQuery.Select(@"\\.\root\WMI", "SELECT DesignedCapacity FROM BatteryStaticData",
                o => ToLong(o["DesignedCapacity"]), maxItems: 1).FirstOrDefault();
            var full = WmiQuery.Select(@"\\.\root\WMI", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity",
                o => ToLong(o["FullChargedCapacity"]), maxItems: 1).FirstOrDefault();
            // Example: designed 50,000 and full charge 40,000 give 80.0%; a full charge above the
            // design capacity is capped at 100. A null or 0 reading leaves HealthPercent unset.
            if (design > 0 && full > 0) battery.HealthPercent = Math.Min(100, Math.Round(full.Value * 100.0 / design.Value, 1));
        }
        catch { }
        try
        {
            var cycles = WmiQuery.Select(@"\\.\root\WMI", "SELECT CycleCount FROM BatteryCycleCount",
                o => ToLong(o["CycleCount"]), maxItems: 1).FirstOrDefault();
            if (cycles > 0) battery.CycleCount = (int)cycles.Value;
        }
        catch { }

        // The summary depends on HealthPercent alone; charge and cycle count do not change it.
        battery.PlainEnglishSummary = battery.HealthPercent is double health
            ? $"The battery holds {health:0}% of the charge it was designed for."
            : "The battery does not report its design capacity, so its wear is unknown.";
        return battery;
    }

    /// <summary>
    /// Null when no row comes back or the property is not a bool.
    /// </summary>
    private static bool? ReadDefenderRealTime()
    {
        return WmiQuery.Select(@"\\.\root\Microsoft\Windows\Defender", "SELECT RealTimeProtectionEnabled FROM MSFT_MpComputerStatus",
            o => o["RealTimeProtectionEnabled"] as bool?, maxItems: 1).FirstOrDefault();
    }

    /// <summary>
    /// Findings are added in a fixed order (storage, memory, disk health, battery, security,
    /// recovery, uptime), which decides which tied finding the headline names.
    /// </summary>
    private static List<FindingItem> BuildFindings(SystemHealthSnapshot snap, bool? defenderOn, bool restoreRead)
    {
        var findings = new List<FindingItem>();

        foreach (var v in snap.Volumes.Where(v => v.Severity != SeverityTier.Healthy))
        {
            findings.Add(new FindingItem
            {
                Severity = v.Severity,
                Module = "Storage",
                Title = v.Severity == SeverityTier.VerifiedProblem ? $"Drive {v.Name} is almost full" : $"Drive {v.Name} is running low on space",
                Explanation = $"Only {FormatGb(v.FreeBytes)} of {FormatGb(v.TotalBytes)} is free ({v.UsedPercent:0.#}% used). Windows needs free space for updates, temporary files and virtual memory.",
                Recommendation = "Run Disk Cleanup to remove safe caches, then review large files and unused apps.",
                ActionRoute = "cleanup"
            });
        }

        // The total check skips the finding when neither memory source produced a value.
        if (snap.TotalRamBytes > 0 && snap.RamUsagePercent >= 90)
        {
            findings.Add(new FindingItem
            {
                Severity = SeverityTier.PotentialIssue,
                Module = "Memory",
                Title = "Memory is nearly full",
                Explanation = $"{snap.RamUsagePercent:0.#}% of {FormatGb(snap.TotalRamBytes)} of memory was in use during the checkup, which can slow the PC down.",
                Recommendation = "Close programs you are not using and stop unneeded programs from starting with Windows.",
                ActionRoute = "startup"
            });
        }

        foreach (var d in snap.PhysicalDisks.Where(d => d.Severity != SeverityTier.Healthy))
        {
            findings.Add(new FindingItem
            {
                Severity = d.Severity,
                Module = "Disk health",
                Title = $"Disk health warning: {(string.IsNullOrWhiteSpace(d.Model) ? "physical disk" : d.Model)}",
                Explanation = d.PlainEnglishSummary,
                Recommendation = "Back up your personal files and create a restore point; have the drive checked or replaced.",
                ActionRoute = "recovery"
            });
        }

        // A null HealthPercent makes this comparison false, so batteries that do not report their
        // capacity, and PCs without one, never get this finding.
        if (snap.Battery.HealthPercent < 60)
        {
            findings.Add(new FindingItem
            {
                Severity = SeverityTier.PotentialIssue,
                Module = "Battery",
                Title = "The battery has worn down",
                Explanation = snap.Battery.PlainEnglishSummary,
                Recommendation = "Expect shorter battery life; consider a battery replacement from the manufacturer.",
                ActionRoute = "dashboard"
            });
        }

        if (defenderOn == false)
        {
            findings.Add(new FindingItem
            {
                Severity = SeverityTier.PotentialIssue,
                Module = "Security",
                Title = "Microsoft Defender real-time protection is off",
                Explanation = "Files are not scanned as they are opened. This is expected only when another antivirus product protects the PC.",
                Recommendation = "Turn real-time protection on in Windows Security, unless another antivirus is installed and active.",
                ActionRoute = "dashboard"
            });
        }

        // The old-point suggestion is an else branch, so it can only appear when restore points
        // were read and at least one exists, or when the read failed but a date was still set.
        if (restoreRead && snap.RestorePointCount == 0)
        {
            findings.Add(new FindingItem
            {
                Severity = SeverityTier.PotentialIssue,
                Module = "Recovery",
                Title = "No System Restore point",
                Explanation = "Without a restore point, Windows cannot roll back system changes such as a bad driver or update.",
                Recommendation = "Create a restore point now (System Restore must be on for the Windows drive).",
                ActionRoute = "recovery"
            });
        }
        else if (snap.LatestRestorePointDate is DateTime latest && latest < DateTime.Now.AddDays(-30))
        {
            findings.Add(new FindingItem
            {
                Severity = SeverityTier.OptionalSuggestion,
                Module = "Recovery",
                Title = "The latest restore point is over a month old",
                Explanation = $"The newest System Restore point is from {latest:yyyy-MM-dd}; changes since then cannot be rolled back.",
                Recommendation = "Create a fresh restore point before the next big change.",
                ActionRoute = "recovery"
            });
        }

        // 24 × 7 = 168 hours; for example 200 hours of uptime reads "8 days" after rounding.
        if (snap.UptimeHours >= 24 * 7)
        {
            findings.Add(new FindingItem
            {
                Severity = SeverityTier.OptionalSuggestion,
                Module = "System",
                Title = "The PC has not restarted for over a week",
                Explanation = $"Windows has been running for {snap.UptimeHours / 24:0} days. Some updates and fixes apply only after a restart.",
                Recommendation = "Restart the PC when convenient.",
                ActionRoute = "dashboard"
            });
        }

        return findings;
    }

    /// <summary>
    /// Missing or unconvertible WMI values become null, which the probes treat as "not reported".
    /// </summary>
    private static long? ToLong(object? value)
    {
        try { return value == null ? null : Convert.ToInt64(value); }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException) { return null; }
    }

    /// <summary>
    /// Reads WMI's DMTF date strings; an empty or unparsable value gives null, which the restore
    /// point date filter then drops.
    /// </summary>
    private static DateTime? ToDate(object? value)
    {
        var raw = value?.ToString();
        if (string.IsNullOrEmpty(raw)) return null;
        try { return ManagementDateTimeConverter.ToDateTime(raw); } catch { return null; }
    }

    /// <summary>
    /// Uses binary gigabytes: 53,687,091,200 bytes is shown as "50 GB".
    /// </summary>
    private static string FormatGb(long bytes) => $"{bytes / 1_073_741_824.0:0.#} GB";
}
