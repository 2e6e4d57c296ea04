using System;
using System.Collections.Generic;
using System.Linq;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Safe, customer/support-facing licensing state. Contains only masked key/ID values - never a full
/// licence key or entitlement token. The panel renders its labels directly.
/// </summary>
public sealed class LicenceStatusInfo
{
    /// <summary>
    /// The defaults describe the free edition, so a new LicenceStatusInfo renders as Free with no
    /// key.
    /// </summary>
    public bool IsPremium { get; init; }

    /// <summary>True while a paid plan is active or the trial runs; the tools need it.</summary>
    public bool HasAccess { get; init; }

    /// <summary>"none", "provisional" (local count, not yet confirmed), "active" (confirmed) or "ended".</summary>
    public string TrialState { get; init; } = "none";
    public DateTime? TrialEndsUtc { get; init; }
    public int TrialDaysLeft { get; init; }

    /// <summary>Alias for <see cref="IsPremium"/> kept for call sites that predate the Premium rename.</summary>
    public bool IsPro => IsPremium;
    public string Edition { get; init; } = "Free";
    public string Plan { get; init; } = "free";
    public string Billing { get; init; } = string.Empty;
    public string State { get; init; } = "free";
    public string LastCheckResult { get; init; } = "never";
    public bool InGrace { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
    public DateTime? GraceEndsUtc { get; init; }
    public DateTime? ActivatedAtUtc { get; init; }
    public DateTime? LastCheckedUtc { get; init; }
    public bool HasLicenceKey { get; init; }
    public string LicenceKeyMasked { get; init; } = string.Empty;
    public string LicenceIdMasked { get; init; } = string.Empty;

    /// <summary>Alias for <see cref="DeviceIdShort"/> kept for the customer/admin call sites.</summary>
    public string DeviceFingerprintShort => DeviceIdShort;
    public string DeviceIdShort { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    /// <summary>
    /// Same default of 3 as LicenceDevicesResult.MaxDevices.
    /// </summary>
    public int MaxDevices { get; init; } = 3;

    /// <summary>
    /// True when this PC still holds a pre-v2 HRPR1.* token in its licence store.
    /// </summary>
    public bool LegacyTokenDetected { get; init; }

    /// <summary>Defaults to the full list of Premium features.</summary>
    public List<string> PremiumFeatures { get; init; } = global::GarmeVo.Core.Licensing.PremiumFeatures.All.ToList();

    /// <summary>Kept for call sites that predate the Premium rename; empty by default.</summary>
    public List<string> UnlockedProFeatures { get; init; } = new();

    public string StatusMessage { get; init; } = "Telsavo Free: every maintenance tool is included.";
}

/// <summary>Result of activate / restore / refresh / deactivate.</summary>
public sealed class LicenceActionResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    /// <summary>Stable machine code (activation_limit_reached, device_suspended, offline, ...) for UI hints.</summary>
    public string ErrorCode { get; init; } = string.Empty;

    /// <summary>
    /// A default-constructed result carries a free-edition status rather than null.
    /// </summary>
    public LicenceStatusInfo Status { get; init; } = new();
}

public sealed class LicenceDeviceInfo
{
    public string DeviceId { get; init; } = string.Empty;
    public string DeviceName { get; init; } = string.Empty;
    public DateTime? LastSeenUtc { get; init; }
    public DateTime? ActivatedUtc { get; init; }
    public bool IsThisDevice { get; init; }
}

public sealed class LicenceDevicesResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;
    public string ErrorCode { get; init; } = string.Empty;
    public int MaxDevices { get; init; } = 3;
    public List<LicenceDeviceInfo> Devices { get; init; } = new();
    /// <summary>
    /// A default-constructed result carries a free-edition status rather than null.
    /// </summary>
    public LicenceStatusInfo Status { get; init; } = new();
}
