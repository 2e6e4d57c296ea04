/*
 * Turns a command line into an executable path, and sorts a file's Authenticode signature into
 * trusted, unsigned, unverifiable or invalid using the Windows WinVerifyTrust API.
 * VerifyAuthenticode looks the file up in a process-wide cache. On a miss it calls
 * VerifyAuthenticodeCore, which checks the embedded signature first. It falls back to a system
 * catalog lookup only when the file reports no signature or an unknown subject form or provider.
 * Every outcome names a publisher: the signer certificate's common name, else the version-resource
 * CompanyName, else a fixed label. Native contexts, stores and unmanaged buffers are released in
 * finally blocks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace GarmeVo.Core.Helpers;

public static class SignatureVerifier
{
    /// <summary>
    /// Keyed by the string built in VerifyAuthenticode, compared case-insensitively so paths that
    /// differ only in letter case share an entry. Nothing in this class removes entries; an edited
    /// file gets a new entry because its size and timestamp change the key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SignatureVerificationResult> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Extract the real executable path from a command line, handling env vars and quoting.</summary>
    public static string ExtractExecutablePath(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine)) return string.Empty;

        // Environment variables are expanded before any test, so a command line such as
        // %SystemRoot%\x.exe becomes a path that File.Exists can check.
        string expanded = Environment.ExpandEnvironmentVariables(commandLine.Trim());

        // For a quoted path the result is the text between the first two quotes: "\"C:\Program
        // Files\App\a.exe\" -x" gives C:\Program Files\App\a.exe. An empty pair or a missing
        // closing quote falls through to the checks below.
        if (expanded.StartsWith('"'))
        {
            int closingQuote = expanded.IndexOf('"', 1);
            if (closingQuote > 1)
                return expanded[1..closingQuote].Trim();
        }

        // An unquoted path that contains spaces but has no arguments is returned whole.
        if (File.Exists(expanded))
            return expanded;

        // Extensions are tried in array order, and the first one found anywhere in the string
        // wins, not the earliest position. "C:\a.bat.dir\b.exe -q" cuts at .exe and gives
        // C:\a.bat.dir\b.exe. A match at index 0 is ignored.
        foreach (var ext in new[] { ".exe", ".bat", ".cmd", ".vbs", ".ps1", ".msc", ".dll", ".lnk" })
        {
            int extIdx = expanded.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
            if (extIdx > 0)
                return expanded[..(extIdx + ext.Length)].Trim('"');
        }

        // Last resort: everything before the first space, or the whole string when there is none,
        // with stray quotes trimmed.
        int spaceIdx = expanded.IndexOf(' ');
        return spaceIdx > 0 ? expanded[..spaceIdx].Trim('"') : expanded.Trim('"');
    }

    /// <summary>
    /// Offline-only check that reuses the cache through VerifyAuthenticode and keeps just the label
    /// and publisher.
    /// </summary>
    public static (string StatusLabel, string Publisher) InspectBinary(string filePath)
    {
        var result = VerifyAuthenticode(filePath, allowOnlineRevocation: false);
        return (result.StatusLabel, result.Publisher);
    }

    public static SignatureVerificationResult VerifyAuthenticode(string filePath, bool allowOnlineRevocation = false)
    {
        // A missing file yields an Unverifiable result with status -1, and that result is not
        // cached.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return new SignatureVerificationResult(SignatureTrustState.Unverifiable, "Missing", "File not found", string.Empty, string.Empty, -1, "Target binary does not exist on disk.");

        string cacheKey;
        try
        {
            var info = new FileInfo(filePath);
            // Size and last-write ticks make the key change when the file is rewritten, for
            // example "path|1024|<ticks>|False". The revocation flag keeps online and offline
            // results apart.
            cacheKey = $"{filePath}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{allowOnlineRevocation}";
        }
        catch
        {
            // Without file metadata the key holds only the path and mode, so a later change to the
            // file will still hit this entry.
            cacheKey = $"{filePath}|{allowOnlineRevocation}";
        }

        // Two threads that miss at the same moment both run the verification, and the later write
        // replaces the earlier one.
        if (Cache.TryGetValue(cacheKey, out var cached))
            return cached;

        var result = VerifyAuthenticodeCore(filePath, allowOnlineRevocation);
        Cache[cacheKey] = result;
        return result;
    }

    private static SignatureVerificationResult VerifyAuthenticodeCore(string filePath, bool allowOnlineRevocation)
    {
        string? companyName = null;
        try
        {
            // CompanyName comes from the version resource and is used only as a fallback publisher
            // name. Any read failure leaves it null.
            var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
            if (!string.IsNullOrWhiteSpace(fileVersionInfo.CompanyName))
                companyName = fileVersionInfo.CompanyName.Trim();
        }
        catch { }

        // Zero means WinVerifyTrust accepted the signature. Any other value is an HRESULT compared
        // with the constants below.
        int trustStatus = VerifyEmbeddedFileSignature(filePath, allowOnlineRevocation);
        // Names the file whose PKCS#7 data holds the signer certificate. This is the binary itself
        // for embedded signatures.
        string? thumbprintPath = trustStatus == 0 ? filePath : null;

        // Only these three codes mean the file carries no usable embedded signature. Other
        // failures, such as a hash mismatch, are never retried against catalogs.
        if (trustStatus == TRUST_E_NOSIGNATURE ||
            trustStatus == TRUST_E_SUBJECT_FORM_UNKNOWN ||
            trustStatus == TRUST_E_PROVIDER_UNKNOWN)
        {
            var (catStatus, catFilePath) = VerifyCatalogSignature(filePath, allowOnlineRevocation);
            // Any catalog failure leaves trustStatus at its no-signature code. On success the
            // certificate is later read from the catalog file rather than the binary.
            if (catStatus == 0)
            {
                trustStatus = 0;
                thumbprintPath = catFilePath;
            }
        }

        if (trustStatus == 0)
        {
            var (subjectCn, subject, thumbprint) = ExtractSignerCertificateInfo(thumbprintPath ?? filePath);

            // Publisher precedence: the certificate CN, then CompanyName, then the fixed text.
            string chosenPublisher = string.IsNullOrWhiteSpace(subjectCn)
                ? companyName ?? "Trusted Publisher"
                : subjectCn;

            return new SignatureVerificationResult(
                SignatureTrustState.Trusted,
                "Trusted Signature",
                chosenPublisher,
                subject,
                thumbprint,
                0,
                "Authenticode integrity and certificate chain verified by Windows Trust Provider (verifies integrity & publisher identity, not absence of malware).");
        }

        // Still one of the no-signature codes after the catalog attempt, so neither source
        // produced a signature.
        if (trustStatus == TRUST_E_NOSIGNATURE ||
            trustStatus == TRUST_E_SUBJECT_FORM_UNKNOWN ||
            trustStatus == TRUST_E_PROVIDER_UNKNOWN)
        {
            return new SignatureVerificationResult(
                SignatureTrustState.Unsigned,
                "Unsigned",
                companyName ?? "Unsigned / Unknown Publisher",
                string.Empty,
                string.Empty,
                trustStatus,
                "No embedded or catalog Authenticode digital signature was found.");
        }

        // Catalog results never reach this branch or the one below, because they either set zero
        // or leave a no-signature code. The certificate is therefore read from the file itself.
        if (trustStatus == CERT_E_REVOCATION_FAILURE || trustStatus == CRYPT_E_NO_REVOCATION_CHECK)
        {
            var (subjectCn, subject, thumbprint) = ExtractSignerCertificateInfo(filePath);

            return new SignatureVerificationResult(
                SignatureTrustState.Unverifiable,
                "Unverifiable",
                string.IsNullOrWhiteSpace(subjectCn) ? companyName ?? "Unverifiable Publisher" : subjectCn,
                subject,
                thumbprint,
                trustStatus,
                $"Revocation status could not be checked online (0x{trustStatus:X8}).");
        }

        // Every remaining status is treated as a failed signature. A known CN gets the suffix "
        // (Invalid)", so a CN of "Example Signer" becomes "Example Signer (Invalid)".
        var (finalSubjectCn, finalSubject, finalThumbprint) = ExtractSignerCertificateInfo(filePath);

        return new SignatureVerificationResult(
            SignatureTrustState.InvalidOrTampered,
            "Invalid / Untrusted",
            string.IsNullOrWhiteSpace(finalSubjectCn) ? companyName ?? "Invalid / Tampered Signature" : $"{finalSubjectCn} (Invalid)",
            finalSubject,
            finalThumbprint,
            trustStatus,
            $"Windows Trust verification failed (0x{trustStatus:X8}): file may be tampered, expired, or signed by an untrusted root.");
    }

    private static int VerifyEmbeddedFileSignature(string filePath, bool allowOnlineRevocation)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = filePath
        };

        // WINTRUST_DATA refers to the file info by pointer, so the struct is copied into unmanaged
        // memory that stays alive until both WinVerifyTrust calls return.
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            // Online mode checks revocation for the whole chain except the root. Offline mode
            // turns revocation off and limits URL retrieval to the cache.
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = allowOnlineRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFileOrCatalog = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = allowOnlineRevocation 
                    ? (WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT)
                    : (WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE)
            };

            // The window handle is zero and WTD_UI_NONE is set, so no dialog is shown.
            int result = WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data);

            // The verify call leaves state data in data.hWVTStateData. This close call on the same
            // struct releases it; its return value is ignored.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data);

            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }

    /// <summary>
    /// Any failure along the way, including exceptions, maps to TRUST_E_NOSIGNATURE, so the caller
    /// reports the file as unsigned. Only the first catalog that contains the hash is checked.
    /// </summary>
    private static (int Status, string? CatalogFilePath) VerifyCatalogSignature(string filePath, bool allowOnlineRevocation)
    {
        IntPtr hCatAdmin = IntPtr.Zero;
        IntPtr hCatInfo = IntPtr.Zero;

        try
        {
            // The catalog admin context uses SHA256 hashes, so only catalogs indexed by that hash
            // are searched.
            if (!CryptCATAdminAcquireContext2(out hCatAdmin, IntPtr.Zero, "SHA256", IntPtr.Zero, 0))
                return (TRUST_E_NOSIGNATURE, null);

            // The sharing mode lets the file open even while another process holds it for writing
            // or deletion. The stream stays open because its handle is passed to WinVerifyTrust as
            // hMemberFile.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            uint hashSize = 0;
            // First call with a null buffer only reports the hash size; the second call fills a
            // buffer of that size.
            CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, fileStream.SafeFileHandle.DangerousGetHandle(), ref hashSize, null, 0);
            if (hashSize == 0) return (TRUST_E_NOSIGNATURE, null);

            byte[] hashData = new byte[hashSize];
            if (!CryptCATAdminCalcHashFromFileHandle2(hCatAdmin, fileStream.SafeFileHandle.DangerousGetHandle(), ref hashSize, hashData, 0)) 
                return (TRUST_E_NOSIGNATURE, null);

            // A zero previous-catalog handle starts the search, and only this first match is used.
            hCatInfo = CryptCATAdminEnumCatalogFromHash(hCatAdmin, hashData, hashSize, 0, IntPtr.Zero);
            if (hCatInfo == IntPtr.Zero) return (TRUST_E_NOSIGNATURE, null);

            var catInfo = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>() };
            if (!CryptCATCatalogInfoFromContext(hCatInfo, ref catInfo, 0)) 
                return (TRUST_E_NOSIGNATURE, null);

            // The catalog member tag is the file hash as uppercase hex.
            string memberTag = Convert.ToHexString(hashData);

            var catData = new WINTRUST_CATALOG_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_CATALOG_INFO>(),
                pcwszCatalogFilePath = catInfo.wszCatalogFile,
                pcwszMemberTag = memberTag,
                pcwszMemberFilePath = filePath,
                hMemberFile = fileStream.SafeFileHandle.DangerousGetHandle()
            };

            IntPtr catInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_CATALOG_INFO>());
            try
            {
                Marshal.StructureToPtr(catData, catInfoPtr, false);

                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = allowOnlineRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_CATALOG,
                    pFileOrCatalog = catInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = allowOnlineRevocation
                        ? (WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT)
                        : (WTD_CACHE_ONLY_URL_RETRIEVAL | WTD_REVOCATION_CHECK_NONE)
                };

                int result = WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data);

                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data);

                // The catalog path is returned so the caller reads the signer certificate from the
                // .cat file.
                return (result, catInfo.wszCatalogFile);
            }
            finally
            {
                Marshal.FreeHGlobal(catInfoPtr);
            }
        }
        catch
        {
            return (TRUST_E_NOSIGNATURE, null);
        }
        finally
        {
            // The catalog context is released before the admin context, and only while the admin
            // handle is still valid.
            if (hCatInfo != IntPtr.Zero && hCatAdmin != IntPtr.Zero)
                CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
            if (hCatAdmin != IntPtr.Zero)
                CryptCATAdminReleaseContext(hCatAdmin, 0);
        }
    }

    /// <summary>
    /// Opens either an embedded signature or a standalone PKCS#7 file, such as a catalog. Returns
    /// three empty strings when nothing can be read or anything throws.
    /// </summary>
    private static (string CommonName, string Subject, string Thumbprint) ExtractSignerCertificateInfo(string filePath)
    {
        IntPtr hCertStore = IntPtr.Zero;
        IntPtr hMsg = IntPtr.Zero;

        try
        {
            bool ok = CryptQueryObject(
                CERT_QUERY_OBJECT_FILE,
                filePath,
                CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED | CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED,
                CERT_QUERY_FORMAT_FLAG_BINARY,
                0,
                out _, out _, out _, out hCertStore, out hMsg, out _);

            if (!ok || hCertStore == IntPtr.Zero)
                return (string.Empty, string.Empty, string.Empty);

            X509Certificate2? best = null;
            IntPtr certCtx = IntPtr.Zero;

            // Prefers the first certificate without the CA basic constraint, which is normally the
            // signer. If every certificate is a CA, it keeps the first one seen.
            while ((certCtx = CertEnumCertificatesInStore(hCertStore, certCtx)) != IntPtr.Zero)
            {
                using var managed = new X509Certificate2(certCtx);
                var isCa = managed.Extensions.OfType<X509BasicConstraintsExtension>()
                    .Any(e => e.CertificateAuthority);

                if (!isCa)
                {
                    // A separate copy is made because managed is disposed at the end of each
                    // iteration.
                    best = new X509Certificate2(managed);
                    break;
                }

                best ??= new X509Certificate2(managed);
            }

            if (best == null)
                return (string.Empty, string.Empty, string.Empty);

            using (best)
            {
                string subject = best.Subject ?? string.Empty;
                return (ExtractCommonName(subject), subject, best.Thumbprint ?? string.Empty);
            }
        }
        catch
        {
            return (string.Empty, string.Empty, string.Empty);
        }
        finally
        {
            if (hMsg != IntPtr.Zero) CryptMsgClose(hMsg);
            if (hCertStore != IntPtr.Zero) CertCloseStore(hCertStore, 0);
        }
    }

    /// <summary>
    /// Splits on commas and returns the first CN= value with quotes trimmed. "CN=Example Signer,
    /// O=Org, C=US" gives "Example Signer". Without a CN the whole trimmed subject is returned.
    /// </summary>
    public static string ExtractCommonName(string subject)
    {
        if (string.IsNullOrWhiteSpace(subject)) return string.Empty;

        foreach (var part in subject.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim().Trim('"');
        }

        return subject.Trim();
    }

    /// <summary>
    /// Action identifier and WinTrust flags placed in WINTRUST_DATA; the names follow the Windows
    /// SDK.
    /// </summary>
    private static readonly Guid WintrustActionGenericVerifyV2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0x00000000;
    private const uint WTD_REVOKE_WHOLECHAIN = 0x00000001;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000;
    private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x00000080;

    /// <summary>
    /// HRESULTs returned by WinVerifyTrust. unchecked is needed because these values exceed
    /// int.MaxValue.
    /// </summary>
    private const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
    private const int TRUST_E_SUBJECT_FORM_UNKNOWN = unchecked((int)0x800B0003);
    private const int TRUST_E_PROVIDER_UNKNOWN = unchecked((int)0x800B0001);
    private const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);
    private const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);

    private const uint CERT_QUERY_OBJECT_FILE = 1;
    private const uint CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED_EMBED = 0x00000400;
    private const uint CERT_QUERY_CONTENT_FLAG_PKCS7_SIGNED = 0x00000100;
    private const uint CERT_QUERY_FORMAT_FLAG_BINARY = 0x00000002;

    /// <summary>
    /// LPStruct marshals the Guid by reference, as the native signature expects a pointer.
    /// </summary>
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "WinVerifyTrust")]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATAdminAcquireContext2")]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr phCatAdmin, IntPtr pgSubsystem, [MarshalAs(UnmanagedType.LPWStr)] string pwszHashAlgorithm, IntPtr pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true, EntryPoint = "CryptCATAdminReleaseContext")]
    private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true, EntryPoint = "CryptCATAdminCalcHashFromFileHandle2")]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr hCatAdmin, IntPtr hFile, ref uint pcbHash, byte[]? pbHash, uint dwFlags);

    [DllImport("wintrust.dll", SetLastError = true, EntryPoint = "CryptCATAdminEnumCatalogFromHash")]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, IntPtr phPrevCatInfo);

    [DllImport("wintrust.dll", SetLastError = true, EntryPoint = "CryptCATAdminReleaseCatalogContext")]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptCATCatalogInfoFromContext")]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO psCatInfo, uint dwFlags);

    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CryptQueryObject")]
    private static extern bool CryptQueryObject(uint dwObjectType, [MarshalAs(UnmanagedType.LPWStr)] string pvObject, uint dwExpectedContentTypeFlags, uint dwExpectedFormatTypeFlags, uint dwFlags, out uint pdwMsgAndCertEncodingType, out uint pdwContentType, out uint pdwFormatType, out IntPtr phCertStore, out IntPtr phMsg, out IntPtr ppvContext);

    [DllImport("crypt32.dll", SetLastError = true, EntryPoint = "CertCloseStore")]
    private static extern bool CertCloseStore(IntPtr hCertStore, uint dwFlags);

    [DllImport("crypt32.dll", SetLastError = true, EntryPoint = "CryptMsgClose")]
    private static extern bool CryptMsgClose(IntPtr hCryptMsg);

    [DllImport("crypt32.dll", SetLastError = true, EntryPoint = "CertEnumCertificatesInStore")]
    private static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);

    /// <summary>
    /// Field order and types must match the native WINTRUST_DATA, because cbStruct is taken from
    /// Marshal.SizeOf of this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFileOrCatalog;
        public uint dwStateAction;
        /// <summary>
        /// Filled by the verify call and read back through ref, so the close call can release it.
        /// </summary>
        public IntPtr hWVTStateData;
        public string? pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string? pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public string? pcwszCatalogFilePath;
        public string? pcwszMemberTag;
        public string? pcwszMemberFilePath;
        public IntPtr hMemberFile;
        public IntPtr pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public IntPtr pcCatalogContext;
        public IntPtr hCatAdmin;
    }

    /// <summary>
    /// The catalog path is an inline buffer of 260 UTF-16 characters, which is marshaled to a
    /// string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string? wszCatalogFile;
    }
}
