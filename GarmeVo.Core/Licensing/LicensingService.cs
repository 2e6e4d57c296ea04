/*
 * Decides which plan this PC may use and keeps that decision in step with a remote licensing
 * service. A licence key is checked through ILicensingApi, and the signed entitlement it returns
 * is verified against trusted public keys, bound to this device id and persisted through
 * LicenceVault. A separate trial record is created locally at first run and later confirmed
 * online. Mutable state sits behind _lock, network calls are serialised by _netGate and made
 * outside _lock, and a timer drives BackgroundTickAsync, which schedules heartbeats and trial
 * confirmation and raises StatusChanged when the plan picture changes.
 */
using System.Text.Json;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;
using Timer = System.Threading.Timer;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Licensing for Telsavo PC. Licence keys are short human strings validated against the licensing
/// service, which returns a signed entitlement bound to this PC; a background heartbeat re-checks it.
/// </summary>
/// <remarks>
/// Access comes from the activated licence's last signed entitlement or, failing that, a 14-day
/// trial that starts at first launch and is confirmed by the licensing service; otherwise Free.
/// </remarks>
public sealed class LicensingService : IDisposable
{
    /// <summary>
    /// Dictionary key of the embedded public key in EmbeddedTrustedKeys, looked up with ordinal
    /// comparison.
    /// </summary>
    public const string ProductionKeyId = "telsavo-lic-2026a";

    /// <summary>
    /// Base64 of a public key in SubjectPublicKeyInfo form, decoded once into EmbeddedTrustedKeys;
    /// as public material it lets the app check signatures but not create them.
    /// </summary>
    public const string ProductionPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+K7PVCklaT6KFQv4Mb2cygYzYXjbMe4/lbZpjNboRySL" +
        "g+JgNoPW77td4KdJcFUFZzkxEjhXCEt3iBUBEH6/Gw==";

    /// <summary>
    /// Seat limit reported by ListDevicesAsync whenever the service returns no positive MaxDevices.
    /// </summary>
    public const int DefaultMaxDevices = 3;

    /// <summary>
    /// Shown when no licence, no paid plan and no active trial apply; also returned by RefreshAsync
    /// when there is no stored key and by SyncTrialAsync when there is no trial record.
    /// </summary>
    public const string FreeStatusMessage = "No plan is active on this PC. Choose Standard or Premium in Account, Plan, or enter your licence key.";

    /// <summary>
    /// Length of the provisional trial, counted from StoredTrial.LocalStartUtc; once the service
    /// confirms the trial, the end comes from the signed trial entitlement instead.
    /// </summary>
    public const int TrialDays = 14;

    /// <summary>
    /// Minimum spacing between trial confirmation attempts in ShouldSyncTrialLocked, so an offline
    /// PC asks at most once every five minutes.
    /// </summary>
    private static readonly TimeSpan TrialRetryEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Guards every field below that changes after construction; helpers whose names end in Locked
    /// expect the caller to hold it already.
    /// </summary>
    private readonly object _lock = new();
    private readonly ActionLogService _log;
    private readonly string _licenceFilePath;
    private readonly string _trialFilePath;
    /// <summary>
    /// Key id to public key bytes used to check entitlement signatures; LicensingOptions can supply
    /// a different map.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _trustedKeys;
    private readonly ILicensingApi _api;
    /// <summary>
    /// True only when the constructor built the API client itself, so Dispose never disposes a
    /// client passed in through options.
    /// </summary>
    private readonly bool _ownsApi;
    /// <summary>
    /// Clock source for every time decision, replaceable through options so trial, grace and
    /// rollback logic can run against fixed times.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly string _appVersion;
    private readonly string _osBuild;
    /// <summary>
    /// Allows one network call at a time across activation, refresh, deactivation, device listing
    /// and trial sync; SemaphoreSlim is not reentrant, so code holding it must not call another
    /// method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _netGate = new(1, 1);
    /// <summary>
    /// Persisted licence record holding the key, the last entitlement token and refresh
    /// bookkeeping; null means no licence on this PC.
    /// </summary>
    private StoredLicenceV2? _blob;
    /// <summary>
    /// Decoded form of _blob.Entitlement when it verified; null when missing, rejected at load, or
    /// cleared after a terminal rejection.
    /// </summary>
    private EntitlementPayload? _payload;
    /// <summary>
    /// Why _payload is null; EvaluateLocked turns anything other than None or Missing into the
    /// Invalid state.
    /// </summary>
    private EntitlementVerifyError _payloadError;
    /// <summary>
    /// Set by LicenceVault.Load when it reports an older token format; it only changes the Free
    /// status message and the LegacyTokenDetected flag.
    /// </summary>
    private bool _legacyDetected;
    /// <summary>
    /// Local trial record; LoadOrBeginTrialSafe creates one at first run, so after construction it
    /// is normally present.
    /// </summary>
    private StoredTrial? _trial;
    /// <summary>
    /// Verified trial entitlement from the service; while null the trial counts as provisional and
    /// is timed from the local start.
    /// </summary>
    private EntitlementPayload? _trialPayload;
    /// <summary>
    /// Fingerprint of the last status raised through StatusChanged, used to suppress unforced
    /// repeats.
    /// </summary>
    private string? _lastAnnounced;
    private Timer? _timer;
    private bool _backgroundStarted;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is swapped with Interlocked, so overlapping timer callbacks skip instead of
    /// running two ticks at once.
    /// </summary>
    private int _tickRunning;
    /// <summary>
    /// Becomes true on the first tick that decides to refresh, which limits the unconditional
    /// start-up heartbeat to once per process.
    /// </summary>
    private bool _startupRefreshDone;

    public event Action<LicenceStatusInfo>? StatusChanged;

