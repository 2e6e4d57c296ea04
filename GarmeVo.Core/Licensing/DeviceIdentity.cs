using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Stable device ID derived from the Windows <c>HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid</c>.
/// The MachineGuid is salted and hashed; <see cref="Short"/> gives a truncated display form.
/// </summary>
public static class DeviceIdentity
{
    /// <summary>Versioned salt - changing it changes every computed device ID.</summary>
    public const string Salt = "telsavo-device-id-v1|4f9b2c71";

    /// <summary>Computes the device ID (64 lowercase hex chars) from a MachineGuid.</summary>
    public static string ComputeDeviceId(string machineGuid)
    {
        // Trimming and lowercasing map GUIDs that differ only in case or surrounding spaces to the
        // same ID.
        var input = Salt + "|" + machineGuid.Trim().ToLowerInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        // SHA-256 gives 32 bytes, which hex-encode as 64 characters; ToHexString emits uppercase,
        // hence the lowering.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>Short display form of a device ID (first 12 hex characters).</summary>
    public static string Short(string deviceId)
        => string.IsNullOrEmpty(deviceId) ? string.Empty : deviceId[..Math.Min(12, deviceId.Length)];

    /// <summary>Reads MachineGuid from the registry; returns null when it cannot be read.</summary>
    public static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view makes a 32-bit process read the same MachineGuid as a 64-bit one,
            // not a redirected key.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid") as string;
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns this device's ID: MachineGuid-derived when available, otherwise a persisted
    /// random fallback stored in the data directory so the device still gets a stable ID.
    /// </summary>
    public static string GetCurrentDeviceId(string dataDirectory)
    {
        var machineGuid = ReadMachineGuid();
        if (machineGuid is not null)
        {
            return ComputeDeviceId(machineGuid);
        }

        var path = Path.Combine(dataDirectory, "device-fallback.id");
        try
        {
            if (File.Exists(path))
            {
                var existing = File.ReadAllText(path).Trim();
                // A non-GUID file falls through and is overwritten with a new GUID, which changes
                // the device ID.
                if (Guid.TryParse(existing, out _))
                {
                    // The "fallback:" prefix keeps fallback inputs apart from real MachineGuid
                    // values.
                    return ComputeDeviceId("fallback:" + existing);
                }
            }

            var guid = Guid.NewGuid().ToString();
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(path, guid);
            return ComputeDeviceId("fallback:" + guid);
        }
        catch
        {
            // Used when the file cannot be read or written; this ID depends on machine and user
            // name, so two users on one PC get different IDs.
            return ComputeDeviceId("fallback:" + Environment.MachineName + "|" + Environment.UserName);
        }
    }
}
