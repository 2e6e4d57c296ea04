/*
 * Talks to the OpenAI API or another service using the same chat protocol, at a base URL and with
 * an API key that the user supplies. CheckAsync reports setup problems as a status rather than
 * throwing, and lists the models named under "data" in the service's reply. ChatAsync sends a
 * non-streaming chat request and throws AiProviderException when the model, key or reply is
 * missing. Both attach the key as a bearer token through Authorise and hand it to
 * AiHttp.SendJsonAsync in the secrets list.
 */
using System.Net.Http.Headers;
using System.Text.Json;

namespace GarmeVo.Core.Ai;

/// <summary>
/// User-supplied API key, for the official OpenAI API or any OpenAI-compatible service.
/// No account, subscription or developer-owned key is involved.
/// </summary>
public sealed class OpenAiCompatibleProvider : IAiProvider
{
    public const string DefaultBaseUrl = "https://api.openai.com/v1";

    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Passed to AiHttp.SendJsonAsync: 15 seconds for the models listing and 45 seconds for a chat
    /// reply.
    /// </summary>
    private static readonly TimeSpan ChatTimeout = TimeSpan.FromSeconds(45);

    private readonly HttpClient _http;

    public OpenAiCompatibleProvider(HttpClient http) => _http = http;

    public string Id => "openai_compatible";
    public string DisplayName => "OpenAI-compatible (your own key)";
    public bool IsLocal => false;

    public AiProviderInfo Describe() => new()
    {
        Id = Id,
        DisplayName = DisplayName,
        IsLocal = false,
        NeedsApiKey = true,
        AllowsCustomBaseUrl = true,
        DefaultBaseUrl = DefaultBaseUrl,
        DefaultModel = string.Empty,
        SuggestedModels = [],
        SetupHint = "Works with OpenAI, OpenRouter, Groq, LM Studio and other OpenAI-compatible services. Enter the service's address, your API key and a model name.",
        HelpUrl = null
    };

    public async Task<AiProviderStatus> CheckAsync(AiProviderConfig config, CancellationToken ct)
    {
        string baseUrl;
        // Unlike ChatAsync, a rejected base URL is returned as a status here instead of thrown.
        try
        {
            baseUrl = AiHttp.ValidateBaseUrl(config.BaseUrl ?? DefaultBaseUrl, loopbackOnly: false);
        }
        catch (AiProviderException ex)
        {
            return AiHttp.StatusFromException(Id, ex);
        }

        // A blank key is allowed only for loopback addresses; otherwise this returns "needs_key"
        // without sending any request.
        if (string.IsNullOrWhiteSpace(config.ApiKey) && !AiHttp.IsLoopbackUrl(baseUrl))
        {
            return new AiProviderStatus
            {
                ProviderId = Id,
                Ok = false,
                State = "needs_key",
                Message = "Add your API key for this service."
            };
        }

        // The path is appended to the base, so with the default base, which ends in the version
        // segment, this asks for that version's models list.
        using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/models");
        Authorise(req, config.ApiKey);

        try
        {
            using var doc = await AiHttp.SendJsonAsync(_http, req, CheckTimeout, ct, secrets: [config.ApiKey]).ConfigureAwait(false);
            // Model names come from each "id" under "data"; if the root is not an object or has no
            // "data", the list is empty.
            var names = doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("data", out var data)
                ? AiHttp.ReadStringList(data, "id")
                : [];
            names.Sort(StringComparer.OrdinalIgnoreCase);
            // Readiness only needs a configured model name; it is not checked against the returned
            // list.
            var hasModel = !string.IsNullOrWhiteSpace(config.Model);
            return new AiProviderStatus
            {
                ProviderId = Id,
                Ok = hasModel,
                State = hasModel ? "ready" : "needs_model",
                Message = hasModel ? "Connected. The provider accepted your key." : "Connected. Choose a model.",
                Models = names
            };
        }
        catch (AiProviderException ex)
        {
            return AiHttp.StatusFromException(Id, ex);
        }
    }

    public async Task<AiReply> ChatAsync(AiRequest request, CancellationToken ct)
    {
        // Checks run in order: base URL, then model, then key, so a missing model is reported
        // before a missing key.
        var baseUrl = AiHttp.ValidateBaseUrl(request.Config.BaseUrl ?? DefaultBaseUrl, loopbackOnly: false);
        var model = request.Config.Model;
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new AiProviderException("needs_model", "Choose a model in Providers first.");
        }
        if (string.IsNullOrWhiteSpace(request.Config.ApiKey) && !AiHttp.IsLoopbackUrl(baseUrl))
        {
            throw new AiProviderException("needs_key", "Add your API key in Providers first.");
        }

        var messages = new List<object> { new { role = "system", content = request.SystemPrompt } };
        messages.AddRange(request.Messages.Select(m => new { role = m.Role, content = m.Content }));

        // No output token limit is sent to this kind of service, unlike the local provider.
        var payload = new { model, messages, stream = false };

        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/chat/completions")
        {
            Content = AiHttp.JsonBody(payload)
        };
        Authorise(req, request.Config.ApiKey);

        using var doc = await AiHttp.SendJsonAsync(_http, req, ChatTimeout, ct, secrets: [request.Config.ApiKey]).ConfigureAwait(false);
        var root = doc.RootElement;

        string? text = null;
        // Only the first choice is read, and its message content must be a string; anything else
        // leaves text null and leads to the exception below.
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty("choices", out var choices) && choices.ValueKind == JsonValueKind.Array
            && choices.GetArrayLength() > 0)
        {
            var first = choices[0];
            if (first.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.Object
                && msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
            {
                text = content.GetString();
            }
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            throw new AiProviderException("provider_error", "The AI provider returned an empty answer. Try again or choose another model.");
        }

        return new AiReply { Text = AiHttp.CapReply(text), Model = model };
    }

    /// <summary>
    /// A blank key adds no Authorization header, which lets loopback servers be called without one.
    /// </summary>
    private static void Authorise(HttpRequestMessage req, string? key)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
    }
}
