namespace GarmeVo.Core.Ai;

using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Extracts Telsavo's structured proposals from a model reply, safely.
///
/// SECURITY: the reply is UNTRUSTED. We accept exactly two shapes:
///   1. a fenced block tagged telsavo-actions / telsavo_actions / actions
///      (or tagged json / untagged when it looks like proposal JSON)
///   2. a bare top-level JSON array ending the reply
/// Within either shape, every proposal MUST be a strict schema (closed type,
/// known route from the catalogue, bounded text) or it is dropped. Everything
/// else in the reply is returned as prose; code blocks that look like
/// shell/PowerShell commands or registry hacks are replaced with a notice and
/// never shown or kept.
/// </summary>
public static partial class AiProposalParser {
    public const int MaxProposals = 4;
    private static readonly HashSet<string> AllowedTypes = new(StringComparer.Ordinal) { "navigate", "suggest" };
    private static readonly HashSet<string> AllowedFields = new(StringComparer.Ordinal) { "type", "route", "label", "reason" };

    /// <summary>
    /// The body match is lazy, so each fence pairs with the next closing fence. An unclosed fence
    /// never matches and stays in the text unchanged.
    /// </summary>
    [GeneratedRegex("```[ \\t]*(?<lang>[A-Za-z0-9_\\-]*)[ \\t]*(?<nl>\\r?\\n?)(?<body>[\\s\\S]*?)```", RegexOptions.CultureInvariant)]
    private static partial Regex FenceRegex();