    /// <summary>
    /// Resolves paths and identity values once, then loads the stored licence and the trial record;
    /// both loads catch their own failures, so construction succeeds even when the files are
    /// unreadable.
    /// </summary>
    public LicensingService(ActionLogService log, LicensingOptions? options = null)
    {
        options ??= new LicensingOptions();
        _log = log;

        // Without an explicit directory the licence and trial files go into the action log's base
        // directory, which is created if absent.
        var baseDir = string.IsNullOrWhiteSpace(options.BaseDirectory)
            ? log.BaseDirectory
            : options.BaseDirectory;
        Directory.CreateDirectory(baseDir);
        _licenceFilePath = Path.Combine(baseDir, "licence.dpapi");
        _trialFilePath = Path.Combine(baseDir, "trial.dpapi");

        _trustedKeys = options.TrustedKeys ?? EmbeddedTrustedKeys;
        _utcNow = options.UtcNow ?? (() => DateTime.UtcNow);
        // This id binds entitlements to the PC: TryAcceptEntitlement refuses any entitlement whose
        // DeviceId differs, compared case-insensitively.
        _deviceId = string.IsNullOrWhiteSpace(options.DeviceId)
            ? DeviceIdentity.GetCurrentDeviceId(baseDir)
            : options.DeviceId!;
        _deviceName = string.IsNullOrWhiteSpace(options.DeviceName) ? SafeMachineName() : options.DeviceName!;
        _appVersion = string.IsNullOrWhiteSpace(options.AppVersion)
            ? AppUpdaterService.GetRunningAssemblyVersion()
            : options.AppVersion!;
        _osBuild = Environment.OSVersion.Version.ToString();

        // An injected API is used as it is and never disposed here; otherwise a client is built
        // from the base directory and owned by this instance.
        if (options.Api is not null)
        {
            _api = options.Api;
        }
        else
        {
            _api = new LicensingApiClient(LicensingApiClient.ResolveBaseUri(baseDir));
            _ownsApi = true;
        }

        // Licence first, then trial; each method logs and swallows its own exceptions.
        LoadPersistedLicenceSafe();
        LoadOrBeginTrialSafe();
    }

    public string DeviceId => _deviceId;

    public string LicenceFilePath => _licenceFilePath;

    /// <summary>
    /// True only for an active paid plan whose entitlement names the premium plan; a standard plan
    /// or a trial gives false.
    /// </summary>
    public bool IsPremiumActive
    {
        get
        {
            lock (_lock)
            {
                var evaluation = EvaluateLocked(out _);
                return evaluation.IsPremiumActive && PlanNames.IsPremium(_payload?.Plan);
            }
        }
    }

    /// <summary>
    /// Any active paid plan, standard or premium, or an active trial; both evaluations may advance
    /// and save the high-water mark as a side effect.
    /// </summary>
    public bool HasAccess
    {
        get
        {
            lock (_lock)
            {
                var evaluation = EvaluateLocked(out _);
                return evaluation.IsPremiumActive || EvaluateTrialLocked().Active;
            }
        }
    }

    /// <summary>
    /// Same answer as IsPremiumActive under another name.
    /// </summary>
    public bool IsPro => IsPremiumActive;

    /// <summary>
    /// A feature not listed as premium is allowed regardless of plan or trial; a premium feature
    /// needs IsPremiumActive.
    /// </summary>
    public bool IsFeatureAllowed(string? featureKey) => !PremiumFeatures.IsPremiumFeature(featureKey) || IsPremiumActive;

    /// <summary>
    /// Builds a fresh snapshot under the lock on each call; nothing is cached.
    /// </summary>
    public LicenceStatusInfo GetStatus()
    {
        lock (_lock)
        {
            return BuildStatusLocked();
        }
    }

    // ------------------------------------------------------------------ API operations

