namespace GarmeVo.Core.Models;

/// <summary>
/// Result of a read-only registry scan for broken references.
/// </summary>
public sealed class RegistryScanResult
{
    public DateTime ScannedAtUtc { get; set; }
    public int TotalChecked { get; set; }
    public List<RegistryIssueInfo> Issues { get; set; } = new();
    public string Summary { get; set; } = string.Empty;
    /// <summary>Empty unless HKLM issues need Administrator mode.</summary>
    public string AdminNotice { get; set; } = string.Empty;
}

/// <summary>
/// One broken registry reference and how it would be repaired.
/// </summary>
public sealed class RegistryIssueInfo
{
    public string Id { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string RegistryPath { get; set; } = string.Empty;
    /// <summary>"(Default)" for the unnamed value.</summary>
    public string ValueName { get; set; } = string.Empty;
    public string BrokenTarget { get; set; } = string.Empty;
    public string Explanation { get; set; } = string.Empty;
    public string RecommendedRepair { get; set; } = string.Empty;
    public SeverityTier Severity { get; set; }
    public bool RequiresAdmin { get; set; }
    /// <summary>"HKCU" or "HKLM".</summary>
    public string Hive { get; set; } = string.Empty;
    public string SubKey { get; set; } = string.Empty;
    /// <summary>True to delete the whole subkey, false to delete only <see cref="ValueName"/>.</summary>
    public bool DeleteEntireSubKey { get; set; }
}