    // Things a model says that must never reach a PowerShell runspace or a
    // shell prompt the user might paste into. Conservative on purpose.
    [GeneratedRegex(@"(?ix)
        \brm\s+-[rf]|\brmdir\s+/|\b(del|erase)\s+(/[a-z]|[a-z]:\\|\*|""|%)|\bformat(\.com)?\s+[a-z]:|\bdiskpart\b|\bbcdedit\b|\bvssadmin\b|\bcipher\s+/w|
        \breg(\.exe)?\s+(delete|add|import)\b|\bremove-item\b|\bset-executionpolicy\b|\binvoke-expression\b|\biex\b|
        \bpowershell(\.exe)?\b|\bcmd(\.exe)?\s*/c\b|\bwmic\b|\bsc(\.exe)?\s+(delete|stop|config)\b|\btakeown\b|\bicacls\b|
        \bshutdown\s+/[a-z]|\bnet\s+user\b|\bschtasks\b|\bmklink\b|\bcurl\b.*\|\s*(sh|bash|iex)|\bdd\s+if=")]
    private static partial Regex DangerousCommandRegex();

    public static bool LooksDangerous(string? text)
        => !string.IsNullOrEmpty(text) && DangerousCommandRegex().IsMatch(text);

    /// <summary>Strips proposal blocks from the visible text and returns validated proposals.</summary>
    public static (string VisibleText, List<AiProposal> Proposals) Parse(string? raw) {
        // A null reply is treated as empty, which gives empty text and no proposals.
        var text = raw ?? string.Empty;
        var proposals = new List<AiProposal>();
        var stripped = false;

        text = FenceRegex().Replace(text, m => {
            var lang = m.Groups["lang"].Value.Trim().ToLowerInvariant();
            var body = m.Groups["body"].Value.Trim();

            // Tagged blocks are parsed whatever they contain. Blocks tagged json or left untagged
            // are parsed only when both the "route" and "type" keys appear in the text.
            if (lang is "telsavo-actions" or "telsavo_actions" or "actions" ||
                ((lang is "json" or "") && LooksLikeProposalJson(body))) {
                proposals.AddRange(ParseJson(body));
                // A block tagged as actions is always removed, even when none of its entries
                // validate. Its JSON never shows as prose.
                stripped = true;
                return string.Empty;
            }

            // Non-proposal block: drop if it looks like a command, otherwise
            // keep it (code samples in explanations are fine and non-executable).
            // Without a line break after it, the "tag" is the first word of a one-line block.
            return LooksDangerous(body) || (m.Groups["nl"].Length == 0 && LooksDangerous(lang + " " + body))
                ? "\n[Removed: Telsavo does not suggest commands that change your system. Use the Telsavo screens instead.]\n"
                : m.Value;
        });

        // A bare JSON array ending the reply (unfenced).
        var trimmed = text.TrimEnd();
        // Only the last physical line is examined, so a trailing array counts only when it sits on
        // one line. An array spread over several lines stays in the prose.
        var lastLine = trimmed.LastIndexOf('\n');
        var tail = (lastLine >= 0 ? trimmed[(lastLine + 1)..] : trimmed).Trim();
        if (tail.StartsWith('[') && tail.EndsWith(']') && LooksLikeProposalJson(tail)) {
            proposals.AddRange(ParseJson(tail));
            // When the reply is nothing but the array, the visible text becomes empty.
            text = lastLine >= 0 ? trimmed[..lastLine] : string.Empty;
            stripped = true;
        }

        // Duplicates are keyed on type plus route, and the first one seen wins, so a later block
        // cannot replace an earlier label. The cap applies after de-duplication: two blocks of 8
        // can collect 16, which shrink to 4 distinct proposals.
        var valid = proposals
            .GroupBy(p => p.Type + "|" + p.Route, StringComparer.Ordinal)
            .Select(g => g.First())
            .Take(MaxProposals)
            .ToList();

        var visible = CollapseBlankLines(text).Trim();

        // When a block was removed but parsing produced no actions, drop a lead-in the model left
        // dangling right before the removed block ("Here are the steps:").
        if (valid.Count == 0 && stripped) visible = DropDanglingLeadIn(visible);

        return (visible, valid);
    }

    /// <summary>
    /// A short final line ending in ':' was announcing a proposal block that
    /// parsing then removed, leaving a phrase that points at nothing, so drop it.
    /// </summary>
    private static string DropDanglingLeadIn(string s) {
        var last = s.LastIndexOf('\n');
        if (last < 0) return s;
        var line = s[(last + 1)..].Trim();
        // A single line with no newline before it is kept even when it ends in ':'. So is any
        // colon line longer than 160 characters.
        if (!line.EndsWith(':') || line.Length > 160) return s;
        return CollapseBlankLines(s[..last]).Trim();
    }

    private static bool LooksLikeProposalJson(string body) =>
        body.Contains("\"route\"", StringComparison.Ordinal) && body.Contains("\"type\"", StringComparison.Ordinal);

    /// <summary>Validates a JSON array (or a single object) into proposals.</summary>
    public static List<AiProposal> ParseJson(string? json) {
        var result = new List<AiProposal>();
        // Input over 8000 characters is rejected whole rather than partly read.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 8000) return result;

        try {
            // Bounded depth; comments and trailing commas are tolerated.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions {
                MaxDepth = 8,
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true
            });

            var root = doc.RootElement;
            // Unwraps the {"actions": [...]} form. If "actions" holds a string or number, the
            // final checks produce nothing.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("actions", out var actions))
                root = actions;

            if (root.ValueKind == JsonValueKind.Object) {
                var v = Validate(root);
                if (v != null) result.Add(v);
            }
            else if (root.ValueKind == JsonValueKind.Array) {
                foreach (var el in root.EnumerateArray()) {
                    // Only accepted proposals count toward the limit of 8, so rejected entries do
                    // not use up slots.
                    if (result.Count >= 8) break;
                    var v = Validate(el);
                    if (v != null) result.Add(v);
                }
            }
        }
        catch (JsonException) {
            // Not valid JSON: treat as not a proposal block at all.
        }

        return result;
    }

    private static AiProposal? Validate(JsonElement el) {
        if (el.ValueKind != JsonValueKind.Object) return null;

        // Unknown fields cause rejection: the model must not be able to smuggle
        // extra instructions into a field we never read.
        foreach (var prop in el.EnumerateObject()) {
            if (!AllowedFields.Contains(prop.Name)) return null;
            // Any non-string value, including null, numbers or nested objects, rejects the entire
            // proposal, not just that field.
            if (prop.Value.ValueKind != JsonValueKind.String) return null;
        }

        var type = Str(el, "type");
        var route = Str(el, "route");
        if (type is null || !AllowedTypes.Contains(type)) return null;
        if (!AiTelsavoCatalogue.IsAllowedRoute(route)) return null;

        // A 100-character label keeps its first 80 characters, trailing spaces are trimmed, and
        // "…" is added, so the result can be 81 characters long.
        var label = Clean(Str(el, "label"), 80);
        var reason = Clean(Str(el, "reason"), 200);
        // The danger check runs on the cleaned, possibly truncated text. A match drops the whole
        // proposal.
        if (LooksDangerous(label) || LooksDangerous(reason)) return null;

        // Indexes Screens directly, so every route that IsAllowedRoute accepts needs an entry in
        // Screens.
        if (string.IsNullOrEmpty(label)) label = "Open " + AiTelsavoCatalogue.Screens[route!].Title;

        return new AiProposal {
            Type = type,
            Route = route!,
            Label = label,
            Reason = reason
        };
    }

