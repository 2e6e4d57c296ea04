namespace GarmeVo.Core.Models;

/// <summary>
/// A point-in-time system health checkup: score, hardware, storage, battery, protection and findings.
/// </summary>
public sealed class SystemHealthSnapshot
{
    public string MachineName { get; set; } = string.Empty;
    public DateTime CapturedAtUtc { get; set; }
    public int OverallScore { get; set; }
    public string OverallStatus { get; set; } = string.Empty;
    public string HeadlineMessage { get; set; } = string.Empty;
    public string OsCaption { get; set; } = string.Empty;
    public string OsVersion { get; set; } = string.Empty;
    public string CpuName { get; set; } = string.Empty;
    public int CpuCores { get; set; }
    public double CpuUsagePercent { get; set; }
    public long UsedRamBytes { get; set; }
    public long TotalRamBytes { get; set; }
    public double RamUsagePercent { get; set; }
    public double UptimeHours { get; set; }
    public List<VolumeHealthInfo> Volumes { get; set; } = new();
    public List<PhysicalDiskHealthInfo> PhysicalDisks { get; set; } = new();
    public BatteryHealthInfo Battery { get; set; } = new();
    /// <summary>False also when the state could not be read.</summary>
    public bool DefenderRealTimeEnabled { get; set; }
    public int RestorePointCount { get; set; }
    public DateTime? LatestRestorePointDate { get; set; }
    public List<FindingItem> Findings { get; set; } = new();
}

/// <summary>
/// One finding of a health checkup, with a plain-language explanation and recommendation.
/// </summary>
public sealed class FindingItem
{
    public SeverityTier Severity { get; set; }
    public string Module { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public string Recommendation { get; set; } = string.Empty;
    /// <summary>Space the recommended action could free; 0 when not applicable.</summary>
    public long ReclaimableBytes { get; set; }
    /// <summary>The app screen that deals with this finding.</summary>
    public string ActionRoute { get; set; } = string.Empty;
}

/// <summary>
/// Free space and state of one volume.
/// </summary>
public sealed class VolumeHealthInfo
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string DriveFormat { get; set; } = string.Empty;
    public long FreeBytes { get; set; }
    public long TotalBytes { get; set; }
    public double UsedPercent { get; set; }
    public SeverityTier Severity { get; set; }
}

/// <summary>
/// Health of one physical disk; temperature and wear are null when the disk does not report them.
/// </summary>
public sealed class PhysicalDiskHealthInfo
{
    public string Model { get; set; } = string.Empty;
    public string MediaType { get; set; } = string.Empty;
    public string BusType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public string HealthStatus { get; set; } = string.Empty;
    public string PlainEnglishSummary { get; set; } = string.Empty;
    public int? TemperatureCelsius { get; set; }
    public int? WearPercent { get; set; }
    public SeverityTier Severity { get; set; }
}

/// <summary>
/// Battery state; the numbers are null when Windows does not report them.
/// </summary>
public sealed class BatteryHealthInfo
{
    public bool HasBattery { get; set; }
    public string PlainEnglishSummary { get; set; } = string.Empty;
    public int? ChargePercent { get; set; }
    public double? HealthPercent { get; set; }
    public int? CycleCount { get; set; }
}
