using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarmeVo.Core.Services;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Persisted licence state.
/// <para>Schema v2 stores enough to verify an entitlement offline (<see cref="LicenceKey"/>,
/// <see cref="Entitlement"/> and refresh bookkeeping). Windows DPAPI (user scope, entropy-bound)
/// protects it at rest.</para>
/// </summary>
internal sealed class StoredLicenceV2
{
    /// <summary>
    /// Load accepts a blob only when this is 2; any other value is treated as not v2.
    /// </summary>
    public int Version { get; set; } = 2;
    public string LicenceKey { get; set; } = string.Empty;
    public string Entitlement { get; set; } = string.Empty;
    public DateTime ActivatedAtUtc { get; set; }
    public DateTime? LastRefreshAttemptUtc { get; set; }
    public DateTime? LastRefreshSuccessUtc { get; set; }
    public RefreshOutcome LastRefreshOutcome { get; set; }
    public string? RejectionCode { get; set; }

    /// <summary>Highest trusted-time anchor observed.</summary>
    public DateTime HighWaterUtc { get; set; }

    /// <summary>Cached server clock offset, in seconds.</summary>
    public double ServerClockOffsetSeconds { get; set; }
}

/// <summary>
/// DPAPI-protected licence store. Also recognises the older HRPR1.* blob format so a pre-v2
/// entry can be reported to the caller.
/// </summary>
internal static class LicenceVault
{
    /// <summary>
    /// Changing these bytes makes every existing store undecryptable, and Load then reports it as
    /// absent.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("Telsavo.Licence.v2|c3d1a9e4-entitlement-store");

    /// <summary>
    /// Field order and sizes must match the native DATA_BLOB: a DWORD length followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string? szDataDescr, ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved,
        IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy, IntPtr pvReserved,
        IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Makes DPAPI fail rather than show a prompt.
    /// </summary>
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>Encrypts <paramref name="blob"/> and writes it (atomically via temp-file swap).</summary>
    public static void Save(string path, StoredLicenceV2 blob)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(blob, EntitlementService.JsonOpts);
        // A DPAPI failure throws here, before any file is written.
        var protectedBytes = Protect(json);

        var temp = path + ".tmp";
        // The store is replaced only after the full ciphertext is on disk, so an interrupted write
        // leaves the previous store and at most a stray .tmp, which Delete removes.
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Reads the store at <paramref name="path"/>. Returns the v2 blob when present and readable;
    /// <c>legacyHrpr1</c> reports a pre-v2 blob holding an HRPR1.* token.
    /// </summary>
    public static StoredLicenceV2? Load(string path, out bool legacyHrpr1)
    {
        legacyHrpr1 = false;
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] protectedBytes = File.ReadAllBytes(path);

        // Try v2 first.
        try
        {
            var json = Unprotect(protectedBytes);
            // Uses the same serializer options as Save, so property names round-trip.
            var v2 = JsonSerializer.Deserialize<StoredLicenceV2>(json, EntitlementService.JsonOpts);
            if (v2 is not null && v2.Version == 2)
            {
                return v2;
            }
        }
        catch
        {
            // Fall through to v1 detection below.
        }

        // v1 shape: the old AuthService HRPR1 blob (rawToken protected at rest).
        try
        {
            // The same bytes are retried in the pre-v2 shape; this path never returns a licence,
            // it can only set the flag.
            var raw = AuthService.UnprotectDpapiCurrentUser(protectedBytes);
            using var doc = JsonDocument.Parse(raw);
            if (doc.RootElement.TryGetProperty("rawToken", out var property)
                && property.ValueKind == JsonValueKind.String)
            {
                var token = property.GetString() ?? string.Empty;
                if (token.StartsWith("HRPR1.", StringComparison.Ordinal))
                {
                    legacyHrpr1 = true;
                }
            }
        }
        catch
        {
            // Unreadable store: treat as absent.
        }

        // Null covers missing, unreadable, non-v2 and legacy stores alike; only legacyHrpr1 tells
        // the legacy case apart.
        return null;
    }

    /// <summary>Encrypts the trial state and writes it the same way as <see cref="Save"/>.</summary>
    public static void SaveTrial(string path, StoredTrial trial)
    {
        var protectedBytes = Protect(JsonSerializer.SerializeToUtf8Bytes(trial, EntitlementService.JsonOpts));
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, protectedBytes);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Reads the trial state; null only when no file exists. An unreadable file throws, so it never
    /// passes for a missing one (which would start a new trial).
    /// </summary>
    public static StoredTrial? LoadTrial(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var json = Unprotect(File.ReadAllBytes(path));
        return JsonSerializer.Deserialize<StoredTrial>(json, EntitlementService.JsonOpts)
            ?? throw new InvalidDataException("The trial store is empty.");
    }

    /// <summary>Deletes the store file (and its temp sibling) if present.</summary>
    public static void Delete(string path)
    {
        // Best effort: deletion failures are swallowed.
        try { if (File.Exists(path)) { File.Delete(path); } } catch { }
        try { if (File.Exists(path + ".tmp")) { File.Delete(path + ".tmp"); } } catch { }
    }

    internal static byte[] Protect(byte[] plain)
    {
        return Transform(plain, protect: true);
    }

    internal static byte[] Unprotect(byte[] cipher)
    {
        return Transform(cipher, protect: false);
    }

    private static byte[] Transform(byte[] data, bool protect)
    {
        // At least one byte is allocated so an empty input still has a valid pointer; cbData stays
        // 0.
        var input = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var entropy = new DATA_BLOB { cbData = Entropy.Length, pbData = Marshal.AllocHGlobal(Entropy.Length) };
        try
        {
            Marshal.Copy(data, 0, input.pbData, data.Length);
            Marshal.Copy(Entropy, 0, entropy.pbData, Entropy.Length);

            var ok = protect
                ? CryptProtectData(ref input, "Telsavo Licence", ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, ref entropy, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out output);
            if (!ok)
            {
                // GetLastWin32Error is meaningful here because the imports set SetLastError =
                // true.
                throw new CryptographicException($"Windows DPAPI {(protect ? "encryption" : "decryption")} failed (Win32 {Marshal.GetLastWin32Error()}).");
            }

            try
            {
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer; it is released after copying, even if the
                // copy throws.
                if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
            }
        }
        finally
        {
            // Runs even when DPAPI fails, so the input and entropy copies are always released.
            Marshal.FreeHGlobal(input.pbData);
            Marshal.FreeHGlobal(entropy.pbData);
        }
    }
}
