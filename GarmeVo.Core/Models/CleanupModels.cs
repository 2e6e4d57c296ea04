namespace GarmeVo.Core.Models;

/// <summary>
/// Result of a disk cleanup scan: the categories found and their reclaimable totals.
/// </summary>
public sealed class DiskCleanupScanResult
{
    public DateTime ScannedAtUtc { get; set; }
    /// <summary>All categories except read-only advisories.</summary>
    public long TotalReclaimableBytes { get; set; }
    /// <summary>Only the categories whose risk level is "Safe".</summary>
    public long SafeReclaimableBytes { get; set; }
    public List<CleanupCategoryInfo> Categories { get; set; } = new();
}

/// <summary>
/// One cleanup category with its size, guidance and a preview of its largest files.
/// </summary>
public sealed class CleanupCategoryInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>"SafeSystem", "BrowserCaches", "DevAndGaming" or "ReviewFirst".</summary>
    public string Group { get; set; } = string.Empty;
    /// <summary>"Safe", "ReviewFirst" or "ReadOnlyAlert".</summary>
    public string RiskLevel { get; set; } = string.Empty;
    public bool RecommendedChecked { get; set; }
    public bool RequiresAdmin { get; set; }
    public long TotalBytes { get; set; }
    public int FileCount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string WhyItMatters { get; set; } = string.Empty;
    public List<CleanupFilePreview> SampleFiles { get; set; } = new();
    /// <summary>Manual steps for advisory categories that Telsavo never cleans itself.</summary>
    public string? ReadOnlyGuidance { get; set; }
}

/// <summary>
/// A file shown in a cleanup category's preview.
/// </summary>
public sealed class CleanupFilePreview
{
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}

/// <summary>
/// DISM's read-only analysis of the WinSxS component store; also passed back by the elevated helper as JSON.
/// </summary>
public sealed class WinSxSReport
{
    public bool Success { get; set; }
    public bool RequiresElevation { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string ActualSize { get; set; } = string.Empty;
    public string ReclaimablePackages { get; set; } = string.Empty;
    public bool CleanupRecommended { get; set; }
    public string RawOutput { get; set; } = string.Empty;
}