    private static string? Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()?.Trim()
            : null;

    /// <summary>
    /// Makes model-supplied text safe to show: no control characters, no angle
    /// brackets (so nothing can read as markup if a renderer ever formats it),
    /// bounded length.
    /// </summary>
    private static string Clean(string? s, int max) {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        // Control characters, including newlines and tabs, are removed rather than replaced, so
        // "a\nb" becomes "ab".
        var filtered = new string(s.Where(ch => !char.IsControl(ch)).ToArray())
            .Replace('<', '‹').Replace('>', '›').Trim();
        return filtered.Length > max ? filtered[..max].TrimEnd() + "…" : filtered;
    }

    /// <summary>
    /// Three or more line breaks become exactly two. A "\r\n" run is replaced by plain "\n\n".
    /// </summary>
    private static string CollapseBlankLines(string s) => Regex.Replace(s, @"(\r?\n){3,}", "\n\n");
}

/// <summary>
/// Local Ollama host: http://127.0.0.1:11434 by default.
///
/// Setup is guided in the app so a non-technical user never drops to a
/// terminal: detect the install, start the app, and fetch a suggested model
/// (llama3.2). Tags are only listed when Ollama is running.
/// </summary>
public sealed class OllamaProvider : IAiProvider {
    public const string DefaultBaseUrl = "http://127.0.0.1:11434";
    public const string DownloadUrl = "https://ollama.com/download";

    /// <summary>The model Telsavo invites you to use: small and plain-English.</summary>
    public const string SuggestedModel = "llama3.2";

    /// <summary>Models offered for guided download (names only, no tags).</summary>
    public static readonly IReadOnlyList<string> GuidedModels = ["llama3.2", "qwen2.5", "mistral", "phi3"];

    public const string NotInstalledMessage =
        "Ollama is not installed on this PC. Download it free from https://ollama.com/download, then run: ollama pull llama3.2. Or choose another provider in AI Port, Providers.";

    public const string NotRunningMessage =
        "Ollama is installed but not running. Start Ollama from the Start menu, then send your question again.";

    private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ChatTimeout = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan PullTimeout = TimeSpan.FromMinutes(60);
    private static readonly TimeSpan StartWait = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly Func<bool> _isInstalled;

    public OllamaProvider(HttpClient http, Func<bool>? isInstalled = null) {
        _http = http;
        // The installed check can be swapped in, and DetectInstalled is used when none is given.
        _isInstalled = isInstalled ?? DetectInstalled;
    }

    public string Id => "ollama";
    public string DisplayName => "Local model (Ollama)";
    public bool IsLocal => true;

