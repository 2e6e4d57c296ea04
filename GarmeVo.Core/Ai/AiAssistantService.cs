/*
 * Manages an AI chat assistant. It keeps the chosen provider, endpoint and model in a JSON
 * settings file and keeps API keys in a separate file through AiKeyVault. It sends redacted chat
 * requests to one of three IAiProvider implementations registered in the constructor. Configure,
 * TestProviderAsync and ForgetKey change or check that stored state, while GetStatus and ChatAsync
 * reread both files on every call and pass them through Resolve to get the effective URL, model,
 * key and readiness. ChatAsync builds a system prompt from optional PC context, attaches the last
 * in-memory turns, calls the provider, splits the reply into text and proposals and appends the
 * exchange to history. One lock guards the history, the in-flight cancellation source and settings
 * file access, so only one chat runs at a time and Cancel can stop it.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarmeVo.Core.Licensing;
using GarmeVo.Core.Services;

namespace GarmeVo.Core.Ai;

/// <summary>
/// Telsavo's AI assistant. It talks to a user-chosen provider (Ollama, any OpenAI-compatible server
/// or Anthropic), explains the PC and Telsavo's findings in plain language, and returns guided
/// <see cref="AiProposal"/>s.
///
/// - Nothing runs on the PC. The assistant can only point to a screen; every real action is taken
///   there by the user.
/// - The prompt (including PC context) is redacted and scrubbed of the API key before it is sent.
/// - Cloud providers require an acknowledged privacy notice.
/// - API keys are held in a separate key file (<see cref="AiKeyVault"/>), never in the settings JSON
///   or the export.
/// </summary>
public sealed partial class AiAssistantService : System.IDisposable, ILocalDataContributor
{
    /// <summary>Longest single message the composer accepts.</summary>
    public const int MaxMessageChars = 4000;

    /// <summary>Conversation turns kept in memory (not persisted).</summary>
    public const int MaxHistoryTurns = 40;

    /// <summary>Turns of conversation sent with each request.</summary>
    public const int TurnsSentToProvider = 12;

    /// <summary>
    /// Upper bound on waiting for the context provider in GetContextAsync; after 12 seconds the
    /// chat goes ahead without PC context instead of failing.
    /// </summary>
    static readonly TimeSpan ContextTimeout = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Shared by settings load, settings save and export; case-insensitive reading lets properties
    /// bind even when the file's casing differs from camelCase.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    readonly string _settingsPath;
    readonly string _keysPath;
    readonly PremiumGate _gate;
    /// <summary>
    /// Optional source of PC context; when it is null, GetContextAsync returns null and
    /// AiContextBuilder receives null.
    /// </summary>
    readonly Func<CancellationToken, Task<AiContextData>>? _contextProvider;
    readonly Action<string, string>? _logInfo;
    readonly AiRedactionContext _redaction;
    readonly HttpClient _http;
    readonly Dictionary<string, IAiProvider> _providers;
    /// <summary>
    /// Guards _history, _activeCts and every read, write, move or delete of the settings file, so
    /// those never interleave between threads.
    /// </summary>
    readonly object _lock = new();
    readonly List<AiConversationTurn> _history = [];
    /// <summary>
    /// Non-null exactly while a ChatAsync call is in flight; it serves as the busy flag and as the
    /// target of Cancel.
    /// </summary>
    CancellationTokenSource? _activeCts;

    public AiAssistantService(
        string baseDirectory,
        PremiumGate premiumGate,
        Func<CancellationToken, Task<AiContextData>>? contextProvider = null,
        HttpMessageHandler? httpHandler = null,
        Action<string, string>? logInfo = null,
        AiRedactionContext? redaction = null,
        Func<bool>? isOllamaInstalled = null)
    {
        // Created up front so later settings and key saves can write their files into it.
        Directory.CreateDirectory(baseDirectory);
        _settingsPath = Path.Combine(baseDirectory, "ai-assistant.json");
        _keysPath = Path.Combine(baseDirectory, "ai-assistant-keys.dpapi");
        // A null gate falls back to PremiumGate.Locked, so the RequirePremium calls below always
        // have an object to call.
        _gate = premiumGate ?? PremiumGate.Locked;
        _contextProvider = contextProvider;
        _logInfo = logInfo;
        _redaction = redaction ?? AiRedactionContext.Current;
        // With an infinite client timeout, request length is limited only by the cancellation
        // tokens given to provider calls and by the providers themselves; the handler is disposed
        // together with the client.
        _http = new HttpClient(httpHandler ?? AiHttp.CreateDefaultHandler(), disposeHandler: true)
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        // All three providers share this one HttpClient, which Dispose releases.
        IAiProvider[] providers =
        [
            new OllamaProvider(_http, isOllamaInstalled),
            new OpenAiCompatibleProvider(_http),
            new AnthropicProvider(_http),
        ];
        // ToDictionary throws if two providers report the same Id; ordinal lookup means ids match
        // case-sensitively, so "Ollama" would not find "ollama".
        _providers = providers.ToDictionary(p => p.Id, p => p, StringComparer.Ordinal);
    }

    public string SettingsPath => _settingsPath;
    public string KeysPath => _keysPath;

    /// <summary>The providers Telsavo knows, for the settings UI.</summary>
    public List<AiProviderInfo> GetProviders() => [.. _providers.Values.Select(p => p.Describe())];

    public AiAssistantStatus GetStatus()
    {
        // Settings and keys are read from disk on every call, so the status reflects the latest
        // Configure or ForgetKey.
        AiAssistantSettings settings = LoadSettings();
        Dictionary<string, string> keys = AiKeyVault.Load(_keysPath);
        ResolvedProvider provider = Resolve(settings, keys);
        List<AiConversationTurn> history;
        bool busy;
        lock (_lock)
        {
            // Each turn and its proposal list is copied under the lock, so the caller gets a
            // snapshot that later chats or ClearConversation do not change.
            history = [.. _history.Select(t => new AiConversationTurn
            {
                Role = t.Role,
                Text = t.Text,
                Proposals = [.. t.Proposals],
                AtUtc = t.AtUtc
            })];
            busy = _activeCts is not null;
        }

        return new AiAssistantStatus
        {
            PremiumActive = _gate.IsPremiumActive,
            Configured = provider.Configured,
            ProviderId = settings.ProviderId,
            ProviderName = provider.Provider?.DisplayName ?? string.Empty,
            BaseUrl = provider.BaseUrl,
            Model = provider.Model,
            IsLocal = provider.IsLocal,
            HasApiKey = provider.Provider is not null && keys.ContainsKey(provider.Provider.Id),
            ProvidersWithKeys = [.. keys.Keys.OrderBy(k => k, StringComparer.Ordinal)],
            CloudNoticeAccepted = settings.CloudNoticeAccepted,
            Busy = busy,
            MaxMessageChars = MaxMessageChars,
            History = history,
        };
    }

    /// <summary>
    /// Save provider/model/endpoint choices. The API key, when supplied, goes to the key store and
    /// is never echoed back. Validation errors are user-facing.
    /// </summary>
    public AiAssistantStatus Configure(
        string providerId,
        string? baseUrl,
        string? model,
        string? apiKey,
        bool? acceptCloudNotice)
    {
        // The premium check runs before any validation or file write.
        _gate.RequirePremium("ai_port");

        // A null id becomes empty, which matches no provider and ends in the user-facing
        // ArgumentException.
        string id = (providerId ?? string.Empty).Trim();
        if (!_providers.TryGetValue(id, out IAiProvider? provider))
            throw new ArgumentException("Choose a supported AI provider.");

        AiAssistantSettings settings = LoadSettings();
        // The first configuration of a provider creates its entry inside the settings object, so
        // SaveSettings below persists it.
        if (!settings.Providers.TryGetValue(id, out AiProviderEntry? entry))
        {
            entry = new AiProviderEntry();
            settings.Providers[id] = entry;
        }

        // A null URL leaves the entry unchanged, and a blank one clears it. For a provider without
        // custom URLs, null is always stored so EffectiveBaseUrl uses the default. Any other URL
        // goes through ValidateBaseUrl with the provider's IsLocal flag.
        if (baseUrl is not null)
        {
            entry.BaseUrl = string.IsNullOrWhiteSpace(baseUrl) || !provider.Describe().AllowsCustomBaseUrl
                ? null
                : AiHttp.ValidateBaseUrl(baseUrl, provider.IsLocal);
        }

        // A null model leaves the entry unchanged, and whitespace clears it so EffectiveModel uses
        // the provider default. Anything else must match ModelNameRegex: "llama3.1:8b" passes, "my
        // model" fails on the space.
        if (model is not null)
        {
            string trimmed = model.Trim();
            if (trimmed.Length == 0)
                entry.Model = null;
            else if (!ModelNameRegex().IsMatch(trimmed))
                throw new ArgumentException("That model name is not valid.");
            else
                entry.Model = trimmed;
        }

        // A blank key keeps whatever is stored; this method only adds or replaces keys, and
        // ForgetKey removes them.
        if (!string.IsNullOrWhiteSpace(apiKey))
        {
            string key = apiKey.Trim();
            // The trimmed key must be 8 to 512 characters with no whitespace or control characters
            // inside, so a 7-character key or one containing a tab is rejected.
            if (key.Length < 8 || key.Length > 512 || key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
                throw new ArgumentException("That API key does not look valid.");
            // Load, change one entry, then save, so keys stored for other providers survive.
            Dictionary<string, string> keys = AiKeyVault.Load(_keysPath);
            keys[id] = key;
            AiKeyVault.Save(_keysPath, keys);
        }

        // Only true sets the flag; false or null never withdraw an earlier acceptance.
        if (acceptCloudNotice == true)
            settings.CloudNoticeAccepted = true;

        // The provider becomes the active one even when nothing else changed. The key file is
        // already saved by this point, so a failed settings write leaves the new key stored under
        // the old selection.
        settings.ProviderId = id;
        SaveSettings(settings);
        // The log line names the provider and model but not the key.
        _logInfo?.Invoke("AiPort", "Assistant provider set to " + provider.DisplayName
            + (entry.Model is not null ? " (model " + entry.Model + ")" : "") + ".");
        return GetStatus();
    }

    /// <summary>Lightweight reachability + readiness check. Never sends chat content.</summary>
    public async Task<AiProviderStatus> TestProviderAsync(string? providerId, string? baseUrl, string? model, CancellationToken ct = default)
    {
        _gate.RequirePremium("ai_port");
        AiAssistantSettings settings = LoadSettings();
        // A blank id falls back to the saved provider. Unlike Configure, an unknown id returns a
        // status instead of throwing.
        string id = string.IsNullOrWhiteSpace(providerId) ? settings.ProviderId : providerId.Trim();
        if (!_providers.TryGetValue(id, out IAiProvider? provider))
            return new AiProviderStatus { ProviderId = id, Ok = false, State = "not_configured", Message = "Choose an AI provider first." };

        settings.Providers.TryGetValue(id, out AiProviderEntry? entry);
        // The key always comes from the vault; the caller cannot supply one here.
        string? apiKey = AiKeyVault.Load(_keysPath).TryGetValue(id, out string? key) ? key : null;
        // The values built here are used only for this check and are never saved.
        AiProviderConfig config = new()
        {
            // As in Configure, a typed URL counts only for a provider that allows custom URLs; the
            // provider's CheckAsync validates it before anything is sent.
            BaseUrl = !string.IsNullOrWhiteSpace(baseUrl) && provider.Describe().AllowsCustomBaseUrl ? baseUrl : EffectiveBaseUrl(provider, entry),
            Model = !string.IsNullOrWhiteSpace(model) ? model.Trim() : EffectiveModel(provider, entry),
            ApiKey = apiKey,
        };
        // Cancellation and provider errors become status objects; other exceptions propagate to
        // the caller.
        try
        {
            return await provider.CheckAsync(config, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new AiProviderStatus { ProviderId = id, Ok = false, State = "cancelled", Message = "Check cancelled." };
        }
        catch (AiProviderException ex)
        {
            return AiHttp.StatusFromException(id, ex);
        }
    }

    /// <summary>Starts the installed Ollama app for the saved Ollama address and waits until it answers.</summary>
    public Task<AiProviderStatus> StartOllamaAsync(CancellationToken ct = default) =>
        WithOllamaAsync((ollama, config) => ollama.StartAsync(config, ct));

    /// <summary>Downloads one of the guided models into Ollama at the saved address.</summary>
    public Task<AiProviderStatus> PullOllamaModelAsync(string model, CancellationToken ct = default) =>
        WithOllamaAsync((ollama, config) => ollama.PullAsync(config, model, ct));

    /// <summary>
    /// Shared by StartOllamaAsync and PullOllamaModelAsync. It uses the saved or default address
    /// and model, sends no API key and turns cancellation into a status. The cast relies on the
    /// constructor registering an OllamaProvider under the id "ollama". Unlike TestProviderAsync,
    /// AiProviderException is not caught here.
    /// </summary>
    async Task<AiProviderStatus> WithOllamaAsync(Func<OllamaProvider, AiProviderConfig, Task<AiProviderStatus>> call)
    {
        _gate.RequirePremium("ai_port");
        var ollama = (OllamaProvider)_providers["ollama"];
        LoadSettings().Providers.TryGetValue(ollama.Id, out AiProviderEntry? entry);
        AiProviderConfig config = new() { BaseUrl = EffectiveBaseUrl(ollama, entry), Model = EffectiveModel(ollama, entry) };
        try
        {
            return await call(ollama, config).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return new AiProviderStatus { ProviderId = ollama.Id, Ok = false, State = "cancelled", Message = "Cancelled." };
        }
    }

    /// <summary>Send one message and get a reply plus optional guided proposals. Never runs anything.</summary>
    public async Task<AiChatResult> ChatAsync(string message, string? contextScope, CancellationToken ct = default)
    {
        _gate.RequirePremium("ai_port");

        // Length is checked after trimming, so 4000 characters wrapped in spaces still pass.
        string text = (message ?? string.Empty).Trim();
        if (text.Length == 0)
            return Fail("invalid_message", "Type a question first.");
        if (text.Length > MaxMessageChars)
            return Fail("invalid_message", $"Your message is too long (maximum {MaxMessageChars} characters).");

        AiAssistantSettings settings = LoadSettings();
        Dictionary<string, string> keys = AiKeyVault.Load(_keysPath);
        // Settings and keys are reread on every send, so a Configure between messages applies to
        // the next one.
        ResolvedProvider provider = Resolve(settings, keys);

        if (provider.Provider is null || !provider.Configured)
            return Fail("not_configured", "Choose an AI provider in the Providers tab first.");
        // Resolve also treats a loopback base URL as local, so a provider pointed at localhost
        // needs no privacy notice.
        if (!provider.IsLocal && !settings.CloudNoticeAccepted)
            return Fail("cloud_notice_required",
                "Please read and accept the privacy notice in Providers before using a cloud AI provider.",
                provider.Provider.Id);

        CancellationTokenSource cts;
        // Check-and-set under the lock admits one chat at a time; a second caller gets "busy" at
        // once instead of waiting.
        lock (_lock)
        {
            if (_activeCts is not null)
                return Fail("busy", "The assistant is still answering. Wait or press Stop.", provider.Provider.Id);
            // A linked source lets either the caller's token or Cancel stop this request.
            cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _activeCts = cts;
        }

        // The try starts only after _activeCts is set, so the finally block always releases it.
        try
        {
            // ConfigureAwait(false) so this never blocks the UI (server callback) thread.
            (string promptContext, List<string> sections) =
                AiContextBuilder.Build(await GetContextAsync(cts.Token).ConfigureAwait(false), contextScope);
            // The API key is handed to the redactor as a secret for the context, history and new
            // message, and later to the scrubber for the reply and any error text; it is null when
            // no key is stored.
            string[] secrets = [provider.ApiKey];
            // The redacted context is appended after the final heading, so the context is always
            // the last part of the system prompt.
            const string BaseSystemPrompt =
                "You are the Telsavo AI assistant inside Telsavo, a Windows PC maintenance app. You help the user understand their PC's\n"
                + "health and Telsavo's scan results in plain, friendly language, help them understand problems, explain Telsavo's tools,\n"
                + "give personalised recommendations from the context below, and help with troubleshooting.\n"
                + "\n"
                + "Rules you must always follow:\n"
                + "1. Explain simply. Short paragraphs, no jargon without a one-line explanation. Reply in the language the user writes in.\n"
                + "2. You cannot do anything on the PC. Never claim you have run, changed, cleaned, installed or fixed anything. Telsavo\n"
                + "   only ever acts when the user clicks a button on a Telsavo screen and confirms it there.\n"
                + "3. Recommend actions ONLY by pointing to Telsavo screens. Never give commands, scripts, registry edits, PowerShell,\n"
                + "   Command Prompt steps or anything that deletes, formats, disables security or changes system settings directly.\n"
                + "4. Only use the context below for facts about this PC. If something isn't in the context, say you don't know and\n"
                + "   suggest the Telsavo screen that can check it. Never invent numbers.\n"
                + "5. Personal details were removed on purpose (shown as placeholders like <USER> or %USERPROFILE%). Don't ask for them.\n"
                + "6. Politely refuse requests that are unrelated to looking after this PC or Telsavo, or that could cause harm\n"
                + "   (malware, bypassing security or licensing, deleting other people's data, etc.).\n"
                + "7. Be honest about uncertainty and about risks; prefer the safest option and mention System Restore points before\n"
                + "   bigger changes.\n"
                + "\n"
                + "To offer buttons, end your reply with at most 3 proposals in exactly this format (nothing else in the block):\n"
                + "```telsavo-actions\n"
                + "[{\"type\":\"navigate\",\"route\":\"cleanup\",\"reason\":\"Free about 3 GB of safe cache files\"},\n"
                + " {\"type\":\"suggest\",\"route\":\"apps\",\"label\":\"Review 4 app updates\"}]\n"
                + "```\n"
                + "\"type\" is \"navigate\" or \"suggest\"; \"route\" must be one of the Telsavo screen routes listed in the context. Proposals\n"
                + "only open a screen; the user decides there. Omit the block if no screen is useful.\n"
                + "\n"
                + "# Context from Telsavo (read-only)\n";
            // Context is redacted fresh on every call rather than cached.
            string systemPrompt = BaseSystemPrompt + AiRedactor.Redact(promptContext, _redaction, secrets);

            List<AiChatMessage> messages;
            lock (_lock)
            {
                // History is stored unredacted and redacted again on every send. Each stored entry
                // is a single message, so 12 entries cover about 6 exchanges.
                messages = [.. _history.TakeLast(TurnsSentToProvider)
                    .Select(t => new AiChatMessage { Role = t.Role, Content = AiRedactor.Redact(t.Text, _redaction, secrets) })];
                // Trim to a leading "user" turn so strict providers never see an assistant-first history.
                while (messages.Count > 0 && messages[0].Role != "user")
                    messages.RemoveAt(0);
            }
            // The new message is sent last, but it enters _history only after a successful reply,
            // so a failed or cancelled request leaves no trace in the conversation.
            messages.Add(new AiChatMessage { Role = "user", Content = AiRedactor.Redact(text, _redaction, secrets) });

            AiRequest request = new()
            {
                Config = new AiProviderConfig
                {
                    BaseUrl = provider.BaseUrl,
                    Model = provider.Model,
                    ApiKey = provider.ApiKey,
                },
                SystemPrompt = systemPrompt,
                Messages = messages,
            };

            // The key is scrubbed from the reply before AiProposalParser separates the spoken text
            // from the proposal list.
            AiReply reply = await provider.Provider.ChatAsync(request, cts.Token).ConfigureAwait(false);
            (string spokenText, List<AiProposal> proposals) =
                AiProposalParser.Parse(AiRedactor.ScrubSecrets(reply.Text, secrets));
            // A reply made up only of a proposal block, or an empty reply, still gets visible
            // text.
            if (spokenText.Length == 0)
                spokenText = proposals.Count > 0 ? "Here is where you can look in Telsavo:" : "The assistant had nothing to add.";

            lock (_lock)
            {
                // The user's text is stored as typed; redaction happens when it is sent.
                _history.Add(new AiConversationTurn { Role = "user", Text = text });
                _history.Add(new AiConversationTurn { Role = "assistant", Text = spokenText, Proposals = proposals });
                // History is capped at 40 entries (about 20 exchanges) by dropping the oldest; at
                // 42 entries the first 2 are removed.
                if (_history.Count > MaxHistoryTurns)
                    _history.RemoveRange(0, _history.Count - MaxHistoryTurns);
            }

            // A model name reported by the provider takes precedence over the configured one;
            // ContextShared lists the sections AiContextBuilder included.
            return new AiChatResult
            {
                Success = true,
                Reply = spokenText,
                Proposals = proposals,
                ProviderId = provider.Provider.Id,
                Model = reply.Model ?? provider.Model,
                ContextShared = sections,
            };
        }
        catch (OperationCanceledException)
        {
            // Reached through Cancel, ClearConversation, Dispose or the caller's token.
            return Fail("cancelled", "Stopped.", provider.Provider.Id);
        }
        catch (AiProviderException ex)
        {
            // Provider error text is scrubbed of the key before it is returned to the UI.
            return Fail(ex.Code, AiRedactor.ScrubSecrets(ex.Message, [provider.ApiKey]), provider.Provider.Id);
        }
        finally
        {
            lock (_lock)
            {
                // The field is cleared only if it still holds this call's source, which releases
                // the busy state; the source is then disposed.
                if (ReferenceEquals(_activeCts, cts)) _activeCts = null;
            }
            cts.Dispose();
        }
    }

    /// <summary>Stop the answer currently being written. No-op if idle.</summary>
    public object Cancel()
    {
        // The source is read under the lock but cancelled outside it.
        CancellationTokenSource? cts;
        lock (_lock) { cts = _activeCts; }
        // ChatAsync's finally can dispose the source between the read and Cancel, hence the
        // ignored ObjectDisposedException.
        try { cts?.Cancel(); } catch (ObjectDisposedException) { }
        // Returns ok whether or not anything was running.
        return new { ok = true };
    }

    /// <summary>Drop the in-memory conversation. Nothing is written to disk either way.</summary>
    public AiAssistantStatus ClearConversation()
    {
        // Stops any in-flight answer first, which would otherwise append its turns after the
        // history was cleared.
        Cancel();
        lock (_lock) { _history.Clear(); }
        return GetStatus();
    }

    /// <summary>Delete stored API keys (one provider, or all when <paramref name="providerId"/> is empty).</summary>
    public AiAssistantStatus ForgetKey(string? providerId)
    {
        // There is no premium check here. A blank id clears every key, an unknown id just rewrites
        // the file unchanged, and removal uses the trimmed id.
        Dictionary<string, string> keys = AiKeyVault.Load(_keysPath);
        if (string.IsNullOrWhiteSpace(providerId)) keys.Clear();
        else keys.Remove(providerId.Trim());
        AiKeyVault.Save(_keysPath, keys);
        _logInfo?.Invoke("AiPort", string.IsNullOrWhiteSpace(providerId)
            ? "All stored AI API keys were removed."
            : "Stored API key removed for " + providerId!.Trim() + ".");
        return GetStatus();
    }

    public void Dispose()
    {
        // Cancels any chat before disposing the HttpClient and, with it, the handler.
        Cancel();
        _http.Dispose();
    }

    // --------------------------------------------------------- local data ---

    public LocalDataItem? DescribeSharedData()
    {
        // Only the settings and key files are counted, not leftover .tmp files; errors reading a
        // file are ignored, and null means neither file exists.
        long bytes = 0;
        int files = 0;
        foreach (string path in new[] { _settingsPath, _keysPath })
        {
            try
            {
                if (File.Exists(path))
                {
                    bytes += new FileInfo(path).Length;
                    files++;
                }
            }
            catch { }
        }
        return files == 0 ? null : new LocalDataItem
        {
            Id = "aiAssistant",
            Name = "AI assistant settings and saved API keys",
            Bytes = bytes,
            Files = files,
        };
    }

    public IReadOnlyList<string> EraseSharedData()
    {
        // Clears the conversation first, then deletes both files and any leftover .tmp copies
        // while holding the lock so LoadSettings and SaveSettings cannot race the deletes.
        ClearConversation();
        List<string> failed = [];
        lock (_lock)
        {
            foreach (string path in new[] { _settingsPath, _settingsPath + ".tmp", _keysPath, _keysPath + ".tmp" })
            {
                try { if (File.Exists(path)) File.Delete(path); }
                catch { failed.Add("AI assistant settings"); }
            }
        }
        _logInfo?.Invoke("AiPort", "AI assistant settings, saved API keys and the conversation were erased.");
        // Every failed delete adds the same label, so Distinct reports it at most once.
        return failed.Distinct().ToList();
    }

    public IReadOnlyList<(string RelativePath, string Content)> ExportSharedData()
    {
        AiAssistantSettings settings = LoadSettings();
        Dictionary<string, string> keys = AiKeyVault.Load(_keysPath);
        // Returns nothing when there is no settings file and no stored key; otherwise every
        // provider is listed with its effective URL and model.
        if (!File.Exists(_settingsPath) && keys.Count == 0)
            return Array.Empty<(string, string)>();
        var bundle = new
        {
            note = "Telsavo AI Port assistant settings. API keys are never exported; only whether one is stored.",
            providerId = settings.ProviderId,
            cloudNoticeAccepted = settings.CloudNoticeAccepted,
            providers = _providers.Values.Select(p =>
            {
                settings.Providers.TryGetValue(p.Id, out AiProviderEntry? entry);
                return new
                {
                    id = p.Id,
                    name = p.DisplayName,
                    effectiveBaseUrl = EffectiveBaseUrl(p, entry),
                    effectiveModel = EffectiveModel(p, entry),
                    keyStored = keys.ContainsKey(p.Id) ? "yes" : "no",
                };
            }).ToList(),
        };
        return [("pc/ai-assistant.json", JsonSerializer.Serialize(bundle, JsonOpts))];
    }

    // -------------------------------------------------------- resolution ---

    sealed record ResolvedProvider(
        IAiProvider? Provider,
        string BaseUrl,
        string Model,
        string? ApiKey,
        bool IsLocal,
        bool Configured);

    /// <summary>
    /// A missing or unknown ProviderId produces an unconfigured result with no provider.
    /// </summary>
    ResolvedProvider Resolve(AiAssistantSettings settings, Dictionary<string, string> keys)
    {
        if (!_providers.TryGetValue(settings.ProviderId ?? string.Empty, out IAiProvider? provider))
            return new ResolvedProvider(null, string.Empty, string.Empty, null, false, false);

        settings.Providers.TryGetValue(provider.Id, out AiProviderEntry? entry);
        keys.TryGetValue(provider.Id, out string? apiKey);
        string baseUrl = EffectiveBaseUrl(provider, entry);
        string model = EffectiveModel(provider, entry);
        // Local means either the provider is local by nature or the effective URL is loopback.
        bool isLocal = provider.IsLocal || AiHttp.IsLoopbackUrl(baseUrl);
        bool needsKey = provider.Describe().NeedsApiKey && !isLocal;
        // Ready means a non-empty model plus a key when one is required; a key-needing provider
        // pointed at a loopback URL counts as configured with no key.
        bool configured = model.Length > 0 && (!needsKey || !string.IsNullOrEmpty(apiKey));
        return new ResolvedProvider(provider, baseUrl, model, apiKey, isLocal, configured);
    }

    /// <summary>
    /// Also used by TestProviderAsync, WithOllamaAsync and export, so every caller resolves URLs
    /// the same way.
    /// </summary>
    static string EffectiveBaseUrl(IAiProvider provider, AiProviderEntry? entry)
    {
        AiProviderInfo info = provider.Describe();
        // A saved URL counts only when the provider allows custom URLs and the saved value is
        // non-blank; otherwise the provider default applies.
        return (info.AllowsCustomBaseUrl && !string.IsNullOrWhiteSpace(entry?.BaseUrl))
            ? entry!.BaseUrl!
            : info.DefaultBaseUrl;
    }

    /// <summary>
    /// A blank model falls back to the provider default; if that default is empty too, Resolve
    /// reports the provider as not configured.
    /// </summary>
    static string EffectiveModel(IAiProvider provider, AiProviderEntry? entry) =>
        string.IsNullOrWhiteSpace(entry?.Model) ? provider.Describe().DefaultModel : entry!.Model!;

    // ------------------------------------------------------ context read ---

    async Task<AiContextData?> GetContextAsync(CancellationToken ct)
    {
        // Without a context provider, no PC context is sent.
        if (_contextProvider is null) return null;
        try
        {
            Task<AiContextData> task = _contextProvider(ct);
            // The delay shares the chat's token, so a Stop ends the wait immediately instead of
            // after 12 seconds.
            var winner = await Task.WhenAny(task, Task.Delay(ContextTimeout, ct)).ConfigureAwait(false);
            // Throws on cancellation even if the context arrived, so ChatAsync reports
            // "cancelled"; a timed-out context task is simply left running.
            ct.ThrowIfCancellationRequested();
            return winner == task ? await task.ConfigureAwait(false) : null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation of this chat propagates; any other failure, including cancellation
            // raised inside the provider itself, becomes null below.
            throw;
        }
        catch
        {
            return null; // A slow/broken context provider must never block the answer.
        }
    }

    /// <summary>
    /// providerId stays empty for failures that happen before a provider is resolved.
    /// </summary>
    static AiChatResult Fail(string code, string message, string providerId = "") => new()
    {
        Success = false,
        ErrorCode = code,
        Message = message,
        ProviderId = providerId,
    };

    // ------------------------------------------------------ persistence ---

    AiAssistantSettings LoadSettings()
    {
        // A missing, unreadable or unparsable file yields default settings, so a corrupt file
        // resets to defaults without an error.
        lock (_lock)
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    AiAssistantSettings? parsed =
                        JsonSerializer.Deserialize<AiAssistantSettings>(File.ReadAllText(_settingsPath), JsonOpts);
                    if (parsed is not null)
                    {
                        // The providers dictionary is rebuilt with an ordinal comparer and never
                        // left null, so lookups by provider id behave like _providers.
                        parsed.Providers = new Dictionary<string, AiProviderEntry>(
                            parsed.Providers ?? [], StringComparer.Ordinal);
                        return parsed;
                    }
                }
            }
            catch { }
            return new AiAssistantSettings();
        }
    }

    void SaveSettings(AiAssistantSettings settings)
    {
        lock (_lock)
        {
            // Writing to a temporary file and then moving it over the target means an interrupted
            // write leaves the previous settings intact; EraseSharedData also removes this .tmp
            // path.
            string temp = _settingsPath + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(settings, JsonOpts));
            File.Move(temp, _settingsPath, overwrite: true);
        }
    }

    /// <summary>
    /// The name must start with a letter or digit, followed by up to 127 letters, digits or . _ : /
    /// @ - characters, for 128 at most; "org/model:latest" passes.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._:/@\-]{0,127}$", RegexOptions.CultureInvariant)]
    private static partial Regex ModelNameRegex();
}
