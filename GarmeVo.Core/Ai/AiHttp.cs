using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace GarmeVo.Core.Ai;

/// <summary>
/// Safety rails for the provider calls: HTTPS-only destinations, no automatic
/// redirects, a request timeout, a hard cap on the response size, and stable
/// error codes with plain-English messages.
/// </summary>
public static class AiHttp
{
    /// <summary>Largest accepted provider response (defensive against runaway bodies).</summary>
    public const int MaxResponseBytes = 1 * 1024 * 1024;

    /// <summary>Longest accepted assistant reply.</summary>
    public const int MaxReplyChars = 12000;

    /// <summary>
    /// Redirects are not followed, so the Authorization header cannot be replayed to another host.
    /// Any 3xx reply reaches MapStatus as an error. The 10 s connect timeout is separate from the
    /// whole-call timeout given to SendJsonAsync.
    /// </summary>
    public static HttpMessageHandler CreateDefaultHandler() => new SocketsHttpHandler
    {
        AllowAutoRedirect = false, // a redirect could strip or reroute the API key
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10)
    };

    /// <summary>Loopback hosts only: "localhost" or a literal loopback address (no DNS lookup).</summary>
    public static bool IsLoopbackHost(string? host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return false;
        // Uri.Host gives IPv6 literals in brackets, so "[::1]" must become "::1" before parsing.
        var h = host.Trim('[', ']');
        if (h.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        return IPAddress.TryParse(h, out var ip) && IPAddress.IsLoopback(ip);
    }

    public static bool IsLoopbackUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) && IsLoopbackHost(u.Host);

    /// <summary>
    /// Validates a user-supplied base address and returns it trimmed and without
    /// a trailing slash. Rules: only <c>https://</c> (except loopback hosts, where
    /// <c>http://</c> is allowed because the provider runs on this PC); embedded
    /// user info, query/fragment and whitespace anywhere are rejected.
    /// </summary>
    public static string ValidateBaseUrl(string? url, bool loopbackOnly = false)
    {
        // This check runs on the raw text because Uri parsing can escape or drop whitespace. An
        // address over 300 characters is refused.
        var trimmed = (url ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed.Length > 300 || trimmed.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            throw new AiProviderException("invalid_url", "Enter a valid address, for example https://api.example.com/v1.");
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host))
            throw new AiProviderException("invalid_url", "Enter a valid address, for example https://api.example.com/v1.");
        // GetLeftPart below would silently drop a query or fragment. Rejecting them keeps the
        // stored address equal to what the user typed.
        if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            throw new AiProviderException("invalid_url", "The address must not contain a user name, password, query or fragment.");

        var local = IsLoopbackHost(uri.Host);
        if (loopbackOnly && !local)
            throw new AiProviderException("invalid_url", "A local model must run on this PC (127.0.0.1 or localhost).");
        // https is allowed for any host and http only for loopback. Every other scheme (ftp, file,
        // …) is refused.
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && local))
            throw new AiProviderException("invalid_url", "Only secure https:// addresses are allowed (http:// is allowed only for this PC).");

        return uri.GetLeftPart(UriPartial.Path).TrimEnd('/');
    }

    public static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");

    /// <summary>
    /// Sends a JSON request with the standard timeout/cap/error mapping and
    /// returns the parsed response. The caller owns the returned document.
    /// Secrets passed in are scrubbed from any provider error text.
    /// </summary>
    public static async Task<JsonDocument> SendJsonAsync(
        HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct, params string[] secrets)
    {
        // One linked token covers both the send and the body read, so the timeout bounds the whole
        // call. Cancelling the caller's ct still works.
        using var timeoutCts = new CancellationTokenSource(timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
        // These headers are added to the caller's request object.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.UserAgent.ParseAdd("Telsavo-AI-Port/1.0");

        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead stops HttpClient from buffering the body, so the size cap in
            // ReadCappedAsync is the only limit on it.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The caller's own cancellation propagates unchanged. The filter on ct separates it
            // from a timeout.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation (our timeout or HttpClient.Timeout) becomes the stable
            // "timeout" code.
            throw Timeout(timeout);
        }
        catch (HttpRequestException)
        {
            // DNS, refused connection and TLS failures land here. The exception text is not shown
            // to the user.
            throw new AiProviderException("unreachable", "Telsavo could not reach the AI provider. Check the address and your internet connection.");
        }

        using (response)
        {
            byte[] body;
            try
            {
                // The same cap and timeout also apply to error bodies.
                body = await ReadCappedAsync(response.Content, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw Timeout(timeout);
            }

            // An error body is parsed only for a short scrubbed message, then mapped by status.
            if (!response.IsSuccessStatusCode)
                throw MapStatus(response.StatusCode, ExtractProviderMessage(body, secrets));

            try
            {
                return JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                throw new AiProviderException("provider_error", "The AI provider sent a reply Telsavo could not read.");
            }
        }
    }

    /// <summary>
    /// The cast truncates: 90.7 s shows as "90 seconds".
    /// </summary>
    private static AiProviderException Timeout(TimeSpan t) =>
        new("timeout", $"The AI provider did not answer within {(int)t.TotalSeconds} seconds. Try again, or choose a smaller or faster model.");

    /// <summary>Reads the body but refuses anything beyond <see cref="MaxResponseBytes"/>.</summary>
    private static async Task<byte[]> ReadCappedAsync(HttpContent content, CancellationToken ct)
    {
        // A declared oversize length is refused early. The loop still enforces the cap for chunked
        // or undeclared bodies, counting bytes after decompression.
        if (content.Headers.ContentLength is > MaxResponseBytes)
            throw new AiProviderException("provider_error", "The AI provider's reply was too large.");

        await using var stream = await content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var ms = new MemoryStream();
        var buffer = new byte[16384];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            // The check runs before writing, so exactly 1,048,576 bytes is accepted and one more
            // is refused.
            if (ms.Length + read > MaxResponseBytes)
                throw new AiProviderException("provider_error", "The AI provider's reply was too large.");
            ms.Write(buffer, 0, read);
        }
        return ms.ToArray();
    }

    private static AiProviderException MapStatus(HttpStatusCode code, string? detail)
    {
        var suffix = string.IsNullOrWhiteSpace(detail) ? string.Empty : " (" + detail + ")";
        // Arms are tested in order: specific codes first, then ≥ 500, then 3xx. 408 and 3xx omit
        // the provider detail.
        return (int)code switch
        {
            401 or 403 => new AiProviderException("unauthorised", "The AI provider refused the API key. Check the key in Providers." + suffix),
            404 => new AiProviderException("not_found", "The AI provider could not find that model or address. Check the model name and address." + suffix),
            429 => new AiProviderException("rate_limited", "The AI provider is busy or your plan's limit was reached. Wait a moment and try again." + suffix),
            408 => new AiProviderException("timeout", "The AI provider timed out. Try again."),
            >= 500 => new AiProviderException("provider_error", "The AI provider had a problem. Try again later." + suffix),
            _ when (int)code is >= 300 and < 400 => new AiProviderException("provider_error", "The AI provider tried to redirect the request. Telsavo does not follow redirects; check the address."),
            _ => new AiProviderException("provider_error", $"The AI provider rejected the request (HTTP {(int)code})." + suffix)
        };
    }

    /// <summary>Pulls a short, scrubbed error message out of common JSON error shapes.</summary>
    internal static string? ExtractProviderMessage(byte[] body, string[] secrets)
    {
        if (body.Length == 0)
            return null;
        string? message = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // Shapes tried: {"error":"…"}, {"error":{"message":"…"}}, then a top-level
                // {"message":"…"}.
                if (root.TryGetProperty("error", out var err))
                {
                    if (err.ValueKind == JsonValueKind.String)
                        message = err.GetString();
                    else if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
                        message = m.GetString();
                }
                if (message is null && root.TryGetProperty("message", out var m2) && m2.ValueKind == JsonValueKind.String)
                    message = m2.GetString();
            }
        }
        catch (JsonException)
        {
            return null; // do not echo unparsable bodies; the status code is enough
        }

        if (string.IsNullOrWhiteSpace(message))
            return null;
        // Scrubbing runs before truncation, so a cut cannot leave a partial secret that no longer
        // matches.
        message = AiRedactor.ScrubSecrets(message, secrets);
        message = new string(message.Where(c => !char.IsControl(c)).ToArray()).Trim();
        // At most 160 characters plus "…".
        return message.Length <= 160 ? message : message[..160] + "…";
    }

    /// <summary>Trims and caps an assistant reply.</summary>
    internal static string CapReply(string? text)
    {
        var t = (text ?? string.Empty).Trim();
        // A 12,500-character reply becomes its first 12,000 characters plus "…".
        return t.Length <= MaxReplyChars ? t : t[..MaxReplyChars] + "…";
    }

    /// <summary>
    /// Reads <c>[{property: "id"}, …]</c> style arrays, keeping only non-empty
    /// strings of bounded length, bounded in count so a hostile server cannot flood.
    /// </summary>
    internal static List<string> ReadStringList(JsonElement arr, string property, int max = 200)
    {
        var list = new List<string>();
        if (arr.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var el in arr.EnumerateArray())
        {
            // max counts kept entries only. Skipped elements do not use up the limit.
            if (list.Count >= max)
                break;
            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                // Strings over 200 characters are dropped, not shortened.
                if (!string.IsNullOrWhiteSpace(s) && s.Length <= 200)
                    list.Add(s);
            }
        }
        return list;
    }

    /// <summary>
    /// Models stays empty and Ok false. State carries the exception code.
    /// </summary>
    internal static AiProviderStatus StatusFromException(string providerId, AiProviderException ex) => new()
    {
        ProviderId = providerId,
        Ok = false,
        State = ex.Code,
        Message = ex.Message
    };
}
