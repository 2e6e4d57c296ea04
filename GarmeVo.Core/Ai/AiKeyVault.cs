/*
 * Keeps a map of provider id to API key as a JSON document encrypted with Windows DPAPI for the
 * current user, with fixed extra entropy on every protect and unprotect call. Save serializes the
 * map, encrypts it through Transform and writes it via a temporary file. Load reverses those steps
 * and returns an empty map on any failure. Delete removes both the store and any leftover
 * temporary file. Plaintext byte arrays are cleared after use, and Transform zeroes its unmanaged
 * copy of the input before freeing it.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace GarmeVo.Core.Ai;

/// <summary>
/// Encrypts the AI Port provider API keys with Windows DPAPI (CurrentUser):
/// only the signed-in Windows user on this PC can decrypt them, and they are
/// never written in plain text.
/// </summary>
public static class AiKeyVault
{
    /// <summary>Extra per-purpose entropy so a key blob is useless to an unrelated consumer of DPAPI.</summary>
    private static readonly byte[] Entropy = System.Text.Encoding.UTF8.GetBytes("Telsavo.AiPort.ApiKeys.v1|5f2b8c1e-byok-store");

    public static void Save(string path, IReadOnlyDictionary<string, string> keys)
    {
        // An empty map removes the store instead of writing an encrypted empty object, so a later
        // Load finds no file and returns an empty map.
        if (keys.Count == 0)
        {
            Delete(path);
            return;
        }

        var plain = JsonSerializer.SerializeToUtf8Bytes(keys);
        var protectedBytes = Transform(plain, protect: true);
        // The serialized plaintext is no longer needed once encrypted, so its bytes are wiped
        // straight away.
        Array.Clear(plain);

        // Writing to path.tmp and then moving it over path means a failed write leaves the
        // previous store in place rather than a truncated blob.
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Returns the stored map; a missing or unreadable store yields empty (never throws).</summary>
    public static Dictionary<string, string> Load(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new Dictionary<string, string>(StringComparer.Ordinal);
            var blob = File.ReadAllBytes(path);
            var plain = Transform(blob, protect: false);
            try
            {
                // Copying into a new dictionary gives the result an ordinal comparer, and a JSON
                // null yields an empty map instead of null.
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(plain);
                return loaded is null ? new Dictionary<string, string>(StringComparer.Ordinal)
                                      : new Dictionary<string, string>(loaded, StringComparer.Ordinal);
            }
            finally
            {
                // Runs whether deserialization succeeds or throws, so decrypted key bytes are
                // wiped on both paths.
                Array.Clear(plain);
            }
        }
        catch
        {
            // Corrupt store or changed user profile → no keys, the user re-enters them.
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    public static void Delete(string path)
    {
        // Each deletion has its own try, so a failure on the main file still lets the .tmp file be
        // removed.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }
        try { if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp"); } catch { /* best effort */ }
    }

    private static byte[] Transform(byte[] data, bool protect)
    {
        // Math.Max(1, …) keeps the allocation non-empty so an empty input still has a valid
        // pointer, while cbData stays 0.
        var inBlob = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        var entropyBlob = new DATA_BLOB { cbData = AiKeyVault.Entropy.Length, pbData = Marshal.AllocHGlobal(AiKeyVault.Entropy.Length) };
        try
        {
            Marshal.Copy(data, 0, inBlob.pbData, data.Length);
            Marshal.Copy(AiKeyVault.Entropy, 0, entropyBlob.pbData, AiKeyVault.Entropy.Length);

            var ok = protect
                ? CryptProtectData(ref inBlob, "Telsavo AI keys", ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out var outBlob)
                : CryptUnprotectData(ref inBlob, IntPtr.Zero, ref entropyBlob, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out outBlob);

            // GetLastWin32Error returns the DPAPI error here because both imports declare
            // SetLastError = true.
            if (!ok)
                throw new CryptographicException($"Windows DPAPI {(protect ? "encryption" : "decryption")} failed (Win32 {Marshal.GetLastWin32Error()}).");

            try
            {
                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                // DPAPI allocates the output buffer itself; it is freed with LocalFree even if the
                // copy into the managed array throws.
                if (outBlob.pbData != IntPtr.Zero) LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            if (inBlob.pbData != IntPtr.Zero)
            {
                // Zeroes the unmanaged copy of the input before freeing it, so plaintext keys
                // passed to protect do not linger in freed memory.
                Marshal.Copy(new byte[data.Length], 0, inBlob.pbData, data.Length);
                Marshal.FreeHGlobal(inBlob.pbData);
            }
            Marshal.FreeHGlobal(entropyBlob.pbData);
        }
    }

    // --- Win32 DPAPI ---

    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>
    /// A sequential int count followed by a pointer matches the Win32 DATA_BLOB layout passed by
    /// ref to both DPAPI calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public IntPtr pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn, string szDataDescr, ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn, IntPtr ppszDataDescr, ref DATA_BLOB pOptionalEntropy,
        IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);
}
