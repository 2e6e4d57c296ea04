/*
 * Holds this machine's premium licence state and keeps it current. The constructor loads the
 * stored licence record and checks its signed entitlement against the trusted public keys.
 * Activation, refresh and device management call ILicensingApi one at a time behind _netGate, then
 * update the record under _lock and persist it through LicenceVault. Status is never cached:
 * EvaluateLocked and BuildStatusLocked rebuild it from the record and the verified payload on each
 * query, and StatusChanged announces changes. A timer started once by StartBackgroundRefresh runs
 * BackgroundTickAsync, and ShouldRefreshLocked decides whether a refresh is due.
 */
using System.Security.Cryptography;
using System.Text.Json;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Runs Telsavo's online licensing on this PC: activates the purchased key, re-checks it
/// softly, and turns Premium on or off.
///
/// Free features are never gated; only premium features depend on the licence state.
///
/// Thread-safe: state is guarded by one lock, and the network calls run behind an
/// async gate.
/// </summary>
public sealed class LicensingService : IDisposable
{
    /// <summary>
    /// Public keys this build trusts, by key id. Add a new one here (keeping old ids
    /// so existing licences keep verifying) when the licensing server's key rotates.
    /// </summary>
    public static IReadOnlyDictionary<string, byte[]> EmbeddedTrustedKeys { get; } =
        new Dictionary<string, byte[]>(StringComparer.Ordinal)
        {
            [ProductionKeyId] = Convert.FromBase64String(ProductionPublicKeySpkiBase64),
        };

    /// <summary>
    /// Key id under which the embedded public key is registered in EmbeddedTrustedKeys. Being a
    /// const, it is usable in the static initializer above even though it is declared below it.
    /// </summary>
    public const string ProductionKeyId = "telsavo-lic-2026a";

    /// <summary>
    /// Base64 of the public key in SubjectPublicKeyInfo form; it is decoded once when
    /// EmbeddedTrustedKeys is initialised.
    /// </summary>
    public const string ProductionPublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE+K7PVCklaT6KFQv4Mb2cygYzYXjbMe4/lbZpjNboRySLg+JgNoPW77td4KdJcFUFZzkxEjhXCEt3iBUBEH6/Gw==";

    /// <summary>Hard device cap. Enforced by the server, repeated here for display.</summary>
    public const int DefaultMaxDevices = 3;

    /// <summary>
    /// Used as the Free status text and as the message when RefreshAsync finds no saved key.
    /// </summary>
    public const string FreeStatusMessage =
        "Telsavo Free: every maintenance tool is included.";

    /// <summary>
    /// Timer period only. ShouldRefreshLocked decides on each tick whether a refresh is due, so a
    /// due refresh runs at most about one period late.
    /// </summary>
    private static readonly TimeSpan BackgroundTick = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Interval after a successful check while the licence evaluates as active.
    /// </summary>
    private static readonly TimeSpan RefreshEveryOk = TimeSpan.FromHours(24);
    /// <summary>
    /// Interval while in grace or after the last attempt ended offline.
    /// </summary>
    private static readonly TimeSpan RefreshEveryOffline = TimeSpan.FromHours(1);
    /// <summary>
    /// Interval while the clock looks rolled back or the entitlement has expired, so a corrected
    /// clock or a renewal is picked up quickly.
    /// </summary>
    private static readonly TimeSpan RefreshEveryUnsure = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Minimum advance of real time before EvaluateLocked writes a new high-water mark to disk.
    /// </summary>
    private static readonly TimeSpan HighWaterPersistStep = TimeSpan.FromHours(1);

    /// <summary>Rejection codes that clear the entitlement immediately when seen on refresh.</summary>
    private static readonly HashSet<string> TerminalRejections = new(StringComparer.OrdinalIgnoreCase)
    {
        "invalid_key", "expired", "revoked", "refunded", "device_not_activated",
    };

    private readonly ActionLogService _log;
    private readonly string _licenceFilePath;
    private readonly IReadOnlyDictionary<string, byte[]> _trustedKeys;
    private readonly ILicensingApi _api;
    /// <summary>
    /// True only when the constructor created the API client itself; Dispose disposes only a client
    /// it owns, never an injected one.
    /// </summary>
    private readonly bool _ownsApi;
    /// <summary>
    /// Every time comparison in this class goes through this delegate, so tests can supply their
    /// own clock.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly string _deviceId;
    private readonly string _deviceName;
    private readonly string _appVersion;
    private readonly string _osBuild;