    public AiProviderInfo Describe() => new() {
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
    /// Fast installed check without running processes: looks for the per-user
    /// install path. Used only for copy (“install” vs “start”).
    /// </summary>
    public static bool DetectInstalled() {
        // Checks the per-user install path only. An install elsewhere reads as not installed, and
        // any exception reads as false.
        try {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var perUser = Path.Combine(local, "Programs", "Ollama", "ollama.exe");
            if (File.Exists(perUser)) return true;
        }
        catch {
            /* ignore */
        }
        return false;
    }

    /// <summary>
    /// Lists installed model names via GET /api/tags, and, when the user asked
    /// for a specific model, confirms that ONE exists (a running server with
    /// zero pulled models is a real trap, so this cannot be inferred).
    /// </summary>
    public async Task<AiProviderStatus> CheckAsync(AiProviderConfig config, CancellationToken ct) {
        string baseUrl;
        try {
            baseUrl = AiHttp.ValidateBaseUrl(config.BaseUrl ?? DefaultBaseUrl, loopbackOnly: true);
        }
        catch (AiProviderException ex) {
            return AiHttp.StatusFromException(Id, ex);
        }

        try {
            using var req = new HttpRequestMessage(HttpMethod.Get, baseUrl + "/api/tags");
            using var doc = await AiHttp.SendJsonAsync(_http, req, CheckTimeout, ct).ConfigureAwait(false);
            var models = ParseTags(doc.RootElement);
            var wanted = (config.Model ?? string.Empty).Trim();

            // An empty model list reports needs_model even when no model was requested.
            if (models.Count == 0) {
                return new AiProviderStatus {
                    ProviderId = Id, Ok = false, State = "needs_model", Reachable = true,
                    NeedsModel = true, Models = [],
                    Message = $"Ollama is running but no model is installed yet. Run: ollama pull {SuggestedModel}"
                };
            }

            // A wanted name without a tag matches any tag, so "llama3.2" matches "llama3.2:latest"
            // or "llama3.2:1b". A tagged name like "llama3.2:1b" must match exactly. Comparisons
            // ignore case.
            if (!string.IsNullOrEmpty(wanted) &&
                !models.Any(m => m.Equals(wanted, StringComparison.OrdinalIgnoreCase) ||
                                 m.StartsWith(wanted + ":", StringComparison.OrdinalIgnoreCase))) {
                return new AiProviderStatus {
                    ProviderId = Id, Ok = false, State = "needs_model", Reachable = true,
                    NeedsModel = true, Models = models,
                    Message = $"Ollama is running, but the model '{wanted}' is not installed locally. Run: ollama pull {wanted}"
                };
            }

            return new AiProviderStatus {
                ProviderId = Id, Ok = true, State = "ready", Reachable = true,
                HasKey = false, KeyValid = true, Models = models,
                Message = "Ready: the conversation runs on your PC."
            };
        }
        catch (AiProviderException ex) when (ex.Code == "unreachable") {
            var installed = _isInstalled();
            return new AiProviderStatus {
                ProviderId = Id, Ok = false, State = installed ? "not_running" : "not_installed",
                Message = installed ? NotRunningMessage : NotInstalledMessage,
                HelpUrl = DownloadUrl
            };
        }
        catch (AiProviderException ex) {
            return AiHttp.StatusFromException(Id, ex);
        }
    }

    /// <summary>Full installed path to the Ollama tray/server app, if installed.</summary>
    public static string AppPath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Ollama", "ollama app.exe");

    /// <summary>
    /// Launches the installed Ollama app (async, UseShellExecute) and waits for
    /// the API to answer. Returns the final probe status.
    /// </summary>
    public async Task<AiProviderStatus> StartAsync(AiProviderConfig config, CancellationToken ct) {
        var probe = await CheckAsync(config, ct).ConfigureAwait(false);
        // Any state other than not_running is returned at once, including ready and not_installed,
        // so the app is never launched when the server already answers.
        if (probe.State != "not_running") return probe;

        var exe = AppPath();
        if (!File.Exists(exe)) {
            return new AiProviderStatus {
                ProviderId = Id, Ok = false, State = "not_running",
                Message = NotRunningMessage, HelpUrl = DownloadUrl
            };
        }

        try {
            var psi = new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe)! };
            // Launched, no wait. Disposing the Process handle releases it without stopping the
            // launched app.
            using var p = Process.Start(psi);
        }
        catch {
            return new AiProviderStatus {
                ProviderId = Id, Ok = false, State = "not_running",
                Message = NotRunningMessage, HelpUrl = DownloadUrl
            };
        }

        // Polls about once a second for 20 seconds. Each probe can itself wait up to 15 seconds,
        // so the total can run well past 20. Cancelling ct throws out of Task.Delay instead of
        // returning a status.
        var deadline = DateTime.UtcNow + StartWait;
        while (DateTime.UtcNow < deadline) {
            await Task.Delay(1000, ct).ConfigureAwait(false);
            probe = await CheckAsync(config, ct).ConfigureAwait(false);
            if (probe.State != "not_running") return probe;
        }

