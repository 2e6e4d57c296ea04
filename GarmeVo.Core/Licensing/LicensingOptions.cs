using System;
using System.Collections.Generic;
using GarmeVo.Core.Services;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Configuration for the licensing engine.
/// </summary>
public sealed class LicensingOptions
{
    /// <summary>
    /// Every setting is nullable and init-only, so an options instance is fixed once built and any
    /// member may be absent.
    /// </summary>
    public string? BaseDirectory { get; init; }

    /// <summary>Trusted signing public keys, by key id.</summary>
    public IReadOnlyDictionary<string, byte[]>? TrustedKeys { get; init; }

    /// <summary>HTTP transport.</summary>
    public ILicensingApi? Api { get; init; }

    /// <summary>Wall clock for tests.</summary>
    public Func<DateTime>? UtcNow { get; init; }

    /// <summary>Device ID override.</summary>
    public string? DeviceId { get; init; }

    public string? DeviceName { get; init; }
    public string? AppVersion { get; init; }
}
