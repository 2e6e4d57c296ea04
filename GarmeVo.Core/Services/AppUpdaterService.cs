using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

public sealed class AppUpdateCheckResult
{
    public bool UpdateAvailable { get; set; }
    public string CurrentVersion { get; set; } = string.Empty;
    public string LatestVersion { get; set; } = string.Empty;
    public string InstallerPath { get; set; } = string.Empty;
    public string ExpectedSha256 { get; set; } = string.Empty;
    public string ActualSha256 { get; set; } = string.Empty;
    public bool ChecksumVerified { get; set; }
    /// <summary>
    /// Alias of ChecksumVerified. Both names read and write the same flag.
    /// </summary>
    public bool Sha256Verified { get => ChecksumVerified; set => ChecksumVerified = value; }
    public bool ManifestSignatureVerified { get; set; }
    public bool PublisherVerified { get; set; }
    public List<string> ReleaseNotes { get; set; } = new();
    public string Message { get; set; } = string.Empty;
}

public static class UpdateSecurityConfig
{
    /// <summary>Base64 SubjectPublicKeyInfo for verifying signed release manifests.</summary>
    public const string ManifestPublicKeySpkiBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECCIVJUgl4NTUeQy/T69MoqMEF6Yp+RTaIHx8sg42+hJO0F0zy2B1sU3HYkappusInc3Dcf8eYFQchkLaC68bVQ==";

    /// <summary>Optional SHA-1 thumbprint to pin Authenticode publisher certificate identity.</summary>
    public const string PublisherThumbprint = "";

    /// <summary>
    /// Returns null when the constant is blank or not valid Base64, which leaves
    /// ManifestKeyConfigured false.
    /// </summary>
    public static byte[]? GetManifestPublicKey()
    {
        if (string.IsNullOrWhiteSpace(ManifestPublicKeySpkiBase64))
            return null;
        try
        {
            return Convert.FromBase64String(ManifestPublicKeySpkiBase64);
        }
        catch
        {
            return null;
        }
    }
}

public sealed class AppUpdaterService
{
    public const string DefaultHttpsManifestUrl = "https://updates.example/latest-release.json";

    private readonly ActionLogService _log;
    private readonly string _currentVersion;
    private readonly string? _localTestDistDir;
    private readonly byte[]? _manifestVerifyPublicKeySpki;
    private readonly bool _requireAuthenticodePublisher;
    private readonly string? _pinnedPublisherThumbprint;

    private bool ManifestKeyConfigured =>
        _manifestVerifyPublicKeySpki != null && _manifestVerifyPublicKeySpki.Length > 0;

    private bool PublisherPinConfigured => !string.IsNullOrWhiteSpace(_pinnedPublisherThumbprint);

    public AppUpdaterService(
        ActionLogService log,
        string? currentVersion = null,
        string? defaultLocalDistDir = null,
        byte[]? manifestVerifyPublicKeySpki = null,
        bool requireAuthenticodePublisher = false,
        string? pinnedPublisherThumbprint = null)
    {
        _log = log;
        _currentVersion = !string.IsNullOrWhiteSpace(currentVersion) ? currentVersion : GetRunningAssemblyVersion();
        _localTestDistDir = defaultLocalDistDir;
        // A null argument falls back to the built-in key. An empty array is kept and counts as no
        // key configured.
        _manifestVerifyPublicKeySpki = manifestVerifyPublicKeySpki ?? UpdateSecurityConfig.GetManifestPublicKey();
        // A non-blank argument wins and is trimmed. Otherwise the config constant is used if
        // non-blank, else null.
        _pinnedPublisherThumbprint = string.IsNullOrWhiteSpace(pinnedPublisherThumbprint)
            ? (string.IsNullOrWhiteSpace(UpdateSecurityConfig.PublisherThumbprint) ? null : UpdateSecurityConfig.PublisherThumbprint)
            : pinnedPublisherThumbprint.Trim();
        // Setting a publisher pin always forces the Authenticode check, whatever the caller
        // passed.
        _requireAuthenticodePublisher = requireAuthenticodePublisher || PublisherPinConfigured;
    }

