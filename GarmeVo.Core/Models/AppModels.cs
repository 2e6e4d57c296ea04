namespace GarmeVo.Core.Models;

/// <summary>
/// An installed application with its size, last-use evidence and uninstall guidance.
/// </summary>
public sealed class InstalledAppInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateTime? InstallDate { get; set; }
    public string InstallLocation { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    /// <summary>"Registry Estimate", "Not Reported", "Measured Folder" or "MSIX Package".</summary>
    public string SizeSource { get; set; } = string.Empty;
    public string UninstallString { get; set; } = string.Empty;
    public string HelpLink { get; set; } = string.Empty;
    public DateTime? LastUsedUtc { get; set; }
    public ConfidenceLevel LastUsedConfidence { get; set; }
    public string LastUsedSource { get; set; } = string.Empty;
    public int RunCount { get; set; }
    public string AppCategory { get; set; } = string.Empty;
    public string PurposeSummary { get; set; } = string.Empty;
    public string UninstallSafety { get; set; } = string.Empty;
    public string UninstallConsequences { get; set; } = string.Empty;
}

/// <summary>
/// A folder that an uninstalled application appears to have left behind.
/// </summary>
public sealed class LeftoverCandidateInfo
{
    public string FullPath { get; set; } = string.Empty;
    public string LocationLabel { get; set; } = string.Empty;
    public string MatchReason { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

/// <summary>
/// Result of a WinGet update check.
/// </summary>
public sealed class AppUpdatesScanResult
{
    public bool WinGetAvailable { get; set; }
    public string WinGetVersion { get; set; } = string.Empty;
    public List<AppUpdateInfo> Updates { get; set; } = new();
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// An available WinGet package update with plain-language guidance.
/// </summary>
public sealed class AppUpdateInfo
{
    public string Name { get; set; } = string.Empty;
    public string PackageId { get; set; } = string.Empty;
    public string InstalledVersion { get; set; } = string.Empty;
    public string AvailableVersion { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public string SystemImportance { get; set; } = string.Empty;
    public string UpdatePriority { get; set; } = string.Empty;
    public string UpdateBenefits { get; set; } = string.Empty;
    public string PotentialRisks { get; set; } = string.Empty;
}

/// <summary>
/// One package the user selected for a batch update.
/// </summary>
public sealed class BatchUpdateItemRequest
{
    public string PackageId { get; set; } = string.Empty;
    public string AppName { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a batch of app or driver updates.
/// </summary>
public sealed class BatchUpdateSummary
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int TotalRequested { get; set; }
    public int SucceededCount { get; set; }
    public int FailedCount { get; set; }
    public bool AnyRebootRequired { get; set; }
    public bool RequiresElevation { get; set; }
    public List<BatchUpdateItemResult> Results { get; set; } = new();
}

/// <summary>
/// Outcome of one item in a batch update.
/// </summary>
public sealed class BatchUpdateItemResult
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public bool Success { get; set; }
    public string Status { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool RebootRequired { get; set; }
}
