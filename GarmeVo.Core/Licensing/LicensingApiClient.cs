/*
 * Sends licensing requests as JSON POSTs over HTTPS and turns each reply into an ApiCallResult
 * tagged Success, Rejected or Offline. Each public operation on LicensingApiClient builds an
 * anonymous body and hands it to PostAsync. PostAsync serializes the body with camelCase names and
 * reads at most 64 KB of the reply through ReadBoundedAsync. A 2xx reply with a parseable body is
 * Success; transport errors, timeouts, oversized or unparseable replies and 5xx/408/429 are
 * Offline; any other status is Rejected with the server's code from ParseError. The DTO classes
 * are the shapes those replies deserialize into, and Dispose releases the client's HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Outcome of one licensing API call. Transport and 5xx failures are never rejections - they are
/// represented as <see cref="ApiOutcomeKind.Offline"/>. HTTP 429 is deliberately not a rejection.
/// </summary>
public sealed class ApiCallResult<T> where T : class
{
    public ApiOutcomeKind Kind { get; init; }
    public string ErrorCode { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    /// <summary>
    /// Set only on Success; Offline and Rejected results leave it null.
    /// </summary>
    public T? Data { get; init; }
    /// <summary>
    /// Null when no response arrived at all, such as a connection failure or timeout before the
    /// headers.
    /// </summary>
    public int? HttpStatus { get; init; }

    public static ApiCallResult<T> Offline(string code, string message, int? status = null)
        => new() { Kind = ApiOutcomeKind.Offline, ErrorCode = code, Message = message, HttpStatus = status };
}

/// <summary>
/// Reply body of activate, refresh and trial, read case-insensitively, so a JSON "entitlement"
/// field fills Entitlement.
/// </summary>
public sealed class EntitlementResponse
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string Entitlement { get; set; } = string.Empty;
}

public sealed class SimpleApiResponse
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
}

public sealed class LicenceDeviceDto
{
    public string DeviceId { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DateTime? LastSeenUtc { get; set; }
    public DateTime? ActivatedUtc { get; set; }
}

public sealed class DevicesResponse
{
    public bool Ok { get; set; }
    public int MaxDevices { get; set; }
    /// <summary>
    /// Starts as an empty list, so a reply without "devices" leaves it empty rather than null.
    /// </summary>
    public List<LicenceDeviceDto> Devices { get; set; } = new();
}

/// <summary>
/// HTTP/JSON client for the licensing service API.
/// Pure HTTP/JSON; never touches the local store or panel logic.
/// </summary>
public sealed class LicensingApiClient : ILicensingApi, IDisposable
{
    /// <summary>
    /// Production endpoint. A plain http:// base URL is a configuration error (the constructor
    /// rejects it), since the licence key travels in the request body.
    /// </summary>
    public const string ProductionBaseUrl = "https://licence-api.example";

    /// <summary>Hard watchdog applied to every request; a hung TCP connection is an offline event.</summary>
    public static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Bounded read: a hostile server/proxy must not stream us into memory exhaustion.</summary>
    private const int MaxResponseBytes = 64 * 1024;

    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    /// <summary>
    /// Shared by request and reply. CamelCase names the outgoing anonymous members, such as
    /// deviceId. Case-insensitive matching lets replies bind whatever casing the server uses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public LicensingApiClient(Uri? baseUri = null, HttpMessageHandler? handler = null)
    {
        _baseUri = baseUri ?? new Uri(ProductionBaseUrl);
        // Checked before the HttpClient is built, so a rejected address never allocates one.
        if (!IsAllowedBaseUri(_baseUri))
        {
            throw new ArgumentException(
                "The licensing service address must use https://.",
                nameof(baseUri));
        }

        // An injected handler is not disposed with the client, so the caller who passed it keeps
        // ownership. Without a handler, the HttpClient creates and owns its own.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // The 15-second limit applies to every send. When it trips, SendAsync throws a
        // TaskCanceledException, which PostAsync reports as Offline.
        _http.Timeout = RequestTimeout;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Telsavo-Licensing/2");
    }

    /// <summary>Base URL in use (production, or the one passed to the constructor).</summary>
    public Uri BaseUri => _baseUri;

    /// <summary>https is mandatory; cleartext would leak the licence key.</summary>
    public static bool IsAllowedBaseUri(Uri uri) =>
        uri.IsAbsoluteUri &&
        uri.Scheme == Uri.UriSchemeHttps &&
        !string.IsNullOrEmpty(uri.Host);

    /// <summary>
    /// Resolves the base URL in use. Always the production endpoint; <paramref name="dataDirectory"/>
    /// is not consulted.
    /// </summary>
    public static Uri ResolveBaseUri(string? dataDirectory)
    {
        // The argument is ignored, so every caller of this method gets the same address.
        return new Uri(ProductionBaseUrl);
    }

    /// <inheritdoc />
    public Task<ApiCallResult<EntitlementResponse>> ActivateAsync(
        string licenceKey, string deviceId, string deviceName, string appVersion, string osBuild,
        CancellationToken ct = default)
        => PostAsync<EntitlementResponse>("/v1/activate", new
        {
            licenceKey, deviceId, deviceName, appVersion, osBuild
        }, ct);

    /// <inheritdoc />
    public Task<ApiCallResult<EntitlementResponse>> RefreshAsync(
        string licenceKey, string deviceId, string appVersion, string osBuild, CancellationToken ct = default)
        => PostAsync<EntitlementResponse>("/v1/refresh", new
        {
            licenceKey, deviceId, appVersion, osBuild
        }, ct);

    /// <inheritdoc />
    public Task<ApiCallResult<SimpleApiResponse>> DeactivateAsync(
        string licenceKey, string deviceId, CancellationToken ct = default)
        => PostAsync<SimpleApiResponse>("/v1/deactivate", new { licenceKey, deviceId }, ct);

    /// <inheritdoc />
    public Task<ApiCallResult<DevicesResponse>> ListDevicesAsync(
        string licenceKey, CancellationToken ct = default)
        => PostAsync<DevicesResponse>("/v1/devices", new { licenceKey }, ct);

    /// <inheritdoc />
    public Task<ApiCallResult<SimpleApiResponse>> DeactivateDeviceAsync(
        string licenceKey, string shortDeviceId, CancellationToken ct = default)
        => PostAsync<SimpleApiResponse>("/v1/devices/deactivate", new { licenceKey, deviceId = shortDeviceId }, ct);

    /// <inheritdoc />
    public Task<ApiCallResult<EntitlementResponse>> StartTrialAsync(
        string deviceId, string appVersion, string osBuild, double elapsedSeconds, CancellationToken ct = default)
        => PostAsync<EntitlementResponse>("/v1/trial", new
        {
            deviceId, appVersion, osBuild, elapsedSeconds
        }, ct);

    private async Task<ApiCallResult<T>> PostAsync<T>(string path, object body, CancellationToken ct)
        where T : class
    {
        HttpResponseMessage resp;
        try
        {
            // Each path starts with '/', so it resolves from the host root. Any path segment on
            // the base URI is replaced, not extended.
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(BaseUri, path));
            req.Content = new StringContent(JsonSerializer.Serialize(body, JsonOpts), Encoding.UTF8, "application/json");
            // ResponseHeadersRead returns as soon as the headers arrive, leaving the body on the
            // stream for the size-limited read below.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // Caller cancellation lands here too, so a cancelled call reports Offline rather than
            // throwing.
            return ApiCallResult<T>.Offline("offline", "Telsavo could not reach the licensing service. Check your internet connection and try again.");
        }

        using (resp)
        {
            string text;
            try
            {
                var bytes = await ReadBoundedAsync(resp.Content, ct).ConfigureAwait(false);
                text = bytes is null ? string.Empty : Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                // Covers a read error, a cancellation mid-body and a reply over 64 KB. The status
                // is kept even though the body is discarded.
                return ApiCallResult<T>.Offline("offline", "The licensing service did not answer in time.", (int)resp.StatusCode);
            }

            var status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    // An empty body throws and a literal JSON null yields null. Either way the
                    // call falls to bad_response below.
                    var data = JsonSerializer.Deserialize<T>(text, JsonOpts);
                    if (data is not null)
                    {
                        return new ApiCallResult<T> { Kind = ApiOutcomeKind.Success, Data = data, HttpStatus = status };
                    }
                }
                catch
                {
                    // Fall through to generic offline below.
                }

                return ApiCallResult<T>.Offline("bad_response", "The licensing service sent an unexpected answer.", status);
            }

            // 5xx / 429 / request-timeout are transient service conditions, not rejections.
            if (status >= 500 || status is 429 or 408)
            {
                // 408 is reported as server_error. Only 429 gets the distinct rate_limited code.
                return ApiCallResult<T>.Offline(
                    status == 429 ? "rate_limited" : "server_error",
                    "The licensing service is busy. Telsavo will try again later.",
                    status);
            }

            // Every remaining status, such as 400, 403 or 404, is a refusal. For example, a 403
            // with {"error":"device_suspended"} becomes Rejected device_suspended, and an HTML 404
            // page becomes Rejected bad_request with an empty message.
            var (code, message) = ParseError(text);
            return new ApiCallResult<T>
            {
                Kind = ApiOutcomeKind.Rejected,
                ErrorCode = string.IsNullOrWhiteSpace(code) ? "bad_request" : code!,
                Message = message ?? string.Empty,
                HttpStatus = status
            };
        }
    }

    /// <summary>
    /// Reads the response body without ever buffering more than 64 KB: a streamed overflow is refused.
    /// </summary>
    private static async Task<byte[]?> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        // Disposing the stream here still leaves resp to be disposed by the caller's using block.
        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new System.IO.MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before each chunk is copied in. A body of exactly 65,536 bytes
            // passes, while one more byte throws before it is stored.
            if (ms.Length + read > MaxResponseBytes)
            {
                throw new InvalidDataException("Response too large.");
            }

            ms.Write(buffer, 0, read);
        }

        // The loop ends when ReadAsync returns 0 at end of stream. A zero-length body therefore
        // yields an empty array.
        return ms.ToArray();
    }

    private static (string? Code, string? Message) ParseError(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            // A non-string "error" value, such as a number, counts as absent and later becomes
            // bad_request.
            var code = root.TryGetProperty("error", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
            var msg = root.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
            return (code, msg);
        }
        catch
        {
            // Also reached when the root is not an object, because TryGetProperty throws on arrays
            // and scalars.
            return (null, null);
        }
    }

    public void Dispose() => _http.Dispose();
}
