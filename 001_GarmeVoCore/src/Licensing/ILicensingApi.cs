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
}