    /// <summary>
    /// Guards every mutable field below. It is never held across an await; methods copy what they
    /// need, release it, and re-check after the network call.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Allows one licensing network call at a time. SemaphoreSlim is not reentrant, so a method
    /// holding it must release it before calling another method that waits on it.
    /// </summary>
    private readonly SemaphoreSlim _netGate = new(1, 1);

    /// <summary>
    /// The persisted record; null means no licence is stored on this machine.
    /// </summary>
    private StoredLicenceV2? _blob;
    /// <summary>
    /// Verified payload of _blob.Entitlement, or null when there is no entitlement or it failed
    /// verification.
    /// </summary>
    private EntitlementPayload? _payload;
    /// <summary>
    /// Why _payload is null. None and Missing are read as Free; any other value is shown as an
    /// invalid saved licence.
    /// </summary>
    private EntitlementVerifyError _payloadError;
    /// <summary>
    /// Set by LicenceVault.Load; only changes the Free status message.
    /// </summary>
    private bool _legacyDetected;
    /// <summary>
    /// Null until the first announcement, so the first unforced announce always raises the event.
    /// </summary>
    private bool? _lastAnnouncedPremium;

    private Timer? _timer;
    private bool _backgroundStarted;
    private bool _disposed;
    /// <summary>
    /// An int so Interlocked.Exchange can use it as a flag; 1 while a background tick runs.
    /// </summary>
    private int _tickRunning;
    /// <summary>
    /// Set by the first background tick that decides to refresh; afterwards ShouldRefreshLocked
    /// falls back to interval rules.
    /// </summary>
    private bool _startupRefreshDone;

    public event Action<LicenceStatusInfo>? StatusChanged;

    public LicensingService(ActionLogService log, LicensingOptions? options = null)
    {
        options ??= new LicensingOptions();
        _log = log;

        // An empty or whitespace BaseDirectory option falls back to the log service's directory.
        var baseDir = string.IsNullOrWhiteSpace(options.BaseDirectory)
            ? log.BaseDirectory
            : options.BaseDirectory;
        // The directory must exist before device identity, API base-URI resolution and the licence
        // file use it.
        Directory.CreateDirectory(baseDir);
        _licenceFilePath = Path.Combine(baseDir, "licence.dpapi");

        _trustedKeys = options.TrustedKeys ?? EmbeddedTrustedKeys;
        _utcNow = options.UtcNow ?? (() => DateTime.UtcNow);
        // Unless supplied, the device id is resolved from the base directory, so the licence file
        // and this id come from the same location.
        _deviceId = string.IsNullOrWhiteSpace(options.DeviceId)
            ? DeviceIdentity.GetCurrentDeviceId(baseDir)
            : options.DeviceId;
        _deviceName = string.IsNullOrWhiteSpace(options.DeviceName)
            ? SafeMachineName()
            : options.DeviceName;
        _appVersion = string.IsNullOrWhiteSpace(options.AppVersion)
            ? Services.AppUpdaterService.GetRunningAssemblyVersion()
            : options.AppVersion;
        // Sent with activation and refresh calls.
        _osBuild = Environment.OSVersion.Version.ToString();

        // An injected client is used as-is and left for its owner to dispose.
        if (options.Api is not null)
        {
            _api = options.Api;
        }
        else
        {
            _api = new LicensingApiClient(LicensingApiClient.ResolveBaseUri(baseDir));
            _ownsApi = true;
        }

        // Runs last, once the trusted keys and device id are set, because verification depends on
        // them.
        LoadPersistedLicenceSafe();
    }

    /// <summary>This PC's identifier, the same one shown under "This PC" in the app.</summary>
    public string DeviceId => _deviceId;

    public string LicenceFilePath => _licenceFilePath;

    /// <summary>
    /// Whether Premium is active on this PC right now.
    /// </summary>
    public bool IsPremiumActive
    {
        get
        {
            lock (_lock)
            {
                // Evaluation may move the high-water mark and save the record, so even this read
                // runs under the lock and can touch the disk.
                return EvaluateLocked(out _).IsPremiumActive;
            }
        }
    }

    /// <summary>Retained alias for older callers; true when premium is active.</summary>
    public bool IsPro => IsPremiumActive;

    /// <summary>
    /// Whether a feature may run. Free features always may; premium features only
    /// while Premium is active.
    /// </summary>
    public bool IsFeatureAllowed(string featureKey)
    {
        // Keys that are not premium are allowed without looking at the licence at all.
        if (!PremiumFeatures.IsPremiumFeature(featureKey))
        {
            return true;
        }

        return IsPremiumActive;
    }

    public LicenceStatusInfo GetStatus()
    {
        lock (_lock)
        {
            // Each call builds a fresh snapshot; the returned object does not track later changes.
            return BuildStatusLocked();
        }
    }

