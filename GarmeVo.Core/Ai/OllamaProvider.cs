/*
 * Connects the assistant to an Ollama server at a base URL checked by AiHttp.ValidateBaseUrl,
 * first to report readiness and then to send chat turns. CheckAsync lists the server's downloaded
 * models and maps an unreachable server to either a not-running or a not-installed status,
 * depending on the install check. ChatAsync sends one non-streaming chat request built from the
 * system prompt and message history, and returns the reply text through AiHttp.CapReply. Both
 * calls share one HttpClient and go through AiHttp for sending and error mapping.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace GarmeVo.Core.Ai;

/// <summary>
/// Local model provider — the reason this feature can be honest about privacy. Talks to an
/// Ollama server that the user is already running, so prompts never leave the machine.
/// </summary>
public sealed class OllamaProvider : IAiProvider
{
    public const string DefaultBaseUrl = "http://127.0.0.1:11434";
    public const string DownloadUrl = "https://ollama.com/download";
    public const string SuggestedModel = "llama3.2";

    /// <summary>
    /// Passed to AiHttp.SendJsonAsync: 15 seconds for the model listing in CheckAsync and 60
    /// seconds for a chat reply.
    /// </summary>
    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ChatTimeout = TimeSpan.FromSeconds(60);

    private readonly HttpClient _http;
    private readonly Func<bool> _isInstalled;

    /// <summary>
    /// Without an install check from the caller, DetectInstalled is used; the check only decides
    /// which message CheckAsync shows when the server cannot be reached.
    /// </summary>
    public OllamaProvider(HttpClient http, Func<bool>? isInstalled = null)
    {
        _http = http;
        _isInstalled = isInstalled ?? DetectInstalled;
    }

    public string Id => "ollama";
    public string DisplayName => "Local model (Ollama)";
    public bool IsLocal => true;

    public AiProviderInfo Describe() => new()
    {
        Id = Id,
        DisplayName = DisplayName,
        IsLocal = true,
        NeedsApiKey = false,
        AllowsCustomBaseUrl = true,
        DefaultBaseUrl = DefaultBaseUrl,
        DefaultModel = string.Empty,
        SuggestedModels = [SuggestedModel, "qwen2.5", "mistral", "phi3"],
        SetupHint = "Install Ollama, then download a model, for example: ollama pull llama3.2",
        HelpUrl = DownloadUrl
    };

    /// <summary>
    /// Looks for the executable under the user's local application data folder; any exception while
    /// building or testing the path counts as not installed.
    /// </summary>
    public static bool DetectInstalled()
    {
        try
        {
            return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "Ollama", "ollama.exe"));
        }
        catch { return false; }
    }

    public async Task<AiProviderStatus> CheckAsync(AiProviderConfig config, CancellationToken ct)
    {
        // This call sits outside the try below, so an invalid base URL throws out of CheckAsync
        // instead of becoming a status.
        var baseUrl = AiHttp.ValidateBaseUrl(config.BaseUrl ?? DefaultBaseUrl, requireLoopback: true);

        using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/tags");
        JsonDocument doc;
        try
        {
            doc = await AiHttp.SendJsonAsync(_http, req, CheckTimeout, ct).ConfigureAwait(false);
        }
        catch (AiProviderException ex)
        {
            // Only the "not_running" reason gets the install-aware message; every other failure
            // code is mapped by AiHttp.StatusFromException.
            return ex.ReasonCode == "not_running"
                ? new AiProviderStatus
                {
                    ProviderId = Id,
                    Ok = false,
                    State = _isInstalled() ? "not_running" : "not_installed",
                    Message = _isInstalled()
                        ? "Ollama is installed but not running. Start it, download a model, and click Refresh."
                        : "Install Ollama to use a local model, download a model, and click Refresh."
                }
                : AiHttp.StatusFromException(Id, ex);
        }

        // The document was assigned inside the try, so it is disposed here rather than in its
        // declaration.
        using (doc)
        {
            var names = ParseTags(doc.RootElement);
            // A configured model counts if it equals a listed name or is its untagged form, e.g.
            // "llama3.2" matches "llama3.2:latest"; a blank model gives "needs_model" even when
            // models are listed.
            var hasModel = !string.IsNullOrWhiteSpace(config.Model)
                           && names.Any(m => m.Equals(config.Model, StringComparison.OrdinalIgnoreCase)
                                             || m.StartsWith(config.Model + ":", StringComparison.OrdinalIgnoreCase));
            return new AiProviderStatus
            {
                ProviderId = Id,
                Ok = hasModel,
                State = hasModel ? "ready" : "needs_model",
                Message = hasModel
                    ? "Ready. Your questions stay on this PC."
                    : "Connected to Ollama. Pick a model you have downloaded.",
                Models = names
            };
        }
    }

    /// <summary>
    /// Returns an empty list when the root is not an object or has no "models" property.
    /// </summary>
    public static List<string> ParseTags(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("models", out var arr))
        {
            return [];
        }
        // Falls back to each entry's "model" field only when no "name" values are found.
        var names = AiHttp.ReadStringList(arr, "name");
        if (names.Count == 0)
        {
            names = AiHttp.ReadStringList(arr, "model");
        }
        // Duplicates differing only in case keep their first spelling, then the list is sorted
        // ignoring case, e.g. ["B","a","A"] gives ["a","B"].
        return [.. names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)];
    }

    public async Task<AiReply> ChatAsync(AiRequest request, CancellationToken ct)
    {
        var baseUrl = AiHttp.ValidateBaseUrl(request.Config.BaseUrl ?? DefaultBaseUrl, requireLoopback: true);
        var model = request.Config.Model;
        if (string.IsNullOrWhiteSpace(model))
        {
            throw new AiProviderException("needs_model", "Choose a local model in Providers first.");
        }

        // The system prompt always goes first, followed by the request's messages in their
        // original order.
        var messages = new List<object> { new { role = "system", content = request.SystemPrompt } };
        messages.AddRange(request.Messages.Select(m => new { role = m.Role, content = m.Content }));

        // With streaming off, the server answers with one JSON object; num_predict carries the
        // request's output token limit.
        var payload = new
        {
            model,
            messages,
            stream = false,
            options = new { num_predict = request.MaxOutputTokens }
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/chat")
        {
            Content = AiHttp.JsonBody(payload)
        };

        using var doc = await AiHttp.SendJsonAsync(_http, req, ChatTimeout, ct).ConfigureAwait(false);
        var root = doc.RootElement;

        string? text = null;
        // Only a string "content" inside a "message" object is read; any other shape leaves text
        // null.
        if (root.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.Object
            && msg.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
        {
            text = c.GetString();
        }

        if (string.IsNullOrWhiteSpace(text))
        {
            throw new AiProviderException("provider_error", "The local model returned an empty answer. Try again or choose another model.");
        }

        return new AiReply { Text = AiHttp.CapReply(text), Model = model };
    }
}
