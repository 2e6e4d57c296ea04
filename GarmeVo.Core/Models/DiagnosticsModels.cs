namespace GarmeVo.Core.Models;

/// <summary>
/// Recent boot times and reliability events; also passed back by the elevated helper as JSON.
/// </summary>
public sealed class DiagnosticsTimelineResult
{
    public bool IsAdministrator { get; set; }
    public List<BootEventInfo> BootEvents { get; set; } = new();
    public List<ReliabilityEventInfo> ReliabilityEvents { get; set; } = new();
    /// <summary>Null when no boot time could be read.</summary>
    public double? AverageBootSeconds { get; set; }
    public string Summary { get; set; } = string.Empty;
    /// <summary>Why boot times are missing; null when they were read.</summary>
    public string? BootAccessNote { get; set; }
}

/// <summary>
/// One boot's timings from the Diagnostics-Performance log, in milliseconds.
/// </summary>
public sealed class BootEventInfo
{
    public DateTime Timestamp { get; set; }
    public int TotalBootMs { get; set; }
    public int MainPathMs { get; set; }
    public int PostBootMs { get; set; }
    public int DriverInitMs { get; set; }
}

/// <summary>
/// One Windows Reliability record.
/// </summary>
public sealed class ReliabilityEventInfo
{
    public DateTime Timestamp { get; set; }
    public string SourceName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    /// <summary>"Crash / Failure", "Warning" or "System Event".</summary>
    public string EventType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public SeverityTier Severity { get; set; }
}