        // Returned after the deadline, normally still not_running.
        return probe;
    }

    /// <summary>
    /// Guided model download (/api/pull, single non-streamed response) so the
    /// user is not told to run a terminal. Only names from GuidedModels are
    /// accepted. On success re-checks and reports ready for that model.
    /// </summary>
    public async Task<AiProviderStatus> PullAsync(
        AiProviderConfig config, string model, CancellationToken ct) {
        var name = (model ?? string.Empty).Trim();
        // Membership ignores case, but the name is sent with the caller's casing.
        if (!GuidedModels.Contains(name, StringComparer.OrdinalIgnoreCase)) {
            return new AiProviderStatus {
                ProviderId = Id, Ok = false, State = "invalid_model",
                Message = "Choose one of the suggested models to download."
            };
        }

        string baseUrl;
        try {
            baseUrl = AiHttp.ValidateBaseUrl(config.BaseUrl ?? DefaultBaseUrl, loopbackOnly: true);
        }
        catch (AiProviderException ex) {
            return AiHttp.StatusFromException(Id, ex);
        }

        try {
            using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/pull") {
                Content = AiHttp.JsonBody(new { model = name, stream = false })
            };
            // The response body is not inspected. Success of the request is all that counts, and
            // with stream false it arrives only when the pull ends, hence the 60-minute timeout.
            using var doc = await AiHttp.SendJsonAsync(_http, req, PullTimeout, ct).ConfigureAwait(false);
        }
        catch (AiProviderException ex) when (ex.Code == "unreachable") {
            var installed = _isInstalled();
            return new AiProviderStatus {
                ProviderId = Id, Ok = false, State = installed ? "not_running" : "not_installed",
                Message = installed ? NotRunningMessage : NotInstalledMessage,
                HelpUrl = DownloadUrl
            };
        }
        catch (AiProviderException ex) {
            return AiHttp.StatusFromException(Id, ex);
        }

        // Re-checks with Model set to the pulled name, so ready means that specific model is now
        // listed.
        return await CheckAsync(new AiProviderConfig {
            BaseUrl = config.BaseUrl,
            Model = name,
            ApiKey = null
        }, ct).ConfigureAwait(false);
    }

    public static List<string> ParseTags(JsonElement root) {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("models", out var models))
            return [];
        var names = AiHttp.ReadStringList(models, "name", 200);
        // Falls back to the "model" field only when no "name" values were read.
        if (names.Count == 0) names = AiHttp.ReadStringList(models, "model", 200);
        // Names differing only in case collapse to one entry, sorted without regard to case.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task<AiReply> ChatAsync(AiRequest request, CancellationToken ct) {
        // Unlike CheckAsync, problems here throw AiProviderException instead of returning a
        // status.
        var baseUrl = AiHttp.ValidateBaseUrl(request.Config.BaseUrl ?? DefaultBaseUrl, loopbackOnly: true);
        var model = request.Config.Model;
        if (string.IsNullOrWhiteSpace(model))
            throw new AiProviderException("needs_model", "Choose a local model in Providers first.");

        // The system message always comes first, before every conversation message.
        var messages = new List<object> { new { role = "system", content = request.SystemPrompt } };
        messages.AddRange(request.Messages.Select(m => new { role = m.Role, content = m.Content }));

        var body = new { model, messages, stream = false, options = new { num_predict = request.MaxOutputTokens } };
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/chat") { Content = AiHttp.JsonBody(body) };

        JsonDocument doc;
        try {
            doc = await AiHttp.SendJsonAsync(_http, req, ChatTimeout, ct).ConfigureAwait(false);
        }
        catch (AiProviderException ex) when (ex.Code == "unreachable") {
            // Keeps the "unreachable" code but swaps in the install or start guidance.
            throw new AiProviderException("unreachable", _isInstalled() ? NotRunningMessage : NotInstalledMessage);
        }

        using (doc) {
            var root = doc.RootElement;
            string? text = null;
            if (root.TryGetProperty("message", out var msg)
                && msg.ValueKind == JsonValueKind.Object
                && msg.TryGetProperty("content", out var c)
                && c.ValueKind == JsonValueKind.String)
                text = c.GetString();

            // A reply with no message.content string, or only whitespace, is treated the same as
            // an empty answer.
            if (string.IsNullOrWhiteSpace(text))
                throw new AiProviderException("provider_error", "The local model returned an empty answer. Try again or choose another model.");

            return new AiReply { Text = AiHttp.CapReply(text), Model = model };
        }
    }
}
