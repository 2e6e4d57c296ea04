namespace GarmeVo.Core.Models;

/// <summary>
/// Read-only driver audit: device faults, key drivers, Windows Update offers, vendor portals and
/// the DriverStore snapshot. The superseded totals are computed from <see cref="DriverStorePackages"/>.
/// </summary>
public sealed class DriverAuditResult
{
    public DateTime ScannedAtUtc { get; set; }
    public string SystemManufacturer { get; set; } = string.Empty;
    public string SystemModel { get; set; } = string.Empty;
    public List<DeviceDriverInfo> FaultyDevices { get; set; } = new();
    public List<DeviceDriverInfo> KeyDrivers { get; set; } = new();
    public List<WuaDriverUpdateInfo> WuaUpdates { get; set; } = new();
    public string WuaScanNote { get; set; } = string.Empty;
    public List<OfficialVendorPortal> OfficialPortals { get; set; } = new();
    public List<DriverStorePackageInfo> DriverStorePackages { get; set; } = new();

    /// <summary>DriverStore packages marked as superseded old versions.</summary>
    public int SupersededCount => DriverStorePackages.Count(p => p.IsSupersededOld);
    /// <summary>Sum of the superseded packages' estimated sizes.</summary>
    public long SupersededBytes => DriverStorePackages.Where(p => p.IsSupersededOld).Sum(p => p.EstimatedSizeBytes);
}

/// <summary>
/// Driver updates offered by Windows Update.
/// </summary>
public sealed class WuaDriversScanResult
{
    public DateTime ScannedAtUtc { get; set; }
    public List<WuaDriverUpdateInfo> Updates { get; set; } = new();
    public string Note { get; set; } = string.Empty;
}

/// <summary>
/// A device and its driver, either faulty or one of the key classes.
/// </summary>
public sealed class DeviceDriverInfo
{
    public string DeviceName { get; set; } = string.Empty;
    public string DeviceClass { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    /// <summary>Device Manager's ConfigManagerErrorCode; 0 when the device works.</summary>
    public uint ConfigErrorCode { get; set; }
    public string StatusSummary { get; set; } = string.Empty;
    public SeverityTier Severity { get; set; }
    public string DriverVersion { get; set; } = string.Empty;
    public DateTime? DriverDate { get; set; }
    public string InfName { get; set; } = string.Empty;
    public bool IsSigned { get; set; }
    public string Signer { get; set; } = string.Empty;
}

/// <summary>
/// A driver update pending in Windows Update.
/// </summary>
public sealed class WuaDriverUpdateInfo
{
    public string UpdateId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string DriverClass { get; set; } = string.Empty;
    public string DriverManufacturer { get; set; } = string.Empty;
    public string DriverModel { get; set; } = string.Empty;
    public string DriverVerDate { get; set; } = string.Empty;
    public long MaxDownloadSizeBytes { get; set; }
    public bool IsMandatory { get; set; }
}

/// <summary>
/// A verified manufacturer support portal, and the vendor's own app when it is installed.
/// </summary>
public sealed class OfficialVendorPortal
{
    public string VendorName { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string DetectedHardware { get; set; } = string.Empty;
    public string OfficialUrl { get; set; } = string.Empty;
    public string RecommendedToolNote { get; set; } = string.Empty;
    public bool IsAppInstalled { get; set; }
    public string InstalledAppName { get; set; } = string.Empty;
    public string LaunchCommand { get; set; } = string.Empty;
    public string LaunchArgs { get; set; } = string.Empty;
}

/// <summary>
/// A driver package in the Windows DriverStore, as listed by pnputil.
/// </summary>
public sealed class DriverStorePackageInfo
{
    public string PublishedName { get; set; } = string.Empty;
    public string OriginalName { get; set; } = string.Empty;
    public string ProviderName { get; set; } = string.Empty;
    public string ClassName { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateTime? DriverDate { get; set; }
    public bool IsInUse { get; set; }
    public string SafetyNote { get; set; } = string.Empty;
    /// <summary>An unbound older version of a driver that has a newer package.</summary>
    public bool IsSupersededOld { get; set; }
    /// <summary>Measured only for superseded packages; 0 otherwise.</summary>
    public long EstimatedSizeBytes { get; set; }
}
