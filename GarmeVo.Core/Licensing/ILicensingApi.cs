using System.Threading;
using System.Threading.Tasks;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// HTTP transport to the licensing service API. Implementations must be safe to fake for tests and
/// must classify failures by <c>ApiCallResult{T}.Kind</c> (Offline vs Rejected) only - never by
/// guessing from the payload.
/// </summary>
public interface ILicensingApi
{
    /// <summary>
    /// The shown client reports transport failures, timeouts and cancellation as Offline results
    /// instead of throwing.
    /// </summary>
    Task<ApiCallResult<EntitlementResponse>> ActivateAsync(
        string licenceKey, string deviceId, string deviceName, string appVersion, string osBuild,
        CancellationToken ct = default);

    Task<ApiCallResult<EntitlementResponse>> RefreshAsync(
        string licenceKey, string deviceId, string appVersion, string osBuild, CancellationToken ct = default);

    Task<ApiCallResult<SimpleApiResponse>> DeactivateAsync(
        string licenceKey, string deviceId, CancellationToken ct = default);

    Task<ApiCallResult<DevicesResponse>> ListDevicesAsync(string licenceKey, CancellationToken ct = default);

    /// <summary>
    /// Unlike DeactivateAsync, this takes a short device ID, which the client sends in the same
    /// deviceId field.
    /// </summary>
    Task<ApiCallResult<SimpleApiResponse>> DeactivateDeviceAsync(
        string licenceKey, string shortDeviceId, CancellationToken ct = default);

    /// <summary>
    /// Asks the service to confirm this PC's trial; answers a trial entitlement, or Rejected
    /// <c>trial_used</c> when this PC has had one.
    /// </summary>
    Task<ApiCallResult<EntitlementResponse>> StartTrialAsync(
        string deviceId, string appVersion, string osBuild, double elapsedSeconds, CancellationToken ct = default);
}

public enum ApiOutcomeKind
{
    /// <summary>
    /// Rejected and Offline are separate so a caller can tell a refusal from having no answer.
    /// </summary>
    Success,
    /// <summary>The server answered and refused (expired, invalid, suspended, device limit…).</summary>
    Rejected,
    /// <summary>No answer: no network, gateway failed, timed out, or the response did not parse.</summary>
    Offline
}