    /// <summary>
    /// Validates a licence key against the licensing service and installs the signed entitlement it
    /// returns.
    /// </summary>
    public async Task<LicenceActionResult> ActivateAsync(string? licenceKeyInput, CancellationToken ct = default)
    {
        // Null input becomes empty, which then fails the normal key format check.
        var trimmed = (licenceKeyInput ?? string.Empty).Trim();
        // Older token formats are recognised by ordinal prefix before the format check, so the
        // user gets a specific message instead of a generic format error.
        if (trimmed.StartsWith("HRPR1.", StringComparison.Ordinal))
        {
            return Fail("legacy_token", EntitlementService.DescribeError(EntitlementVerifyError.LegacyHrpr1));
        }

        if (trimmed.StartsWith("HRPR2.", StringComparison.Ordinal))
        {
            return Fail("invalid_format", "Paste the licence key from your purchase email (it looks like HRP-XXXX-XXXX-XXXX-XXXX).");
        }

        // TryNormalize yields the canonical key that is sent to the service and stored; the raw
        // input is not used after this.
        if (!LicenceKeyFormat.TryNormalize(trimmed, out var key))
        {
            return Fail("invalid_format", "That does not look like a Telsavo licence key. It looks like HRP-XXXX-XXXX-XXXX-XXXX.");
        }

        // The gate is awaited outside _lock so status reads stay responsive during a slow call; ct
        // can cancel the wait itself.
        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = await _api.ActivateAsync(
                key,
                _deviceId,
                _deviceName,
                _appVersion,
                _osBuild,
                ct).ConfigureAwait(false);

            // Offline and Rejected return before anything is stored, so an existing licence stays
            // as it was.
            if (result.Kind == ApiOutcomeKind.Offline)
            {
                return Fail("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again.");
            }

            if (result.Kind == ApiOutcomeKind.Rejected)
            {
                return Fail(result.ErrorCode, MessageForRejection(result.ErrorCode));
            }

            // A success without an entitlement becomes an empty token, which TryAcceptEntitlement
            // rejects like any bad token.
            var token = result.Data?.Entitlement ?? string.Empty;
            // Besides a valid signature, the entitlement must be a non-trial plan bound to this
            // device id.
            if (!TryAcceptEntitlement(token, out var payload, out var reason))
            {
                _log.LogInfo("Licensing", "Activation returned an entitlement that failed local checks: " + reason);
                return Fail("bad_entitlement", "The licensing service answered, but Telsavo could not verify the licence it sent. Please try again later.");
            }

            var now = _utcNow();
            lock (_lock)
            {
                // Replaces any previous licence record completely. The offset is server time minus
                // local time: server 10:00:30 and local 10:00:00 give +30 seconds. HighWaterUtc
                // starts at now as the reference for rollback detection.
                _blob = new StoredLicenceV2
                {
                    LicenceKey = key,
                    Entitlement = token,
                    ActivatedAtUtc = now,
                    LastRefreshAttemptUtc = now,
                    LastRefreshSuccessUtc = now,
                    LastRefreshOutcome = RefreshOutcome.Ok,
                    HighWaterUtc = now,
                    ServerClockOffsetSeconds = (payload.ServerTimeUtc - now).TotalSeconds,
                };
                _payload = payload;
                _payloadError = EntitlementVerifyError.None;
                _legacyDetected = false;

                // The in-memory licence is already live when saving fails, so Premium works for
                // this session even though a storage failure is returned.
                if (!TrySaveLocked(out var saveError))
                {
                    return Fail("storage", "Premium was verified, but Telsavo could not save it on this PC: " + saveError);
                }
            }

            // Only the masked form of the key reaches the log.
            _log.LogInfo("Licensing", "Telsavo Premium activated on this PC (" + LicenceKeyFormat.Mask(key) + ").");
            // Forced, so listeners hear of the activation even when the fingerprint matches the
            // last one announced.
            AnnounceStatus(force: true);
            return new LicenceActionResult
            {
                Success = true,
                Message = "Telsavo Premium is active on this PC.",
                Status = GetStatus(),
            };
        }
        finally
        {
            // Released in finally so a thrown or cancelled API call cannot leave the gate held and
            // block every later network call.
            _netGate.Release();
        }
    }

    /// <summary>Heartbeat: re-validates the stored licence with the service and stores a fresh entitlement.</summary>
    public async Task<LicenceActionResult> RefreshAsync(CancellationToken ct = default)
    {
        string key;
        // The key is read under the lock and the lock is dropped before the network call.
        lock (_lock)
        {
            // With no stored key nothing is sent and the current status comes back as a failure.
            if (_blob is null || string.IsNullOrEmpty(_blob.LicenceKey))
            {
                return new LicenceActionResult
                {
                    Success = false,
                    ErrorCode = "no_licence",
                    Message = FreeStatusMessage,
                    Status = BuildStatusLocked(),
                };
            }

            key = _blob.LicenceKey;
        }

        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Any exception here, including cancellation, is caught below and reported as a
            // generic failure.
            var result = await _api.RefreshAsync(key, _deviceId, _appVersion, _osBuild, ct).ConfigureAwait(false);
            var now = _utcNow();

            string message;
            bool success;
            string error;

            lock (_lock)
            {
                // A deactivation or new activation may have completed while the call was in
                // flight; the answer is discarded rather than applied to a different licence
                // record.
                if (_blob is null || _blob.LicenceKey != key)
                {
                    return new LicenceActionResult
                    {
                        Success = false,
                        ErrorCode = "changed",
                        Message = "The licence changed while it was being checked.",
                        Status = BuildStatusLocked(),
                    };
                }

                // Stamped for every outcome; ShouldRefreshLocked schedules the next heartbeat from
                // this time.
                _blob.LastRefreshAttemptUtc = now;

                switch (result.Kind)
                {
                    // Only a verified, device-bound, non-trial entitlement replaces the stored
                    // one; a success whose token fails those checks falls to the default branch.
                    case ApiOutcomeKind.Success when TryAcceptEntitlement(result.Data?.Entitlement, out var payload, out _):
                        _blob.Entitlement = result.Data!.Entitlement!;
                        _blob.LastRefreshOutcome = RefreshOutcome.Ok;
                        _blob.LastRefreshSuccessUtc = now;
                        _blob.RejectionCode = null;
                        _blob.HighWaterUtc = now;
                        _blob.ServerClockOffsetSeconds = (payload.ServerTimeUtc - now).TotalSeconds;
                        _payload = payload;
                        _payloadError = EntitlementVerifyError.None;
                        success = true;
                        message = "Your licence was checked online.";
                        error = string.Empty;
                        break;

                    // Final answers clear the entitlement and store the lowercased code, which
                    // EvaluateLocked turns into Expired for expired and Revoked for the other
                    // codes.
                    case ApiOutcomeKind.Rejected when TerminalRejections.Contains(result.ErrorCode):
                        _blob.LastRefreshOutcome = RefreshOutcome.Rejected;
                        _blob.RejectionCode = result.ErrorCode.ToLowerInvariant();
                        _blob.Entitlement = string.Empty;
                        _payload = null;
                        _payloadError = EntitlementVerifyError.Missing;
                        success = false;
                        error = result.ErrorCode;
                        message = MessageForRejection(result.ErrorCode);
                        break;

                    default:
                        // Out of reach, a non-final rejection or an unverifiable answer: the existing entitlement stays in force.
                        _blob.LastRefreshOutcome = RefreshOutcome.Offline;
                        success = false;
                        // A rejection keeps its own code; an unverifiable success without a code
                        // is reported as bad_entitlement.
                        error = string.IsNullOrEmpty(result.ErrorCode) ? "bad_entitlement" : result.ErrorCode;
                        message = "Telsavo could not check your licence online. Premium keeps working offline for a limited time.";
                        break;
                }

                // Save failures are logged inside TrySaveLocked and otherwise ignored; the
                // in-memory state still reflects this result.
                TrySaveLocked(out _);
            }

            AnnounceStatus(force: true);
            return new LicenceActionResult { Success = success, ErrorCode = error, Message = message, Status = GetStatus() };
        }
        catch (Exception ex)
        {
            // Any exception becomes a failed result instead of propagating to the timer or the
            // caller.
            _log.LogError("Licensing.Refresh", ex);
            return new LicenceActionResult { Success = false, ErrorCode = "error", Message = "Telsavo could not check your licence right now.", Status = GetStatus() };
        }
        finally
        {
            _netGate.Release();
        }
    }

    /// <summary>Removes this PC from the licence seat list and deletes the local licence.</summary>
    public async Task<LicenceActionResult> DeactivateThisDeviceAsync(CancellationToken ct = default)
    {
        string? key;
        lock (_lock)
        {
            // Only the key is needed; it is read under the lock for a consistent snapshot.
            key = _blob?.LicenceKey;
        }

        // Starts as Success so that, with no stored key, local cleanup runs without a network call
        // and without the offline note.
        var outcome = ApiOutcomeKind.Success;
        if (!string.IsNullOrEmpty(key))
        {
            await _netGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var result = await _api.DeactivateAsync(key!, _deviceId, ct).ConfigureAwait(false);
                outcome = result.Kind;
            }
            catch
            {
                // Any failure of the call, including cancellation, counts as Offline; local
                // removal still follows.
                outcome = ApiOutcomeKind.Offline;
            }
            finally
            {
                _netGate.Release();
            }
        }

        lock (_lock)
        {
            // Even if the server could not be reached, removing Premium from this PC is what the user asked for.
            _blob = null;
            _payload = null;
            _payloadError = EntitlementVerifyError.Missing;
            _legacyDetected = false;
            // The stored file is deleted as well as the in-memory record, so the licence does not
            // come back at the next start.
            LicenceVault.Delete(_licenceFilePath);
        }

        _log.LogInfo("Licensing", "Telsavo Premium removed from this PC (Free features and all data unchanged).");
        AnnounceStatus(force: true);
        // Success is reported even when the service was unreachable; the offline case shows only
        // in ErrorCode and the message.
        return new LicenceActionResult
        {
            Success = true,
            ErrorCode = outcome == ApiOutcomeKind.Offline ? "offline" : string.Empty,
            Message = outcome == ApiOutcomeKind.Offline
                ? "Premium was removed from this PC. Telsavo could not reach the licensing service, so this PC may still count towards your device limit until you remove it under Manage devices."
                : "Premium was removed from this PC. You can activate it on another PC now.",
            Status = GetStatus(),
        };
    }

    /// <summary>
    /// Lists the PCs using this licence so the user can remove a lost or replaced one.
    /// </summary>
    public async Task<LicenceDevicesResult> ListDevicesAsync(string? licenceKeyInput = null, CancellationToken ct = default)
    {
        // A typed key lets the user list devices for a licence not stored on this PC; without one
        // the stored key is used.
        if (!TryResolveKey(licenceKeyInput, out var key, out var resolveError))
        {
            return DevicesFail(resolveError.Code, resolveError.Message);
        }

        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var result = await _api.ListDevicesAsync(key, ct).ConfigureAwait(false);
            if (result.Kind == ApiOutcomeKind.Offline)
            {
                return DevicesFail("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again.");
            }

            if (result.Kind == ApiOutcomeKind.Rejected)
            {
                return DevicesFail(result.ErrorCode, MessageForRejection(result.ErrorCode));
            }

            // Each listed id and this PC's id are reduced with DeviceIdentity.Short and compared
            // case-insensitively to mark this PC.
            var myShort = DeviceIdentity.Short(_deviceId);
            // A missing list becomes empty. Sorting puts this PC first, then the others by most
            // recent LastSeenUtc.
            var devices = (result.Data?.Devices ?? new List<LicenceDeviceDto>())
                .Select(d => new LicenceDeviceInfo
                {
                    DeviceId = DeviceIdentity.Short(d.DeviceId),
                    DeviceName = d.DeviceName ?? string.Empty,
                    LastSeenUtc = d.LastSeenUtc,
                    ActivatedUtc = d.ActivatedUtc,
                    IsThisDevice = string.Equals(DeviceIdentity.Short(d.DeviceId), myShort, StringComparison.OrdinalIgnoreCase),
                })
                .OrderByDescending(d => d.IsThisDevice)
                .ThenByDescending(d => d.LastSeenUtc)
                .ToList();

            // When Data is null the lifted comparison is false, so a null, zero or negative limit
            // falls back to DefaultMaxDevices.
            return new LicenceDevicesResult
            {
                Success = true,
                MaxDevices = result.Data?.MaxDevices > 0 ? result.Data.MaxDevices : DefaultMaxDevices,
                Devices = devices,
                Status = GetStatus(),
            };
        }
        finally
        {
            _netGate.Release();
        }
    }

    /// <summary>Removes a specific PC (by its short id) from this licence.</summary>
    public async Task<LicenceDevicesResult> DeactivateRemoteDeviceAsync(string shortDeviceId, string? licenceKeyInput = null, CancellationToken ct = default)
    {
        // Lowercased before validation; only 8 to 64 hex digits pass, so ABCD1234 is accepted as
        // abcd1234 while a 7-character or non-hex id is refused.
        var target = (shortDeviceId ?? string.Empty).Trim().ToLowerInvariant();
        if (target.Length < 8 || target.Length > 64 || !target.All(Uri.IsHexDigit))
        {
            return DevicesFail("bad_request", "Choose a device from the list.");
        }

        if (!TryResolveKey(licenceKeyInput, out var key, out var resolveError))
        {
            return DevicesFail(resolveError.Code, resolveError.Message);
        }

        // The full id of this PC is known, so its own seat is freed through the normal deactivation.
        if (_deviceId.StartsWith(target, StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(licenceKeyInput))
        {
            // Called before taking _netGate because DeactivateThisDeviceAsync waits on the gate
            // itself. This path applies only when no key was typed and this PC's full id starts
            // with the target.
            var own = await DeactivateThisDeviceAsync(ct).ConfigureAwait(false);
            return new LicenceDevicesResult { Success = true, Message = own.Message, Status = own.Status };
        }

        ApiCallResult<SimpleApiResponse> result;
        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Sent with the resolved key and the lowercased short id.
            result = await _api.DeactivateDeviceAsync(key, target, ct).ConfigureAwait(false);
        }
        finally
        {
            // Released before the follow-up listing, which waits on the gate again.
            _netGate.Release();
        }

        if (result.Kind == ApiOutcomeKind.Offline)
        {
            return DevicesFail("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again.");
        }

        if (result.Kind == ApiOutcomeKind.Rejected)
        {
            return DevicesFail(result.ErrorCode, MessageForRejection(result.ErrorCode));
        }

        // The list is fetched again after removal; if that second call fails, the removal still
        // reports success with whatever MaxDevices and Devices the failed listing carries.
        var refreshed = await ListDevicesAsync(licenceKeyInput, ct).ConfigureAwait(false);
        return new LicenceDevicesResult
        {
            Success = true,
            Message = "The device was removed from your licence.",
            MaxDevices = refreshed.MaxDevices,
            Devices = refreshed.Devices,
            Status = GetStatus(),
        };
    }

    // ---------------------------------------------------------------- Free trial

    /// <summary>
    /// Makes the local 14-day trial anchor safe to use before any network call.
    /// Load or create the trial, write a first anchor to disk if missing, and never
    /// block on the network or surface an exception to the user.
    /// </summary>
    private void LoadOrBeginTrialSafe()
    {
        lock (_lock)
        {
            try
            {
                _trial = LicenceVault.LoadTrial(_trialFilePath);
                // Reset first so a trial payload from an earlier load never survives a reload.
                _trialPayload = null;

                // A stored trial entitlement is used only if it verifies, is a trial plan and is
                // bound to this device; otherwise the trial stays provisional but the record is
                // kept.
                if (_trial is not null &&
                    !string.IsNullOrEmpty(_trial.Entitlement) &&
                    TryAcceptEntitlement(_trial.Entitlement, out var payload, out _, expectTrial: true))
                {
                    _trialPayload = payload;
                }

                // Only a missing record starts a new trial; an existing record, including one
                // marked Used, is never replaced here.
                if (_trial is null)
                {
                    var now = _utcNow();
                    // HighWaterUtc starts equal to the start time, giving rollback detection a
                    // reference from the first launch.
                    _trial = new StoredTrial { LocalStartUtc = now, HighWaterUtc = now };
                    TrySaveTrialLocked();
                    _log.LogInfo("Licensing", "Free 14-day trial started on this PC (waiting for the licensing service to confirm it).");
                }
            }
            catch (Exception ex)
            {
                _log.LogError("Licensing.Trial", ex);
                // The trial is a convenience, never a blocker: a failure here still leaves Telsavo usable.
            }
        }
    }

    /// <summary>Working out whether the local 14-day trial is still active.</summary>
    private TrialEval EvaluateTrialLocked()
    {
        if (_trial is null)
        {
            return new TrialEval(false, "none", null);
        }

        var now = _utcNow();

        // A trial the service reported as used stays ended, with UsedEndsUtc as its end.
        if (_trial.Used)
        {
            return new TrialEval(false, "ended", _trial.UsedEndsUtc);
        }

        // Rollback check: if now is earlier than the stored high-water mark by more than
        // EntitlementEvaluator.RollbackTolerance, the trial counts as ended and no end date is
        // given.
        if (now < EntitlementService.AsUtc(_trial.HighWaterUtc) - EntitlementEvaluator.RollbackTolerance)
        {
            return new TrialEval(false, "ended", null);
        }

        DateTime endsUtc;
        string state;

        // Confirmed trial: the end comes from the signed entitlement, and a positive server offset
        // moves now forward, so a local clock running behind the server cannot extend the trial; a
        // negative offset is ignored.
        if (_trialPayload is not null)
        {
            endsUtc = EntitlementService.AsUtc(_trialPayload.ValidUntilUtc);
            var offset = TimeSpan.FromSeconds(_trial.ServerClockOffsetSeconds);
            if (offset > TimeSpan.Zero)
            {
                now += offset;
            }

            state = "active";
        }
        else
        {
            // Provisional trial: fourteen days from the local start, so a start at 09:00 ends at
            // 09:00 fourteen days later.
            endsUtc = EntitlementService.AsUtc(_trial.LocalStartUtc).AddDays(TrialDays);
            state = "provisional";
        }

        // Once now is at least an hour past the mark, the mark moves to the current clock and is
        // saved, so frequent evaluation does not write on every call.
        if (now - EntitlementService.AsUtc(_trial.HighWaterUtc) >= HighWaterPersistStep)
        {
            _trial.HighWaterUtc = _utcNow();
            TrySaveTrialLocked();
        }

        // The end instant itself still counts as active.
        return now <= endsUtc ? new TrialEval(true, state, endsUtc) : new TrialEval(false, "ended", endsUtc);
    }

    /// <summary>Whether confirming the local 14-day trial with the licensing service should be attempted now.</summary>
    private bool ShouldSyncTrialLocked(DateTime now)
    {
        // No sync when there is no trial, when the service already marked it used, or when it is
        // already confirmed.
        if (_trial is null || _trial.Used || _trialPayload is not null)
        {
            return false;
        }

        // Any active paid plan, standard or premium, suppresses trial sync.
        if (EvaluateLocked(out _).IsPremiumActive)
        {
            return false; // a paid plan replaces the trial entirely
        }

        var last = _trial.LastAttemptUtc ?? DateTime.MinValue;
        // Due five minutes after the last attempt, or at once if the clock now reads earlier than
        // that attempt; with no attempt yet, DateTime.MinValue makes it due immediately.
        return now - last >= TrialRetryEvery || now < last;
    }

    /// <summary>
    /// Asks the licensing service to confirm this PC's 14-day trial.
    /// </summary>
    public async Task<LicenceActionResult> SyncTrialAsync(CancellationToken ct = default)
    {
        DateTime localStart;
        lock (_lock)
        {
            if (_trial is null)
            {
                return new LicenceActionResult { Success = false, ErrorCode = "no_trial", Message = FreeStatusMessage, Status = BuildStatusLocked() };
            }

            // Nothing to ask when the trial is confirmed or used; Success mirrors whether a
            // confirmed trial exists.
            if (_trialPayload is not null || _trial.Used)
            {
                return new LicenceActionResult { Success = _trialPayload is not null, Status = BuildStatusLocked() };
            }

            // Only the start time leaves the lock; the network call runs without it.
            localStart = _trial.LocalStartUtc;
        }

        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Seconds since the local start, clamped at zero so a clock set before the start sends
            // 0; a start 36 hours ago sends 129600.
            var elapsed = Math.Max(0, (_utcNow() - EntitlementService.AsUtc(localStart)).TotalSeconds);
            var result = await _api.StartTrialAsync(_deviceId, _appVersion, _osBuild, elapsed, ct).ConfigureAwait(false);
            var now = _utcNow();

            string message;
            bool success;

            lock (_lock)
            {
                // Rechecked because the record is read again under a new lock after the await.
                if (_trial is null)
                {
                    return new LicenceActionResult { Success = false, Status = BuildStatusLocked() };
                }

                // Stamped for every outcome, so ShouldSyncTrialLocked waits five minutes before
                // the next try.
                _trial.LastAttemptUtc = now;

                // A confirmed answer must pass the signature and device checks and must be a trial
                // plan.
                if (result.Kind == ApiOutcomeKind.Success &&
                    TryAcceptEntitlement(result.Data?.Entitlement, out var payload, out var reason, expectTrial: true))
                {
                    _trial.Entitlement = result.Data!.Entitlement!;
                    _trial.HighWaterUtc = now;
                    // Same offset rule as licences: server time minus local time at the moment of
                    // the answer.
                    _trial.ServerClockOffsetSeconds = (payload.ServerTimeUtc - now).TotalSeconds;
                    _trialPayload = payload;
                    success = true;
                    message = "Your free trial is confirmed.";
                    _log.LogInfo("Licensing", $"Free trial confirmed by the licensing service (ends {payload.ValidUntilUtc:yyyy-MM-dd}).");
                }
                else if (result.Kind == ApiOutcomeKind.Rejected && string.Equals(result.ErrorCode, "trial_used", StringComparison.OrdinalIgnoreCase))
                {
                    // trial_used, matched case-insensitively, ends the trial for good; an existing
                    // UsedEndsUtc is kept rather than overwritten.
                    _trial.Used = true;
                    _trial.UsedEndsUtc ??= now;
                    success = false;
                    message = "The free trial on this PC has already been used. Choose Standard or Premium to keep using Telsavo.";
                    _log.LogInfo("Licensing", "The licensing service reports this PC's free trial was already used.");
                }
                else
                {
                    // Offline or not yet available: keep the local anchor and try again later.
                    success = false;
                    message = "Telsavo could not confirm your free trial online yet. It will try again automatically.";
                }

                // Saved on every path, offline included, so the attempt time and any Used flag
                // survive a restart.
                TrySaveTrialLocked();
            }

            AnnounceStatus(force: true);
            return new LicenceActionResult { Success = success, Message = message, Status = GetStatus() };
        }
        catch (Exception ex)
        {
            _log.LogError("Licensing.TrialSync", ex);
            return new LicenceActionResult { Success = false, ErrorCode = "error", Message = "Telsavo could not check your free trial right now.", Status = GetStatus() };
        }
        finally
        {
            _netGate.Release();
        }
    }

    /// <summary>
    /// Persists the trial record; failures are only logged, so callers never see a save error.
    /// </summary>
    private void TrySaveTrialLocked()
    {
        if (_trial is null)
        {
            return;
        }

        try
        {
            LicenceVault.SaveTrial(_trialFilePath, _trial);
        }
        catch (Exception ex)
        {
            _log.LogError("Licensing.TrialSave", ex);
        }
    }

    // ---------------------------------------------------------- background refresh

    public void StartBackgroundRefresh(TimeSpan? initialDelay = null)
    {
        lock (_lock)
        {
            // Starts at most once per instance and never after Dispose.
            if (_backgroundStarted || _disposed)
            {
                return;
            }

            _backgroundStarted = true;
            // First tick after initialDelay, 8 seconds by default, then every BackgroundTick; the
            // returned task is discarded, so BackgroundTickAsync catches its own exceptions.
            _timer = new Timer(_ => _ = BackgroundTickAsync(), null, initialDelay ?? TimeSpan.FromSeconds(8), BackgroundTick);
        }
    }

    /// <summary>
    /// Runs one heartbeat pass: decides under the lock what is due, then does the network work
    /// without it; it is public and may also be called directly.
    /// </summary>
    public async Task BackgroundTickAsync()
    {
        // Overlap guard: if a previous tick is still running this call returns at once instead of
        // queueing.
        if (_disposed || Interlocked.Exchange(ref _tickRunning, 1) == 1)
        {
            return;
        }

        try
        {
            bool shouldRefresh;
            bool shouldSyncTrial;
            lock (_lock)
            {
                // Both decisions come from one snapshot taken before any await.
                shouldRefresh = ShouldRefreshLocked(_utcNow());
                shouldSyncTrial = ShouldSyncTrialLocked(_utcNow());
            }

            if (shouldRefresh)
            {
                // Set before the call, so a failed or slow start-up refresh still counts as the
                // one start-up check.
                _startupRefreshDone = true;
                await RefreshAsync().ConfigureAwait(false);
            }

            if (shouldSyncTrial)
            {
                // Uses the decision taken before the refresh; the refresh result in this tick does
                // not change it.
                await SyncTrialAsync().ConfigureAwait(false);
            }

            // Unforced, so listeners hear only of a changed fingerprint, such as a trial running
            // out between ticks.
            AnnounceStatus(force: false);
        }
        catch (Exception ex)
        {
            _log.LogError("Licensing.Background", ex);
        }
        finally
        {
            // Cleared in finally so one failed tick does not block every later one.
            Interlocked.Exchange(ref _tickRunning, 0);
        }
    }

    /// <summary>Whether a heartbeat is due: once soon after start-up, then on the schedule for how the last check went.</summary>
    private bool ShouldRefreshLocked(DateTime now)
    {
        if (_blob is null || string.IsNullOrEmpty(_blob.LicenceKey))
        {
            return false; // Free: nothing to check
        }

        // After a final rejection cleared the entitlement, only the start-up check runs; the timer
        // does not keep asking.
        if (_blob.LastRefreshOutcome == RefreshOutcome.Rejected && string.IsNullOrEmpty(_blob.Entitlement))
        {
            return !_startupRefreshDone;
        }

        if (!_startupRefreshDone)
        {
            return true; // validate once per Telsavo start-up
        }

        // A missing attempt time counts as never, which makes the check due.
        var last = _blob.LastRefreshAttemptUtc ?? DateTime.MinValue;
        var state = EvaluateLocked(out _).State;

        TimeSpan due;
        // Example: Grace state with the last attempt 70 minutes ago gives a due of one hour, so
        // the heartbeat runs.
        switch (state)
        {
            case LicenceState.ClockRollback:
            case LicenceState.Expired:
                due = RefreshEveryUnsure;
                break;
            case LicenceState.Grace:
                due = RefreshEveryOffline;
                break;
            default:
                due = _blob.LastRefreshOutcome == RefreshOutcome.Offline ? RefreshEveryOffline : RefreshEveryOk;
                break;
        }

        // A clock now earlier than the last attempt makes the check due at once instead of waiting
        // for time to catch up.
        return now - last >= due || now < last;
    }

    /// <summary>
    /// Builds the status and compares a fingerprint; with force false an unchanged fingerprint
    /// raises nothing.
    /// </summary>
    private void AnnounceStatus(bool force)
    {
        LicenceStatusInfo status;
        lock (_lock)
        {
            status = BuildStatusLocked();
            // Only premium, access and plan count as a change; a different message or day count
            // alone does not raise the event.
            var fingerprint = $"{status.IsPremium}|{status.HasAccess}|{status.Plan}";
            if (!force && _lastAnnounced == fingerprint)
            {
                return;
            }

            _lastAnnounced = fingerprint;
        }

        try
        {
            // Raised after leaving the lock, so handlers do not run under _lock held by this
            // method.
            StatusChanged?.Invoke(status);
        }
        catch (Exception ex)
        {
            _log.LogError("Licensing.StatusChanged", ex);
        }
    }

    // ---------------------------------------------------------------- internals

    /// <summary>
    /// Verifies an entitlement; a perfectly well signed entitlement that belongs to another PC is
    /// never accepted.
    /// </summary>
    private bool TryAcceptEntitlement(string? token, out EntitlementPayload payload, out string reason, bool expectTrial = false)
    {
        reason = string.Empty;
        // Signature and token checks are left to EntitlementService with the trusted keys; a
        // failure is turned into text for logging.
        if (!EntitlementService.TryVerify(token, _trustedKeys, out payload!, out var error))
        {
            reason = EntitlementService.DescribeError(error);
            return false;
        }

        // The plan kind must match the caller: licence paths pass false and trial paths true, so a
        // trial token cannot be installed as a paid licence or the reverse.
        if (PlanNames.IsTrial(payload.Plan) != expectTrial)
        {
            reason = expectTrial ? "Expected a trial entitlement." : "A trial entitlement is not a licence.";
            payload = null!;
            return false;
        }

        // payload is nulled on each rejection so callers never hold a half-accepted entitlement.
        if (!string.Equals(payload.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Entitlement is bound to another device.";
            payload = null!;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Without a usable entitlement the state comes from the stored rejection code; otherwise
    /// EntitlementEvaluator decides from the payload, device id, clock, high-water mark, server
    /// offset and last refresh outcome. hasEntitlement reports which branch ran.
    /// </summary>
    private EntitlementEvaluation EvaluateLocked(out bool hasEntitlement)
    {
        hasEntitlement = false;
        if (_blob is null)
        {
            return new EntitlementEvaluation { State = LicenceState.Free };
        }

        if (string.IsNullOrEmpty(_blob.Entitlement) || _payload is null)
        {
            // Examples: refunded gives Revoked, expired gives Expired, and no code with a
            // signature failure in _payloadError gives Invalid.
            var state = _blob.RejectionCode switch
            {
                "expired" => LicenceState.Expired,
                "" or null => _payloadError is EntitlementVerifyError.None or EntitlementVerifyError.Missing
                    ? LicenceState.Free
                    : LicenceState.Invalid,
                _ => LicenceState.Revoked,
            };
            return new EntitlementEvaluation { State = state };
        }

        hasEntitlement = true;
        var now = _utcNow();
        var evaluation = EntitlementEvaluator.Evaluate(
            _payload,
            _deviceId,
            now,
            _blob.HighWaterUtc,
            TimeSpan.FromSeconds(_blob.ServerClockOffsetSeconds),
            _blob.LastRefreshOutcome);

        // Not advanced while the clock looks rolled back, so the higher mark stays and the
        // rollback keeps being detected; otherwise it is saved at most hourly.
        if (evaluation.State != LicenceState.ClockRollback && now - _blob.HighWaterUtc >= HighWaterPersistStep)
        {
            _blob.HighWaterUtc = now;
            TrySaveLocked(out _);
        }

        return evaluation;
    }

    /// <summary>
    /// A paid plan takes precedence; the trial fills in plan, access and billing only when no paid
    /// plan is active.
    /// </summary>
    private LicenceStatusInfo BuildStatusLocked()
    {
        var evaluation = EvaluateLocked(out _);
        var plusActive = evaluation.IsPremiumActive;
        var premium = plusActive && PlanNames.IsPremium(_payload?.Plan);

        // Any active paid plan that is not premium is reported as standard.
        string? grantedPlan = plusActive
            ? PlanNames.IsPremium(_payload?.Plan) ? "premium" : "standard"
            : null;

        var trial = EvaluateTrialLocked();
        if (grantedPlan is null)
        {
            grantedPlan = trial.Active ? "trial" : "none";
        }

        var plan = grantedPlan;
        var hasAccess = plusActive || trial.Active;

        int trialDaysLeft = 0;
        if (trial.Active && trial.EndsUtc is { } trialEnds)
        {
            // Days left round up: 2 days 3 hours gives 3, and a negative remainder gives 0.
            var left = trialEnds - _utcNow();
            trialDaysLeft = Math.Max(0, (int)Math.Ceiling(left.TotalDays));
        }

        var state = evaluation.State switch
        {
            LicenceState.Active => "active",
            LicenceState.Grace => "grace",
            LicenceState.Expired => "expired",
            LicenceState.ClockRollback => "clock_rollback",
            LicenceState.DeviceMismatch => "device_mismatch",
            LicenceState.Revoked => "revoked",
            LicenceState.Invalid => "invalid",
            _ => "free",
        };

        string message;
        // Free with an active trial shows days left, Free with an ended trial shows the ended
        // text, and anything else falls to the default.
        switch (evaluation.State)
        {
            case LicenceState.Active:
                message = premium ? "Telsavo Premium is active on this PC." : "Telsavo Standard is active on this PC.";
                break;
            case LicenceState.Free when trial.Active:
                message = trialDaysLeft == 1
                    ? "Free trial: 1 day left. Choose Standard or Premium to keep using Telsavo."
                    : $"Free trial: {trialDaysLeft} days left. Choose Standard or Premium to keep using Telsavo.";
                break;
            case LicenceState.Free when trial.State == "ended":
                message = "Your free trial has ended. Choose Standard or Premium to keep using Telsavo. Your settings and data are kept.";
                break;
            case LicenceState.Grace:
                message = "Telsavo could not check your licence online. Premium keeps working offline until the date shown.";
                break;
            case LicenceState.Expired:
                message = "Your subscription has ended. Renew it, then choose Check now. Your settings and data are kept.";
                break;
            case LicenceState.ClockRollback:
                message = "Your PC's date and time look wrong (earlier than before). Correct them and connect to the internet so Telsavo can check your licence.";
                break;
            case LicenceState.DeviceMismatch:
                message = "This licence belongs to another PC. Enter your licence key again to use Premium on this PC.";
                break;
            case LicenceState.Revoked:
                // device_not_activated gets its own text; other revocation codes share one.
                message = _blob?.RejectionCode == "device_not_activated"
                    ? "This PC was removed from your licence. Enter your licence key again to use Premium here."
                    : "This licence key is no longer active. Your settings and data are kept.";
                break;
            case LicenceState.Invalid:
                message = "The licence saved on this PC could not be verified. Enter your licence key again.";
                break;
            default:
                message = _legacyDetected
                    ? "Your previous Telsavo Pro offline token is no longer used. Telsavo Premium is activated with a licence key."
                    : FreeStatusMessage;
                break;
        }

        // Billing defaults to annual when a paid entitlement names none; validity and grace dates
        // are exposed only while a paid plan is active.
        return new LicenceStatusInfo
        {
            Edition = plan switch { "premium" => "Premium", "standard" => "Standard", "trial" => "Trial", _ => "None" },
            IsPremium = premium,
            HasAccess = hasAccess,
            Plan = plan,
            TrialState = trial.State,
            TrialEndsUtc = trial.EndsUtc,
            TrialDaysLeft = trialDaysLeft,
            Billing = plusActive ? _payload?.Billing ?? "annual" : (trial.Active ? "trial" : string.Empty),
            State = state,
            InGrace = evaluation.State == LicenceState.Grace,
            ValidUntilUtc = plusActive ? evaluation.ValidUntilUtc : null,
            GraceEndsUtc = plusActive ? evaluation.GraceEndsUtc : null,
            ActivatedAtUtc = _blob?.ActivatedAtUtc,
            LastCheckedUtc = _blob?.LastRefreshSuccessUtc,
            LastCheckResult = (_blob?.LastRefreshOutcome ?? RefreshOutcome.Never).ToString().ToLowerInvariant(),
            HasLicenceKey = !string.IsNullOrEmpty(_blob?.LicenceKey),
            LicenceKeyMasked = LicenceKeyFormat.Mask(_blob?.LicenceKey),
            LicenceIdMasked = MaskId(_payload?.LicenceId),
            DeviceIdShort = DeviceIdentity.Short(_deviceId),
            DeviceName = _deviceName,
            LegacyTokenDetected = _legacyDetected,
            StatusMessage = message,
            UnlockedProFeatures = premium
                ? [.. PremiumFeatures.All]
                : [],
        };
    }

    /// <summary>
    /// Loads the stored licence at start-up; its entitlement is checked here with
    /// EntitlementService.TryVerify only, and the outcome is kept in _payloadError for
    /// EvaluateLocked.
    /// </summary>
    private void LoadPersistedLicenceSafe()
    {
        lock (_lock)
        {
            try
            {
                // The load also sets _legacyDetected through its out argument.
                _blob = LicenceVault.Load(_licenceFilePath, out _legacyDetected);
                _payload = null;
                _payloadError = EntitlementVerifyError.Missing;
                if (_blob is not null && !string.IsNullOrEmpty(_blob.Entitlement))
                {
                    if (EntitlementService.TryVerify(_blob.Entitlement, _trustedKeys, out var payload, out var error))
                    {
                        _payload = payload;
                        _payloadError = EntitlementVerifyError.None;
                    }
                    else
                    {
                        _payloadError = error;
                        _log.LogInfo("Licensing", "Stored entitlement rejected: " + EntitlementService.DescribeError(error));
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError("Licensing.Load", ex);
                // Cleared so a partly loaded record is not used.
                _blob = null;
                _payload = null;
                // Never crash the app: an unreadable blob is treated as no licence.
            }
        }
    }

    /// <summary>
    /// Returns false with an empty error when there is nothing to save, and false with the
    /// exception message when writing fails.
    /// </summary>
    private bool TrySaveLocked(out string error)
    {
        error = string.Empty;
        if (_blob is null)
        {
            return false;
        }

        try
        {
            LicenceVault.Save(_licenceFilePath, _blob);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError("Licensing.Save", ex);
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// A typed key must be well formed and wins; with nothing typed the stored key is used; with
    /// neither, no_licence is returned.
    /// </summary>
    private bool TryResolveKey(string? input, out string key, out (string Code, string Message) failure)
    {
        failure = (string.Empty, string.Empty);
        if (!string.IsNullOrWhiteSpace(input))
        {
            if (LicenceKeyFormat.TryNormalize(input, out key))
            {
                return true;
            }

            failure = ("invalid_format", "That does not look like a Telsavo licence key. It looks like HRP-XXXX-XXXX-XXXX-XXXX.");
            return false;
        }

        lock (_lock)
        {
            key = _blob?.LicenceKey ?? string.Empty;
        }

        if (!string.IsNullOrEmpty(key))
        {
            return true;
        }

        failure = ("no_licence", "Enter your licence key first.");
        return false;
    }

    /// <summary>
    /// Maps service codes to user text case-insensitively; null, empty and unknown codes get the
    /// generic message.
    /// </summary>
    public static string MessageForRejection(string? code)
    {
        switch ((code ?? string.Empty).ToLowerInvariant())
        {
            case "invalid_key":
                return "This licence key was not recognised. Check it against your purchase email.";
            case "device_limit":
                return "This licence is already active on the maximum number of PCs. Remove a PC under Manage devices, then try again.";
            case "expired":
                return "This subscription has ended. Renew it to keep using Telsavo. Your settings and data are kept.";
            case "revoked":
            case "refunded":
                return "This licence key is no longer active. Contact support if you think this is a mistake.";
            case "device_not_activated":
                return "This PC is not activated for this licence. Enter your licence key again.";
            case "not_found":
                return "That device is not part of this licence.";
            default:
                return "The licensing service could not complete the request. Please try again later.";
        }
    }

    /// <summary>
    /// Failure result that still carries the current status snapshot.
    /// </summary>
    private LicenceActionResult Fail(string code, string message) => new()
    {
        Success = false,
        ErrorCode = code,
        Message = message,
        Status = GetStatus(),
    };

    private LicenceDevicesResult DevicesFail(string code, string message) => new()
    {
        Success = false,
        ErrorCode = code,
        Message = message,
        Status = GetStatus(),
    };

    /// <summary>
    /// Keeps the first and last four characters of ids longer than eight, so abcd1234efgh becomes
    /// abcd****efgh; shorter ids become ****, blank ones empty.
    /// </summary>
    private static string MaskId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        return id.Length > 8 ? id[..4] + "****" + id[^4..] : "****";
    }

    /// <summary>
    /// Environment.MachineName can throw; a fixed label is used instead.
    /// </summary>
    private static string SafeMachineName()
    {
        try
        {
            return Environment.MachineName;
        }
        catch
        {
            return "This PC";
        }
    }

    /// <summary>
    /// The production public key (SPKI). Public material only.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> EmbeddedTrustedKeys { get; } =
        new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [ProductionKeyId] = Convert.FromBase64String(ProductionPublicKeySpkiBase64),
        };

    /// <summary>
    /// Timer period for BackgroundTickAsync; heartbeats are due less often, so most ticks only
    /// re-check and announce.
    /// </summary>
    private static readonly TimeSpan BackgroundTick = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Heartbeats: once a day while everything is fine, hourly while the service is unreachable,
    /// and every 15 minutes while the clock looks wrong or the subscription has expired.
    /// </summary>
    private static readonly TimeSpan RefreshEveryOk = TimeSpan.FromHours(24);
    /// <summary>
    /// Used for the Grace state and for other states after an Offline refresh outcome.
    /// </summary>
    private static readonly TimeSpan RefreshEveryOffline = TimeSpan.FromHours(1);
    private static readonly TimeSpan RefreshEveryUnsure = TimeSpan.FromMinutes(15);

    /// <summary>How often the anchor is written to disk once the clock is believed (no per-tick writes).</summary>
    private static readonly TimeSpan HighWaterPersistStep = TimeSpan.FromHours(1);

    /// <summary>
    /// Codes that end a licence in RefreshAsync; any other rejection, such as device_limit, leaves
    /// the stored entitlement in place.
    /// </summary>
    private static readonly HashSet<string> TerminalRejections = new(StringComparer.OrdinalIgnoreCase)
    {
        "invalid_key",
        "expired",
        "revoked",
        "refunded",
        "device_not_activated",
    };

    /// <summary>
    /// Stops the timer and, when owned, the API client; repeated calls return early.
    /// </summary>
    public void Dispose()
    {
        // _netGate is left alive on purpose: a background refresh may still be unwinding, and a
        // late Release() on a disposed SemaphoreSlim would throw inside its finally block.
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }

        // Done after leaving the lock, and only for a client this instance created.
        if (_ownsApi && _api is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }

    /// <summary>
    /// Result of EvaluateTrialLocked; State is none, ended, active or provisional, and EndsUtc is
    /// null with no trial or after a detected rollback.
    /// </summary>
    private readonly record struct TrialEval(bool Active, string State, DateTime? EndsUtc);
}