    /// <summary>
    /// Activates a purchased licence key on this PC. On success Premium turns on now.
    /// The signed answer is verified locally before a single field of it is trusted.
    /// </summary>
    public async Task<LicenceActionResult> ActivateAsync(string? licenceKeyInput, CancellationToken ct = default)
    {
        // A null input becomes an empty string, which then goes through the same format checks.
        var input = (licenceKeyInput ?? string.Empty).Trim();
        // Recognises the old offline token so the user gets the legacy explanation rather than a
        // generic format error.
        if (input.StartsWith("HRPR1.", StringComparison.Ordinal))
        {
            return Fail("legacy_token",
                EntitlementService.DescribeError(EntitlementVerifyError.LegacyHrpr1));
        }
        if (input.StartsWith("HRPR2.", StringComparison.Ordinal))
        {
            return Fail("invalid_format", "Paste the licence key from your purchase email (it looks like HRP-XXXX-XXXX-XXXX-XXXX).");
        }
        // Checked locally before taking the network gate, so malformed input never waits on or
        // reaches the server.
        if (!LicenceKeyFormat.TryNormalize(input, out var key))
        {
            return Fail("invalid_format", "That does not look like a Telsavo licence key. It looks like HRP-XXXX-XXXX-XXXX-XXXX.");
        }

        // Every return inside the try, failures included, releases the gate through the finally
        // block.
        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var call = await _api.ActivateAsync(key, _deviceId, _deviceName, _appVersion, _osBuild, ct).ConfigureAwait(false);
            // Offline and Rejected results leave the stored licence exactly as it was.
            if (call.Kind == ApiOutcomeKind.Offline)
            {
                return Fail("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again. Free features keep working.");
            }
            if (call.Kind == ApiOutcomeKind.Rejected)
            {
                return Fail(call.ErrorCode, MessageForRejection(call.ErrorCode));
            }

            // A missing entitlement is passed to verification as an empty string instead of null.
            var token = call.Data?.Entitlement ?? string.Empty;
            if (!TryAcceptEntitlement(token, out var payload, out var reason))
            {
                _log.LogInfo("Licensing", "Activation returned an entitlement that failed local checks: " + reason);
                return Fail("bad_entitlement", "The licensing service answered, but Telsavo could not verify the licence it sent. Please try again later.");
            }

            // The same timestamp is used for activation, attempt, success and high-water time, so
            // the new record starts with one consistent moment.
            var now = _utcNow();
            lock (_lock)
            {
                // Replaces any previous record outright. The clock offset is server time minus
                // local time: server 12:00:30 against local 12:00:00 stores +30 seconds.
                _blob = new StoredLicenceV2
                {
                    LicenceKey = key,
                    Entitlement = token,
                    ActivatedAtUtc = now,
                    LastRefreshAttemptUtc = now,
                    LastRefreshSuccessUtc = now,
                    LastRefreshOutcome = RefreshOutcome.Ok,
                    HighWaterUtc = now,
                    ServerClockOffsetSeconds = (payload!.ServerTimeUtc - now).TotalSeconds,
                };
                _payload = payload;
                _payloadError = EntitlementVerifyError.None;
                _legacyDetected = false;
                // The in-memory state already holds the new licence at this point, so Premium is
                // active for this session even when the call reports a storage failure.
                if (!TrySaveLocked(out var saveError))
                {
                    return Fail("storage", "Premium was verified, but Telsavo could not save it on this PC: " + saveError);
                }
            }

            _log.LogInfo("Licensing", "Telsavo Premium activated on this PC (" + LicenceKeyFormat.Mask(key) + ").");
            // Forced, because a status message can change without the premium flag changing.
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
            _netGate.Release();
        }
    }

    /// <summary>
    /// Re-checks the current licence with the server. On success the stored
    /// entitlement is replaced. On a server outage the existing one is kept, so
    /// Premium keeps its offline grace. Only a decisive server rejection revokes.
    /// </summary>
    public async Task<LicenceActionResult> RefreshAsync(CancellationToken ct = default)
    {
        string key;
        // The key is copied under the lock, and the lock is released before the network await.
        lock (_lock)
        {
            if (_blob is null || string.IsNullOrEmpty(_blob.LicenceKey))
            {
                return new LicenceActionResult { Success = false, ErrorCode = "no_licence", Message = FreeStatusMessage, Status = BuildStatusLocked() };
            }
            key = _blob.LicenceKey;
        }

        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var call = await _api.RefreshAsync(key, _deviceId, _appVersion, _osBuild, ct).ConfigureAwait(false);
            var now = _utcNow();
            string? message;
            bool success = false;
            string errorCode = string.Empty;

            lock (_lock)
            {
                // The record may have been cleared or replaced while the call was in flight, so a
                // result for the old key is not applied.
                if (_blob is null || _blob.LicenceKey != key)
                {
                    return new LicenceActionResult { Success = false, ErrorCode = "changed", Message = "The licence changed while it was being checked.", Status = BuildStatusLocked() };
                }
                // Recorded for every outcome; ShouldRefreshLocked measures its intervals from this
                // time.
                _blob.LastRefreshAttemptUtc = now;

                switch (call.Kind)
                {
                    case ApiOutcomeKind.Success:
                        // A success whose entitlement fails local checks is handled like an
                        // outage: the old entitlement and its grace stay.
                        if (TryAcceptEntitlement(call.Data?.Entitlement, out var fresh, out _))
                        {
                            _blob.Entitlement = call.Data!.Entitlement!;
                            _blob.LastRefreshOutcome = RefreshOutcome.Ok;
                            _blob.LastRefreshSuccessUtc = now;
                            _blob.RejectionCode = null;
                            // A verified server answer resets the high-water mark to now and
                            // re-measures the clock offset.
                            _blob.HighWaterUtc = now;
                            _blob.ServerClockOffsetSeconds = (fresh!.ServerTimeUtc - now).TotalSeconds;
                            _payload = fresh;
                            _payloadError = EntitlementVerifyError.None;
                            success = true;
                            message = "Your licence was checked online.";
                        }
                        else
                        {
                            _blob.LastRefreshOutcome = RefreshOutcome.Offline;
                            errorCode = string.IsNullOrEmpty(call.ErrorCode) ? "bad_entitlement" : call.ErrorCode;
                            message = "Telsavo could not check your licence online. Premium keeps working offline for a limited time.";
                        }
                        break;

                    // Only codes in TerminalRejections land here. The code is stored lowercase so
                    // the "expired" and "device_not_activated" matches elsewhere work whatever
                    // case the server sends.
                    case ApiOutcomeKind.Rejected when TerminalRejections.Contains(call.ErrorCode):
                        _blob.LastRefreshOutcome = RefreshOutcome.Rejected;
                        _blob.RejectionCode = call.ErrorCode.ToLowerInvariant();
                        // An empty entitlement with Outcome Rejected is what ShouldRefreshLocked
                        // reads as a stored server verdict.
                        _blob.Entitlement = string.Empty;
                        _payload = null;
                        _payloadError = EntitlementVerifyError.Missing;
                        errorCode = call.ErrorCode;
                        message = MessageForRejection(call.ErrorCode);
                        break;

                    default:
                        // Network, timeout, garbled answer, or a soft rejection: the
                        // server is sure about neither the key nor this device, so no
                        // entitlement change is made and grace still applies.
                        _blob.LastRefreshOutcome = RefreshOutcome.Offline;
                        errorCode = string.IsNullOrEmpty(call.ErrorCode) ? "bad_entitlement" : call.ErrorCode;
                        message = "Telsavo could not check your licence online. Premium keeps working offline for a limited time.";
                        break;
                }

                // A failed save is logged inside TrySaveLocked; the in-memory change still stands
                // for this session.
                TrySaveLocked(out _);
            }

            AnnounceStatus(force: true);
            return new LicenceActionResult { Success = success, ErrorCode = errorCode, Message = message, Status = GetStatus() };
        }
        catch (Exception ex)
        {
            // A refresh must never throw into a foreground call.
            _log.LogError("Licensing.Refresh", ex);
            // GetStatus takes the lock on its own; no lock is held at this point.
            return new LicenceActionResult { Success = false, ErrorCode = "error", Message = "Telsavo could not check your licence right now.", Status = GetStatus() };
        }
        finally
        {
            _netGate.Release();
        }
    }

    /// <summary>
    /// Removes Premium from THIS PC only: frees one of its device slots on the
    /// server and turns Premium off here. Free features and local data are untouched.
    /// </summary>
    public async Task<LicenceActionResult> DeactivateThisDeviceAsync(CancellationToken ct = default)
    {
        // Defaults to Success, so with no saved key the local cleanup is reported as a plain
        // success.
        var call = ApiOutcomeKind.Success;
        string? key;
        lock (_lock) key = _blob?.LicenceKey;
        if (!string.IsNullOrEmpty(key))
        {
            await _netGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A thrown call is mapped to Offline, so the local removal below still happens.
                call = (await _api.DeactivateAsync(key, _deviceId, ct).ConfigureAwait(false)).Kind;
            }
            catch { call = ApiOutcomeKind.Offline; }
            finally { _netGate.Release(); }
        }

        // Local state is cleared whatever the server answered, including a rejection.
        lock (_lock)
        {
            _blob = null;
            _payload = null;
            _payloadError = EntitlementVerifyError.Missing;
            _legacyDetected = false;
            // Deleted inside the lock so a concurrent save cannot write the old record back
            // between clearing and deleting.
            LicenceVault.Delete(_licenceFilePath);
        }

        _log.LogInfo("Licensing", "Telsavo Premium removed from this PC (Free features and all data unchanged).");
        AnnounceStatus(force: true);

        // Only Offline changes the wording; a rejected deactivation is reported the same as an
        // accepted one.
        return new LicenceActionResult
        {
            Success = true,
            ErrorCode = call == ApiOutcomeKind.Offline ? "offline" : string.Empty,
            Message = call == ApiOutcomeKind.Offline
                ? "Premium was removed from this PC. Telsavo could not reach the licensing service, so this PC may still count towards your device limit until you remove it under Manage devices."
                : "Premium was removed from this PC. You can activate it on another PC now.",
            Status = GetStatus(),
        };
    }

    /// <summary>Lists the PCs registered to the licence (the saved one, or the key passed in).</summary>
    public async Task<LicenceDevicesResult> ListDevicesAsync(string? licenceKeyInput = null, CancellationToken ct = default)
    {
        // An explicit key takes priority; otherwise the saved key is used.
        if (!TryResolveKey(licenceKeyInput, out var key, out var failure))
        {
            return DevicesFail(failure.Code, failure.Message);
        }

        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var call = await _api.ListDevicesAsync(key, ct).ConfigureAwait(false);
            if (call.Kind == ApiOutcomeKind.Offline)
            {
                return DevicesFail("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again.");
            }
            if (call.Kind == ApiOutcomeKind.Rejected)
            {
                return DevicesFail(call.ErrorCode, MessageForRejection(call.ErrorCode));
            }

            // Server ids and this machine's id are compared in their short form, which is also the
            // form returned to callers.
            var myShort = DeviceIdentity.Short(_deviceId);
            // This PC first, then the rest by most recent LastSeenUtc.
            var devices = (call.Data?.Devices ?? new List<LicenceDeviceDto>())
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

            // A missing or non-positive limit from the server shows DefaultMaxDevices; a null Data
            // makes the lifted comparison false.
            return new LicenceDevicesResult
            {
                Success = true,
                MaxDevices = call.Data?.MaxDevices > 0 ? call.Data!.MaxDevices : DefaultMaxDevices,
                Devices = devices,
                Status = GetStatus(),
            };
        }
        finally
        {
            _netGate.Release();
        }
    }

    /// <summary>
    /// Removes one of the licence's PCs. Removing THIS PC with the saved key also
    /// turns Premium off here.
    /// </summary>
    public async Task<LicenceDevicesResult> DeactivateRemoteDeviceAsync(string shortDeviceId, string? licenceKeyInput = null, CancellationToken ct = default)
    {
        // Normalised to lowercase, and required to be 8 to 64 hex characters before anything else
        // happens.
        var target = (shortDeviceId ?? string.Empty).Trim().ToLowerInvariant();
        if (target.Length < 8 || target.Length > 64 || !target.All(Uri.IsHexDigit))
        {
            return DevicesFail("bad_request", "Choose a device from the list.");
        }
        if (!TryResolveKey(licenceKeyInput, out var key, out var failure))
        {
            return DevicesFail(failure.Code, failure.Message);
        }

        // Prefix match of the short id against the full id. With an explicit key this machine goes
        // through the remote path and its local state is left unchanged.
        if (_deviceId.StartsWith(target, StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(licenceKeyInput))
        {
            // Removing this PC is the same cleanup as removing it from Settings.
            var here = await DeactivateThisDeviceAsync(ct).ConfigureAwait(false);
            return new LicenceDevicesResult { Success = true, Message = here.Message, Status = here.Status };
        }

        // The gate covers only the removal call, because ListDevicesAsync below waits on the same
        // gate.
        await _netGate.WaitAsync(ct).ConfigureAwait(false);
        ApiCallResult<SimpleApiResponse> call;
        try
        {
            call = await _api.DeactivateDeviceAsync(key, target, ct).ConfigureAwait(false);
        }
        finally
        {
            _netGate.Release();
        }

        if (call.Kind == ApiOutcomeKind.Offline)
        {
            return DevicesFail("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again.");
        }
        if (call.Kind == ApiOutcomeKind.Rejected)
        {
            return DevicesFail(call.ErrorCode, MessageForRejection(call.ErrorCode));
        }

        // Runs after the gate is released. The removal is reported as successful whatever this
        // listing returns; its device list and limit are copied as they are.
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

    /// <summary>
    /// Starts the quiet background re-check. Cheap to call twice. Nothing is sent
    /// when there is no licence.
    /// </summary>
    public void StartBackgroundRefresh(TimeSpan? initialDelay = null)
    {
        lock (_lock)
        {
            // Makes repeated calls, and calls after Dispose, no-ops.
            if (_backgroundStarted || _disposed)
            {
                return;
            }
            _backgroundStarted = true;
            // The callback discards the task; BackgroundTickAsync catches its own exceptions. The
            // first tick comes after initialDelay (8 seconds by default), then every
            // BackgroundTick.
            _timer = new Timer(_ => _ = BackgroundTickAsync(), null, initialDelay ?? TimeSpan.FromSeconds(8), BackgroundTick);
        }
    }

    /// <summary>One background pass: re-check when due, then quietly announce a change.</summary>
    public async Task BackgroundTickAsync()
    {
        // Timer callbacks can overlap when a refresh takes longer than the period; the exchange
        // lets only one tick proceed and the others return at once.
        if (_disposed || Interlocked.Exchange(ref _tickRunning, 1) == 1)
        {
            return;
        }
        try
        {
            bool shouldRefresh;
            lock (_lock)
            {
                // Only the decision is made under the lock; the refresh itself runs outside it.
                shouldRefresh = ShouldRefreshLocked(_utcNow());
            }
            if (shouldRefresh)
            {
                // Set before the attempt, so a startup refresh that fails still counts as done.
                _startupRefreshDone = true;
                await RefreshAsync().ConfigureAwait(false);
            }
            // Unforced: the event fires only when the premium flag differs from the last one
            // announced, for example when grace runs out between checks.
            AnnounceStatus(force: false);
        }
        catch (Exception ex)
        {
            // The next tick must still be able to run.
            _log.LogError("Licensing.Background", ex);
        }
        finally
        {
            // Cleared in finally so one failing tick never blocks the later ones.
            Interlocked.Exchange(ref _tickRunning, 0);
        }
    }

    private bool ShouldRefreshLocked(DateTime now)
    {
        // With no saved key nothing is ever sent.
        if (_blob is null || string.IsNullOrEmpty(_blob.LicenceKey))
        {
            return false;
        }
        // Applies only after a terminal rejection, which both sets Rejected and clears the
        // entitlement.
        if (_blob.LastRefreshOutcome == RefreshOutcome.Rejected && string.IsNullOrEmpty(_blob.Entitlement))
        {
            // A stored server verdict. Ask once at startup in case a purchase made it
            // wrong; after that a rejected key is never re-checked in the background.
            return !_startupRefreshDone;
        }

        // Any saved licence is checked once after start, whatever the stored timestamps say.
        if (!_startupRefreshDone)
        {
            return true; // The startup check itself may be offline.
        }

        var evaluation = EvaluateLocked(out _);
        // A record never attempted counts as attempted at DateTime.MinValue, so it is due at once.
        var lastAttempt = _blob.LastRefreshAttemptUtc ?? DateTime.MinValue;
        // First match wins. Example: state Active with last outcome Offline gives one hour; Active
        // with Ok gives 24 hours.
        TimeSpan due = evaluation.State == LicenceState.ClockRollback ? RefreshEveryUnsure
                     : evaluation.State == LicenceState.Expired ? RefreshEveryUnsure
                     : evaluation.State == LicenceState.Grace ? RefreshEveryOffline
                     : _blob.LastRefreshOutcome == RefreshOutcome.Offline ? RefreshEveryOffline
                     : RefreshEveryOk;
        // A current time earlier than the last attempt means the clock went back, and that also
        // triggers a check.
        return (now - lastAttempt) >= due || now < lastAttempt;
    }

    /// <summary>Raises <see cref="StatusChanged"/> only when Premium actually flips, unless forced.</summary>
    private void AnnounceStatus(bool force)
    {
        // The status is built and compared under the lock, and the handlers run after it is
        // released.
        LicenceStatusInfo status;
        lock (_lock)
        {
            status = BuildStatusLocked();
            // Updating _lastAnnouncedPremium in the same locked step keeps two concurrent callers
            // from both announcing the same flip.
            if (!force && _lastAnnouncedPremium == status.IsPremium)
            {
                return;
            }
            _lastAnnouncedPremium = status.IsPremium;
        }

        try
        {
            // A handler that throws is logged and does not fail the licensing operation that
            // announced it.
            StatusChanged?.Invoke(status);
        }
        catch (Exception ex)
        {
            _log.LogError("Licensing.StatusChanged", ex);
        }
    }

    /// <summary>
    /// Used for both activation and refresh; payload is non-null only when this returns true.
    /// </summary>
    private bool TryAcceptEntitlement(string? token, out EntitlementPayload? payload, out string reason)
    {
        reason = string.Empty;
        // Signature and format checks against the trusted keys come before any payload field is
        // read.
        if (!EntitlementService.TryVerify(token, _trustedKeys, out payload, out var error))
        {
            reason = EntitlementService.DescribeError(error);
            return false;
        }
        // The server never signs another PC's id into ours, but verify anyway.
        if (!string.Equals(payload!.DeviceId, _deviceId, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Entitlement is bound to another device.";
            payload = null;
            return false;
        }
        return true;
    }

    private EntitlementEvaluation EvaluateLocked(out bool hasEntitlement)
    {
        hasEntitlement = false;
        // Without a record the state is Free and hasEntitlement stays false.
        if (_blob is null)
        {
            return new EntitlementEvaluation { State = LicenceState.Free };
        }

        // No usable entitlement. A stored "expired" code gives Expired, any other stored code
        // gives Revoked, and with no code the verify error decides: None or Missing mean Free,
        // anything else means Invalid.
        if (string.IsNullOrEmpty(_blob.Entitlement) || _payload is null)
        {
            return new EntitlementEvaluation
            {
                State = _blob.RejectionCode switch
                {
                    "expired" => LicenceState.Expired,
                    null or "" => _payloadError == EntitlementVerifyError.None || _payloadError == EntitlementVerifyError.Missing
                                ? LicenceState.Free
                                : LicenceState.Invalid,
                    _ => LicenceState.Revoked,
                },
            };
        }

        // From here on the verified payload decides, with this record's high-water mark, clock
        // offset and last outcome passed in.
        hasEntitlement = true;
        var now = _utcNow();
        var evaluation = EntitlementEvaluator.Evaluate(
            _payload,
            _deviceId,
            now,
            _blob.HighWaterUtc,
            TimeSpan.FromSeconds(_blob.ServerClockOffsetSeconds),
            _blob.LastRefreshOutcome);

        // Catch up recorded time only once real time has clearly passed it, so normal
        // saves do not rewrite the vault; a rollback never moves the mark.
        if (evaluation.State != LicenceState.ClockRollback
            && now - _blob.HighWaterUtc >= HighWaterPersistStep)
        {
            _blob.HighWaterUtc = now;
            TrySaveLocked(out _);
        }

        return evaluation;
    }

    private LicenceStatusInfo BuildStatusLocked()
    {
        // Evaluated once, so the state, the premium flag and the dates in the snapshot all come
        // from the same evaluation.
        var evaluation = EvaluateLocked(out var hasEntitlement);
        var isPremium = evaluation.IsPremiumActive;

        // These lowercase strings are the state values callers receive.
        string state = evaluation.State switch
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

        // Revoked is split by stored code so a removed device gets the re-enter-key wording.
        string message = evaluation.State switch
        {
            LicenceState.Active => "Telsavo Premium is active on this PC.",
            LicenceState.Grace => "Telsavo could not check your licence online. Premium keeps working offline until the date shown.",
            LicenceState.Expired => "Your Premium period has ended. Renew your subscription, then choose Check now. Free features keep working.",
            LicenceState.ClockRollback => "Your PC's date and time look wrong (earlier than before). Correct them and connect to the internet so Telsavo can check your licence.",
            LicenceState.DeviceMismatch => "This licence belongs to another PC. Enter your licence key again to use Premium on this PC.",
            LicenceState.Revoked => _blob?.RejectionCode == "device_not_activated"
                         ? "This PC was removed from your licence. Enter your licence key again to use Premium here."
                         : "This licence key is no longer active. Free features keep working.",
            LicenceState.Invalid => "The licence saved on this PC could not be verified. Enter your licence key again.",
            _ => _legacyDetected
                 ? "Your previous Telsavo Pro offline token is no longer used. Telsavo Premium is activated with a licence key."
                 : FreeStatusMessage,
        };

        // Plan, billing and dates are filled only while premium; billing falls back to "annual"
        // when the payload has none.
        return new LicenceStatusInfo
        {
            Edition = isPremium ? "Premium" : "Free",
            IsPremium = isPremium,
            Plan = isPremium ? "premium" : "free",
            Billing = isPremium ? (_payload?.Billing ?? "annual") : string.Empty,
            State = state,
            InGrace = evaluation.State == LicenceState.Grace,
            ValidUntilUtc = isPremium ? evaluation.ValidUntilUtc : null,
            GraceEndsUtc = isPremium ? evaluation.GraceEndsUtc : null,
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
            UnlockedProFeatures = isPremium ? PremiumFeatures.All.ToList() : new List<string>(),
        };
    }

    private void LoadPersistedLicenceSafe()
    {
        lock (_lock)
        {
            try
            {
                // Verification runs here with the keys resolved in the constructor; on success the
                // loaded record is used as it is.
                _blob = LicenceVault.Load(_licenceFilePath, out _legacyDetected);
                _payload = null;
                _payloadError = EntitlementVerifyError.Missing;
                // A record without an entitlement keeps _payloadError at Missing, which reads as
                // Free or as a stored rejection.
                if (_blob is not null && !string.IsNullOrEmpty(_blob.Entitlement))
                {
                    if (EntitlementService.TryVerify(_blob.Entitlement, _trustedKeys, out var payload, out var error))
                    {
                        _payload = payload;
                        _payloadError = EntitlementVerifyError.None;
                    }
                    else
                    {
                        // The record is kept but _payload stays null, so EvaluateLocked reports
                        // Invalid unless a rejection code was stored.
                        _payloadError = error;
                        _log.LogInfo("Licensing", "Stored entitlement rejected: " + EntitlementService.DescribeError(error));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any load failure leaves this PC without a licence so construction can finish.
                _log.LogError("Licensing.Load", ex);
                _blob = null;
                _payload = null;
            }
        }
    }

    private bool TrySaveLocked(out string? error)
    {
        error = string.Empty;
        // Returns false without an error text when there is nothing to save.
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
            // Only the exception message is returned, for the user-facing activation failure.
            error = ex.Message;
            return false;
        }
    }

    private bool TryResolveKey(string? input, out string key, out (string Code, string Message) failure)
    {
        failure = (string.Empty, string.Empty);
        // Whitespace-only input is treated as no input and falls back to the saved key.
        if (!string.IsNullOrWhiteSpace(input))
        {
            if (LicenceKeyFormat.TryNormalize(input!, out key))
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
        // Neither a usable input nor a saved key.
        failure = ("no_licence", "Enter your licence key first.");
        return false;
    }

    /// <summary>Customer-facing wording for a rejection code the server may send.</summary>
    public static string MessageForRejection(string? code)
    {
        // Matching is case-insensitive; null and unknown codes get the generic retry message.
        return (code ?? string.Empty).ToLowerInvariant() switch
        {
            "invalid_key" => "This licence key was not recognised. Check it against your purchase email.",
            "device_limit" => "This licence is already active on the maximum number of PCs. Remove a PC under Manage devices, then try again.",
            "expired" => "This Premium subscription has ended. Renew it to use Premium again. Free features keep working.",
            "revoked" or "refunded" => "This licence key is no longer active. Contact support if you think this is a mistake.",
            "device_not_activated" => "This PC is not activated for this licence. Enter your licence key again.",
            "not_found" => "That device is not part of this licence.",
            _ => "The licensing service could not complete the request. Please try again later.",
        };
    }

    private LicenceActionResult Fail(string errorCode, string message)
    {
        // Every failure result carries a current status snapshot taken through GetStatus.
        return new LicenceActionResult { Success = false, ErrorCode = errorCode, Message = message, Status = GetStatus() };
    }

    private LicenceDevicesResult DevicesFail(string errorCode, string message)
    {
        return new LicenceDevicesResult { Success = false, ErrorCode = errorCode, Message = message, Status = GetStatus() };
    }

    /// <summary>Shows part of an id in status text without exposing the whole thing.</summary>
    private static string MaskId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }
        // Example: a ten-character id "ABCDEFGHIJ" becomes "ABCD****GHIJ"; eight characters or
        // fewer become "****".
        return id.Length > 8
            ? id[..4] + "****" + id[^4..]
            : "****";
    }

    private static string SafeMachineName()
    {
        try
        {
            // Falls back to a fixed name if reading the machine name throws.
            return Environment.MachineName;
        }
        catch
        {
            return "This PC";
        }
    }

    public void Dispose()
    {
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            // Set under the lock, so a later StartBackgroundRefresh sees it and does nothing.
            _disposed = true;
            _timer?.Dispose();
            _timer = null;
        }
        // Done outside the lock; only a client this service created is disposed.
        if (_ownsApi && _api is IDisposable disposable)
        {
            disposable.Dispose();
        }
    }
}
