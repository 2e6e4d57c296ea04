namespace GarmeVo.Core.Licensing;

/// <summary>Online licence calls. Auth is the key itself — there are no tokens to refresh or revoke.</summary>
public interface ILicensingApi
{
    /// <summary>
    /// Only activation sends a device name. Refresh identifies the device by id alone.
    /// </summary>
    Task<ApiCallResult<EntitlementResponse>> ActivateAsync(
        string licenceKey, string deviceId, string deviceName, string appVersion, string osBuild,
        CancellationToken ct = default);

    Task<ApiCallResult<EntitlementResponse>> RefreshAsync(
        string licenceKey, string deviceId, string appVersion, string osBuild,
        CancellationToken ct = default);

    Task<ApiCallResult<SimpleApiResponse>> DeactivateAsync(
        string licenceKey, string deviceId, CancellationToken ct = default);

    Task<ApiCallResult<DevicesResponse>> ListDevicesAsync(
        string licenceKey, CancellationToken ct = default);

    /// <summary>
    /// Takes a short device id, whereas DeactivateAsync takes the full deviceId. One cannot be
    /// passed for the other.
    /// </summary>
    Task<ApiCallResult<SimpleApiResponse>> DeactivateDeviceAsync(
        string licenceKey, string shortDeviceId, CancellationToken ct = default);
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
