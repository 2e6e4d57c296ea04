namespace GarmeVo.Core.Models;

/// <summary>
/// A program that Windows starts at sign-in, with its signature and impact.
/// </summary>
public sealed class StartupItemInfo
{
    public string Name { get; set; } = string.Empty;
    public string Publisher { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    /// <summary>A protected operating-system or security entry that is never paused.</summary>
    public bool IsProtectedOs { get; set; }
    /// <summary>Compared with "Unsigned" by the startup monitor.</summary>
    public string SignatureStatus { get; set; } = string.Empty;
    /// <summary>For example "High".</summary>
    public string ImpactEstimate { get; set; } = string.Empty;
    public string Location { get; set; } = string.Empty;
}

/// <summary>
/// The manifest kept beside a paused (quarantined) startup item.
/// </summary>
public sealed class StartupQuarantineManifest
{
    /// <summary>The item's file name before it was quarantined.</summary>
    public string? OriginalFileName { get; set; }
}