    public string CurrentVersion => _currentVersion;

    public static string GetRunningAssemblyVersion()
    {
        Assembly asm = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string? informationalVer = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informationalVer))
        {
            // Drops build metadata: "2.1.0+abc" becomes "2.1.0". With '+' at index 0 the string is
            // kept whole.
            int plusIndex = informationalVer.IndexOf('+');
            return plusIndex > 0 ? informationalVer[..plusIndex] : informationalVer;
        }

        Version? ver = asm.GetName().Version;
        // Build is -1 when absent and is clamped to 0, so 2.1 gives "2.1.0".
        return ver != null ? $"{ver.Major}.{ver.Minor}.{Math.Max(0, ver.Build)}" : "2.0.0";
    }

    /// <summary>Asynchronously checks for updates with strict security validations.</summary>
    public Task<AppUpdateCheckResult> CheckForUpdateAsync(string? customFeedOrDir = null)
    {
        // Runs off the calling thread. Every exception, including JSON parse errors from
        // EvaluateManifest, becomes a result with UpdateAvailable false.
        return Task.Run(async () =>
        {
            try
            {
                string? localDir = null;
                string rawJson;

                string? target = !string.IsNullOrWhiteSpace(customFeedOrDir) ? customFeedOrDir.Trim() : _localTestDistDir;

                // A custom target that is not a URL is accepted only when it resolves to the
                // configured local distribution folder.
                if (!string.IsNullOrWhiteSpace(customFeedOrDir) &&
                    !target!.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                    !target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                    !IsSameDirectory(target, _localTestDistDir))
                {
                    return new AppUpdateCheckResult
                    {
                        CurrentVersion = _currentVersion,
                        LatestVersion = _currentVersion,
                        UpdateAvailable = false,
                        Message = "Blocked: custom local update folders are only available in developer builds."
                    };
                }

                if (!string.IsNullOrWhiteSpace(target) && (target.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
                {
                    // Plain http reaches this branch only to be rejected.
                    if (!target.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    {
                        return new AppUpdateCheckResult
                        {
                            CurrentVersion = _currentVersion,
                            UpdateAvailable = false,
                            Message = "Blocked insecure update URL: Telsavo requires HTTPS for all remote update feeds."
                        };
                    }

                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
                    rawJson = await http.GetStringAsync(target);
                }
                else if (!string.IsNullOrWhiteSpace(target) && Directory.Exists(target))
                {
                    localDir = target;
                    // The local folder must hold the manifest under this fixed name.
                    string manifestFile = Path.Combine(localDir, "latest-release.json");
                    if (!File.Exists(manifestFile))
                    {
                        return new AppUpdateCheckResult
                        {
                            CurrentVersion = _currentVersion,
                            LatestVersion = _currentVersion,
                            UpdateAvailable = false,
                            Message = $"You are running Telsavo v{_currentVersion}. No release manifest found in '{localDir}'."
                        };
                    }
                    rawJson = await File.ReadAllTextAsync(manifestFile);
                }
                else
                {
                    // Any failure fetching the default feed, such as timeout, DNS or HTTP status,
                    // is reported as unreachable rather than as an error.
                    try
                    {
                        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                        rawJson = await http.GetStringAsync(DefaultHttpsManifestUrl);
                    }
                    catch
                    {
                        return new AppUpdateCheckResult
                        {
                            CurrentVersion = _currentVersion,
                            LatestVersion = _currentVersion,
                            UpdateAvailable = false,
                            Message = "You are running Telsavo v" + _currentVersion + ". Could not reach the signed HTTPS update server right now (offline or not yet published)."
                        };
                    }
                }

                return EvaluateManifest(rawJson, localDir);
            }
            catch (Exception ex)
            {
                _log.LogError("AppUpdaterService", ex);
                return new AppUpdateCheckResult { CurrentVersion = _currentVersion, LatestVersion = _currentVersion, UpdateAvailable = false, Message = "Update check failed safely: " + ex.Message };
            }
        });
    }

    /// <summary>Evaluates a JSON manifest against cryptographic signature rules and version requirements.</summary>
    public AppUpdateCheckResult EvaluateManifest(string rawJson, string? localDir = null)
    {
        // Property names match case-insensitively. Malformed JSON throws rather than returning
        // null.
        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(rawJson, JsonOptions);
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version) || string.IsNullOrWhiteSpace(manifest.InstallerFileName))
        {
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                UpdateAvailable = false,
                Message = "Release manifest is invalid or missing required fields (version / installerFileName)."
            };
        }

        bool sigOk = false;
        if (ManifestKeyConfigured)
        {
            sigOk = VerifyManifestSignature(manifest, _manifestVerifyPublicKeySpki!);
            if (!sigOk)
            {
                return new AppUpdateCheckResult
                {
                    CurrentVersion = _currentVersion,
                    LatestVersion = manifest.Version,
                    UpdateAvailable = false,
                    Sha256Verified = false,
                    Message = "Security Block: Release manifest cryptographic signature failed verification."
                };
            }
        }

        // The filename must not contain separators or "..", so Path.Combine below stays inside
        // localDir.
        if (manifest.InstallerFileName.Contains("..") || manifest.InstallerFileName.Contains('\\') || manifest.InstallerFileName.Contains('/'))
        {
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                UpdateAvailable = false,
                Message = "Security Block: Invalid installer filename in release manifest."
            };
        }

        // An empty DownloadUrl is allowed. A non-empty one must be HTTPS.
        if (!string.IsNullOrWhiteSpace(manifest.DownloadUrl) && !manifest.DownloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                UpdateAvailable = false,
                Message = "Security Block: Installer downloadUrl must use HTTPS."
            };
        }

        // Runs before any installer work. An equal version reports up to date, and a lower one is
        // reported as a blocked downgrade.
        if (CompareVersions(manifest.Version, _currentVersion) <= 0)
        {
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                LatestVersion = manifest.Version,
                UpdateAvailable = false,
                ReleaseNotes = manifest.ReleaseNotes,
                Message = CompareVersions(manifest.Version, _currentVersion) < 0
                    ? $"Downgrade blocked: manifest v{manifest.Version} is older than installed Telsavo v{_currentVersion}."
                    : "Telsavo v" + _currentVersion + " is completely up to date!"
            };
        }

        if (string.IsNullOrWhiteSpace(localDir))
        {
            // A signature failure already returned earlier, so reaching here with sigOk false
            // means no key is configured. A remote feed never reports an update without a key.
            if (!ManifestKeyConfigured || sigOk == false)
            {
                return new AppUpdateCheckResult
                {
                    CurrentVersion = _currentVersion,
                    LatestVersion = manifest.Version,
                    UpdateAvailable = false,
                    ReleaseNotes = manifest.ReleaseNotes,
                    Message = "Telsavo v" + manifest.Version + " is listed on the update feed, but this build has no update-signing key configured, so it cannot be verified. Download Telsavo only from the official website."
                };
            }
            // The installer is neither downloaded nor hashed here. InstallerPath holds the URL and
            // Sha256Verified stays false, so LaunchVerifiedInstallerAsync refuses to launch this
            // result.
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                LatestVersion = manifest.Version,
                UpdateAvailable = true,
                InstallerPath = manifest.DownloadUrl,
                ExpectedSha256 = manifest.Sha256.Trim(),
                Sha256Verified = false,
                ManifestSignatureVerified = sigOk,
                ReleaseNotes = manifest.ReleaseNotes,
                Message = "Telsavo v" + manifest.Version + " is available from the signed HTTPS feed (ready to download & verify)."
            };
        }

        string installerPath = Path.Combine(localDir, manifest.InstallerFileName);
        // UpdateAvailable is true but InstallerPath is empty, so launch is refused.
        if (!File.Exists(installerPath))
        {
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                LatestVersion = manifest.Version,
                UpdateAvailable = true,
                Sha256Verified = false,
                ReleaseNotes = manifest.ReleaseNotes,
                Message = $"Telsavo v{manifest.Version} is listed, but installer '{manifest.InstallerFileName}' was not found."
            };
        }

        // VerifyDownloadedInstaller has no knowledge of the manifest signature, so the flag is
        // copied onto its result here.
        var result = VerifyDownloadedInstaller(installerPath, manifest);
        result.ManifestSignatureVerified = sigOk;
        return result;
    }

    /// <summary>Verifies SHA-256 checksum and optional Authenticode publisher signature of local installer binary.</summary>
    public AppUpdateCheckResult VerifyDownloadedInstaller(string installerPath, ReleaseManifest manifest)
    {
        // Convert.ToHexString yields upper-case hex. An empty expected hash never matches.
        string expectedSha = manifest.Sha256.Trim().ToUpperInvariant();
        string actualSha = ComputeFileSha256(installerPath);
        bool shaMatch = !string.IsNullOrWhiteSpace(expectedSha) && string.Equals(expectedSha, actualSha, StringComparison.OrdinalIgnoreCase);

        if (!shaMatch)
        {
            return new AppUpdateCheckResult
            {
                CurrentVersion = _currentVersion,
                LatestVersion = manifest.Version,
                UpdateAvailable = true,
                InstallerPath = installerPath,
                ExpectedSha256 = expectedSha,
                ActualSha256 = actualSha,
                Sha256Verified = false,
                ReleaseNotes = manifest.ReleaseNotes,
                Message = "Security warning: Installer SHA-256 checksum does NOT match the release manifest. Execution blocked."
            };
        }

        bool publisherVerified = false;
        // Authenticode is checked when the service requires it or when the manifest names a
        // thumbprint. With neither, PublisherVerified stays false.
        if (_requireAuthenticodePublisher || !string.IsNullOrWhiteSpace(manifest.ExpectedPublisherThumbprint))
        {
            var sigResult = SignatureVerifier.VerifyAuthenticode(installerPath, true);
            if (sigResult.State != SignatureTrustState.Trusted)
            {
                return new AppUpdateCheckResult
                {
                    CurrentVersion = _currentVersion,
                    LatestVersion = manifest.Version,
                    UpdateAvailable = true,
                    InstallerPath = installerPath,
                    ExpectedSha256 = expectedSha,
                    ActualSha256 = actualSha,
                    Sha256Verified = false,
                    ReleaseNotes = manifest.ReleaseNotes,
                    Message = "Security Block: Installer failed Windows Authenticode trust verification (" + sigResult.StatusLabel + ")."
                };
            }

            // The configured pin and the manifest's thumbprint are independent. When both are set,
            // the certificate must match both.
            bool pinnedThumbprintMismatch = PublisherPinConfigured &&
                !string.Equals(sigResult.Thumbprint, _pinnedPublisherThumbprint, StringComparison.OrdinalIgnoreCase);
            bool manifestThumbprintMismatch = !string.IsNullOrWhiteSpace(manifest.ExpectedPublisherThumbprint) &&
                !string.Equals(sigResult.Thumbprint, manifest.ExpectedPublisherThumbprint.Trim(), StringComparison.OrdinalIgnoreCase);
            if (pinnedThumbprintMismatch || manifestThumbprintMismatch)
            {
                return new AppUpdateCheckResult
                {
                    CurrentVersion = _currentVersion,
                    LatestVersion = manifest.Version,
                    UpdateAvailable = true,
                    InstallerPath = installerPath,
                    ExpectedSha256 = expectedSha,
                    ActualSha256 = actualSha,
                    Sha256Verified = false,
                    ReleaseNotes = manifest.ReleaseNotes,
                    Message = "Security Block: Installer is signed by an unexpected publisher certificate. Execution blocked."
                };
            }
            publisherVerified = true;
        }

        return new AppUpdateCheckResult
        {
            CurrentVersion = _currentVersion,
            LatestVersion = manifest.Version,
            UpdateAvailable = true,
            InstallerPath = installerPath,
            ExpectedSha256 = expectedSha,
            ActualSha256 = actualSha,
            Sha256Verified = true,
            PublisherVerified = publisherVerified,
            ReleaseNotes = manifest.ReleaseNotes,
            Message = "Telsavo v" + manifest.Version + " is available and passed SHA-256 integrity verification."
        };
    }

    /// <summary>Safely launches the verified installer binary.</summary>
    public async Task<SafetyActionResult> LaunchVerifiedInstallerAsync(string? customDir = null)
    {
        var check = await CheckForUpdateAsync(customDir);
        if (!check.UpdateAvailable)
        {
            return new SafetyActionResult { Success = false, Message = check.Message };
        }

        // The check is re-run at launch rather than trusting an earlier result, so the file hashed
        // is the file started. File.Exists also rejects the URL that a remote result puts in
        // InstallerPath.
        if (!check.Sha256Verified || string.IsNullOrWhiteSpace(check.InstallerPath) || !File.Exists(check.InstallerPath))
        {
            return new SafetyActionResult { Success = false, Message = "Blocked launch: installer must pass manifest, anti-downgrade, SHA-256, and publisher verification first." };
        }

        // This is the final gate. A configured key demands a verified manifest signature, and a
        // configured pin demands a verified publisher.
        string? launchGateDiagnostic = EvaluateLaunchGates(check, ManifestKeyConfigured, PublisherPinConfigured);
        if (launchGateDiagnostic != null)
        {
            return new SafetyActionResult { Success = false, Message = launchGateDiagnostic };
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = check.InstallerPath,
                UseShellExecute = true
            });

            // Logged only after Process.Start returns without throwing. The entry is marked
            // irreversible.
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "AppUpdater",
                ActionType = "LaunchVerifiedUpdate",
                Summary = "Launched verified Telsavo v" + check.LatestVersion + " installer (SHA-256 verified)",
                ItemsCount = 1,
                Reversible = false
            });

            return new SafetyActionResult { Success = true, ItemsAffected = 1, Message = "Verified installer for Telsavo v" + check.LatestVersion + " launched! Follow the setup wizard to finish upgrading." };
        }
        catch (Exception ex)
        {
            _log.LogError("AppUpdaterService", ex);
            return new SafetyActionResult { Success = false, Message = "Could not launch installer: " + ex.Message };
        }
    }

    /// <summary>
    /// Returns null when every gate passes. Otherwise it returns the message that blocks the
    /// launch.
    /// </summary>
    public static string? EvaluateLaunchGates(AppUpdateCheckResult check, bool manifestKeyConfigured, bool publisherPinConfigured)
    {
        if (!check.UpdateAvailable || !check.Sha256Verified)
        {
            return "Blocked launch: installer must pass manifest, anti-downgrade, SHA-256, and publisher verification first.";
        }
        if (manifestKeyConfigured && !check.ManifestSignatureVerified)
        {
            return "Blocked launch: the release manifest is not signed with Telsavo's update key.";
        }
        if (publisherPinConfigured && !check.PublisherVerified)
        {
            return "Blocked launch: the installer is not Authenticode-signed by Telsavo's pinned publisher certificate.";
        }
        return null;
    }

    /// <summary>
    /// Compares full paths ignoring case and a trailing separator. Unresolvable paths count as
    /// different.
    /// </summary>
    private static bool IsSameDirectory(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        try
        {
            return string.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Fields are joined with '|' in a fixed order, and the signer and the verifier both build this
    /// string. Reordering fields, changing the separator or changing the normalisation invalidates
    /// every existing signature. Sha256 and the thumbprint are trimmed and upper-cased so case or
    /// whitespace in the JSON does not change the signed text. ReleaseNotes and the signature
    /// itself are not part of it.
    /// </summary>
    public static string BuildCanonicalSignableManifestString(ReleaseManifest m)
    {
        return $"{m.Version}|{m.ReleaseDateUtc}|{m.InstallerFileName}|{m.DownloadUrl}|{m.Sha256.Trim().ToUpperInvariant()}|{m.ExpectedPublisherThumbprint.Trim().ToUpperInvariant()}";
    }

    /// <summary>Signs the release manifest using a private ECDsa key (internal cryptographic securing key tool).</summary>
    public static string SignManifest(ReleaseManifest m, ECDsa privateKey)
    {
        string text = BuildCanonicalSignableManifestString(m);
        byte[] data = Encoding.UTF8.GetBytes(text);
        // SignData and VerifyData use the same default signature format, so both sides must stay
        // on the .NET defaults.
        byte[] sig = privateKey.SignData(data, HashAlgorithmName.SHA256);
        return Convert.ToBase64String(sig);
    }

    /// <summary>Verifies the cryptographic authenticity of manifest fields using public key SPKI blob.</summary>
    public static bool VerifyManifestSignature(ReleaseManifest m, byte[] publicKeySpki)
    {
        // A manifest without a signature always fails once a key is configured.
        if (string.IsNullOrWhiteSpace(m.ManifestSignatureBase64))
            return false;
        try
        {
            // A non-ECDSA key, malformed Base64 or a malformed signature lands in the catch and
            // fails verification.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            string text = BuildCanonicalSignableManifestString(m);
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte[] sig = Convert.FromBase64String(m.ManifestSignatureBase64);
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    public static string ComputeFileSha256(string filePath)
    {
        // Streams the file, so size does not matter. It throws if the file vanished, and the
        // exception surfaces to CheckForUpdateAsync's catch.
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        byte[] hash = sha.ComputeHash(fs);
        return Convert.ToHexString(hash);
    }

    /// <summary>Compares semantic versions safely.</summary>
    public static int CompareVersions(string a, string b)
    {
        if (Version.TryParse(NormalizeVer(a), out var va) && Version.TryParse(NormalizeVer(b), out var vb))
        {
            return va.CompareTo(vb);
        }
        // Used only when either side fails to parse. The comparison is then character by
        // character, so "10.a" sorts before "9.a".
        return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "v2.1-beta" becomes "2.1", then "2.1.0". Without the padding, System.Version ranks
    /// "2.1" (Build -1) below "2.1.0". Because pre-release tags are dropped, "2.1.0-beta" compares
    /// equal to "2.1.0".
    /// </summary>
    private static string NormalizeVer(string v)
    {
        string trimmed = v.Trim().TrimStart('v', 'V');
        int dash = trimmed.IndexOf('-');
        if (dash > 0)
            trimmed = trimmed[..dash];
        var parts = trimmed.Split('.');
        if (parts.Length == 2)
            trimmed += ".0";
        return trimmed;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Only the fields in BuildCanonicalSignableManifestString are covered by
    /// ManifestSignatureBase64.
    /// </summary>
    public sealed class ReleaseManifest
    {
        public string Version { get; set; } = string.Empty;
        public string ReleaseDateUtc { get; set; } = string.Empty;
        public string InstallerFileName { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string Sha256 { get; set; } = string.Empty;
        public string ExpectedPublisherThumbprint { get; set; } = string.Empty;
        public string ManifestSignatureBase64 { get; set; } = string.Empty;
        public List<string> ReleaseNotes { get; set; } = new();
    }
}
