using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Telsavo Local AI Integration Bridge (TelsavoMCP).
/// Hosts a loopback-only (127.0.0.1) JSON-RPC 2.0 Model Context Protocol (MCP) server
/// allowing user-authorised AI assistants (Claude Desktop, ChatGPT, Gemini, Cursor, etc.)
/// to inspect system health and run safe Windows maintenance tools under explicit desktop UI approval.
/// </summary>
public sealed class AiMcpServerService : IDisposable
{
    /// <summary>
    /// Reported in initialize replies, on the dashboard and by the health endpoint as the protocol
    /// revision this server speaks.
    /// </summary>
    private const string McpProtocolVersion = "2025-03-26";
    /// <summary>
    /// Checked by ReadBoundedBodyAsync: 256 * 1024 = 262144 bytes, so a body of exactly that size
    /// passes and one byte more gets a 413.
    /// </summary>
    private const int MaxRequestBodyBytes = 256 * 1024; // 256 KB streaming guard

    /// <summary>
    /// Serializes access to _config, _auditLog, _listener, _verifiedTokenCache and the usage-flush
    /// fields; _pendingApprovals is a concurrent dictionary and is changed outside this lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Keyed by approval id, ignoring case; whichever path settles an entry first (UI decision,
    /// timeout, revoke, premium loss, prune or dispose) wins through TryRemove, so each approval is
    /// resolved once.
    /// </summary>
    private readonly ConcurrentDictionary<string, PendingApprovalRuntime> _pendingApprovals = new(StringComparer.OrdinalIgnoreCase);
    private readonly ActionLogService _log;
    private readonly SystemHealthService _health;
    private readonly DiskCleanupService _cleanup;
    private readonly WingetUpdateService _winget;
    private readonly AppInventoryAndUnusedService _appInventory;
    private readonly DriverManagerService _drivers;
    private readonly RegistryRepairService _registry;
    private readonly StartupAndShellService _startup;
    private readonly DuplicateFinderService _duplicates;
    private readonly RestorePointService _restorePoints;
    private readonly AutomationService _automation;
    /// <summary>
    /// Pushes named events to the desktop UI, such as "ai.approvalRequired", "ai.approvalResolved",
    /// "ai.navigate" and "ai.auditUpdated".
    /// </summary>
    private readonly Action<string, object?> _emitEvent;
    private readonly ISafetyPolicyProvider _policy;

    // Concurrency, abuse, and bounded-config hardening.
    private readonly SemaphoreSlim _concurrencyGate = new(8, 8);
    /// <summary>
    /// Tracks failed authentications per token key; IsLocked is checked before any hashing, and
    /// RegisterFailure decides whether a failure gets its own audit entry.
    /// </summary>
    private readonly McpAuthFailureThrottle _authThrottle = new();
    /// <summary>
    /// Maps the unsalted SHA-256 hex fingerprint of a presented token to an agent id, so a repeat
    /// request skips salted hashing against each agent; it is reset when it grows past 256 entries
    /// and pruned on revoke.
    /// </summary>
    private readonly Dictionary<string, string> _verifiedTokenCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Period of the usage timer and the minimum gap FlushUsageIfDue keeps between usage-only
    /// config writes.
    /// </summary>
    private static readonly TimeSpan UsageFlushInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Evaluated on every request and start attempt; IsPremiumAllowed treats an exception from it
    /// as inactive.
    /// </summary>
    private readonly Func<bool> _isPremiumActive;
    /// <summary>
    /// Incremented atomically on each successful config write and read through ConfigWriteCount.
    /// </summary>
    private int _configWriteCount;

    private readonly string _configPath;
    private readonly string _auditPath;

    /// <summary>
    /// Live, mutable copy of the decrypted config; each change is followed by SaveConfigInternal
    /// while _lock is held.
    /// </summary>
    private StoredAiBridgeConfig _config;
    /// <summary>
    /// Newest entry first, capped at 300 by RecordAudit.
    /// </summary>
    private List<AiAuditLogEntry> _auditLog;
    /// <summary>
    /// Set when authentication bumps usage counters and cleared by any successful config save, so a
    /// save made for another reason also persists usage.
    /// </summary>
    private bool _usageDirty;
    /// <summary>
    /// Starts at construction time, so the first throttled usage flush cannot happen until a full
    /// interval has passed.
    /// </summary>
    private DateTime _lastUsageFlushUtc = DateTime.UtcNow;
    /// <summary>
    /// Fires FlushUsageIfDue every 60 seconds on a thread-pool thread; Dispose stops it before the
    /// final forced flush.
    /// </summary>
    private readonly Timer _usageFlushTimer;
    /// <summary>
    /// Non-null only after a listener started successfully; StopListenerInternal sets it back to
    /// null.
    /// </summary>
    private HttpListener? _listener;
    /// <summary>
    /// Cancelled on stop to end the accept loop and to cancel in-flight request handling, including
    /// approval waits.
    /// </summary>
    private CancellationTokenSource? _serverCts;
    /// <summary>
    /// Reason for the last failed or refused start, shown on the dashboard; cleared at the
    /// beginning of each start attempt.
    /// </summary>
    private string? _lastServerError;
    private bool _disposed;

    // Dashboard Quick route allowlist — validated at the JSON-RPC boundary before app navigation.
    private static readonly HashSet<string> ValidUiRoutes = new(StringComparer.OrdinalIgnoreCase)
    {
        "dashboard", "automation", "drivers", "apps", "unused", "storage", "cleanup",
        "duplicates", "fshealth", "startup", "privacy", "recovery", "account", "aibridge"
    };

    /// <summary>
    /// Stores the services, resolves the storage folder, loads config and audit log, starts the
    /// usage timer and, when allowAutoStart is true and the stored config is enabled, starts the
    /// listener. With allowAutoStart false the listener stays stopped until SetEnabledAndPort or
    /// EnforcePremiumState starts it.
    /// </summary>
    public AiMcpServerService(
        ActionLogService log,
        SystemHealthService health,
        DiskCleanupService cleanup,
        WingetUpdateService winget,
        AppInventoryAndUnusedService appInventory,
        DriverManagerService drivers,
        RegistryRepairService registry,
        StartupAndShellService startup,
        DuplicateFinderService duplicates,
        RestorePointService restorePoints,
        AutomationService automation,
        Action<string, object?> emitEvent,
        string? customBaseDir = null,
        bool allowAutoStart = true,
        ISafetyPolicyProvider? policy = null,
        Func<bool>? isPremiumActive = null)
    {
        _log = log;
        // Without a premium callback the gate reports inactive, so the listener never starts and
        // every HTTP request gets 403.
        _isPremiumActive = isPremiumActive ?? (() => false);
        _health = health;
        _cleanup = cleanup;
        _winget = winget;
        _appInventory = appInventory;
        _drivers = drivers;
        _registry = registry;
        _startup = startup;
        _duplicates = duplicates;
        _restorePoints = restorePoints;
        _automation = automation;
        _emitEvent = emitEvent;
        _policy = policy ?? new SafetyPolicyProvider();

        // A blank or whitespace customBaseDir falls back to the action log's directory; the folder
        // is created before the file paths below are built from it.
        string baseDir = string.IsNullOrWhiteSpace(customBaseDir) ? log.BaseDirectory : customBaseDir;
        Directory.CreateDirectory(baseDir);

        _configPath = Path.Combine(baseDir, "ai-bridge-config.dpapi");
        _auditPath = Path.Combine(baseDir, "ai-audit-log.json");

        // Loading must come before the timer and the auto-start, since both read _config.
        _config = LoadConfigInternal();
        _auditLog = LoadAuditLogInternal();

        // Due time and period are both 60 seconds, so the first tick comes one interval after
        // construction.
        _usageFlushTimer = new Timer(_ => FlushUsageIfDue(), null, UsageFlushInterval, UsageFlushInterval);

        if (allowAutoStart && _config.Enabled)
        {
            // Called without _lock because no other thread can reach this instance yet.
            StartListenerInternal();
        }
    }

    /// <summary>
    /// Builds a UI snapshot: expired approvals are rejected first, then agents and pending
    /// approvals are listed newest first and the first 100 audit entries are taken, which are the
    /// newest because RecordAudit inserts at the front. ServerRunning reflects the live listener
    /// rather than the Enabled flag, so an enabled bridge that failed to start shows Enabled true,
    /// ServerRunning false and the reason in LastServerError.
    /// </summary>
    public AiIntegrationDashboardState GetDashboardState()
    {
        // Runs outside _lock because it only touches the concurrent approval map.
        PruneExpiredApprovals();
        lock (_lock)
        {
            return new AiIntegrationDashboardState
            {
                Enabled = _config.Enabled,
                ServerRunning = _listener?.IsListening == true,
                Port = _config.Port,
                EndpointUrl = $"http://127.0.0.1:{_config.Port}/mcp",
                ProtocolVersion = McpProtocolVersion,
                RequireApprovalForSensitiveActions = true,
                LastServerError = _lastServerError,
                Agents = _config.Agents.Select(ToPublicAgent).OrderByDescending(a => a.CreatedUtc).ToList(),
                PendingApprovals = _pendingApprovals.Values.Select(p => p.Info).OrderByDescending(p => p.RequestedUtc).ToList(),
                AuditLog = _auditLog.Take(100).ToList()
            };
        }
    }

    // ---------------------------------------------------------------------------
    // Bridge Configuration & Lifecycle
    // ---------------------------------------------------------------------------
    public AiIntegrationDashboardState SetEnabledAndPort(bool enabled, int? port = null)
    {
        // Saves the flag and port, then brings the listener in line: disabling stops it, and
        // enabling restarts it when the port changed or it is not listening. A given port is
        // clamped to 1024–65535, so 80 becomes 1024 and 70000 becomes 65535; omitting it keeps the
        // current port. The state is built after the lock is released because GetDashboardState
        // takes the lock itself.
        lock (_lock)
        {
            int targetPort = port.HasValue ? Math.Clamp(port.Value, 1024, 65535) : _config.Port;
            // Compared before _config.Port is overwritten; after the assignment the two would
            // always match.
            bool restartNeeded = targetPort != _config.Port;

            _config.Enabled = enabled;
            _config.Port = targetPort;
            SaveConfigInternal();

            if (!enabled)
            {
                StopListenerInternal();
            }
            else if (restartNeeded || _listener?.IsListening != true)
            {
                // Stopping first releases the old prefix before the new one is bound; a failed
                // start is reported through LastServerError, not thrown.
                StopListenerInternal();
                StartListenerInternal();
            }
        }

        return GetDashboardState();
    }

    // ---------------------------------------------------------------------------
    // Agent Management (Generate Bearer Token, list scopes)
    // ---------------------------------------------------------------------------
    public AiAgentCreationResult CreateAgent(string name, string providerHint, List<string> permissions)
    {
        // Returns the plain token exactly once; only a random 16-byte salt and SHA-256 of salt
        // plus token are stored. Names shorter than 2 characters after trimming are refused, so "
        // a " fails. Unknown scopes are dropped and an empty result falls back to read_health. The
        // result also carries a client config snippet pointing at the current port with the token
        // in an Authorization header.
        string safeName = (name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(safeName) || safeName.Length < 2)
        {
            return new AiAgentCreationResult { Success = false, Message = "Agent name must be at least 2 characters." };
        }

        var normalizedScopes = SanitizePermissions(permissions);
        if (normalizedScopes.Count == 0)
        {
            normalizedScopes.Add("read_health"); // Default safe read scope
        }

        // Generate secure 32-byte random bearer token string (URL-safe Base64)
        string plainToken = "hpc_ai_" + Base64Url(RandomNumberGenerator.GetBytes(32));
        // A fresh salt per agent makes equal tokens hash differently; AuthenticateBearerToken must
        // call HashToken the same way to match.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        // Hashing happens before taking _lock, so the lock is held only for the list update and
        // save.
        byte[] hash = HashToken(plainToken, salt);

        StoredAiAgentRecord record;
        int currentPort;
        lock (_lock)
        {
            // The id is "agt_" plus the first 10 hex digits of a new GUID. The token is 50
            // characters, since 32 bytes encode to 43 unpadded base64url characters after the
            // 7-character prefix; the preview keeps the first 11 characters (prefix plus 4) and
            // the last 4.
            record = new StoredAiAgentRecord
            {
                AgentId = "agt_" + Guid.NewGuid().ToString("N")[..10],
                Name = safeName,
                ProviderHint = string.IsNullOrWhiteSpace(providerHint) ? "MCP Compatible" : providerHint.Trim(),
                Enabled = true,
                Permissions = normalizedScopes,
                TokenSaltBase64 = Convert.ToBase64String(salt),
                TokenHashBase64 = Convert.ToBase64String(hash),
                TokenPreview = plainToken[..11] + "…" + plainToken[^4..],
                CreatedUtc = DateTime.UtcNow
            };
            _config.Agents.Add(record);
            // Read under the same lock as the save, so the snippet's port matches the stored
            // config.
            currentPort = _config.Port;
            SaveConfigInternal();
        }

        // Logs the name, id and scopes only, never the token.
        _log.LogInfo("AiBridge", $"Created authorised AI agent '{record.Name}' ({record.AgentId}) with scopes: {string.Join(", ", record.Permissions)}.");

        // Serialized with JsonOptions, so the snippet is indented and uses camelCase keys.
        string jsonConfig = JsonSerializer.Serialize(new
        {
            mcpServers = new Dictionary<string, object>
            {
                ["garmevo"] = new
                {
                    type = "http",
                    url = $"http://127.0.0.1:{currentPort}/mcp",
                    headers = new Dictionary<string, string>
                    {
                        ["Authorization"] = $"Bearer {plainToken}"
                    }
                }
            }
        }, JsonOptions);

        return new AiAgentCreationResult
        {
            Success = true,
            Message = $"Authorised AI agent '{record.Name}'. Copy its one-time Bearer token now — it will never be shown again.",
            Agent = ToPublicAgent(record),
            OneTimeBearerToken = plainToken,
            McpClientConfigSnippet = jsonConfig,
            State = GetDashboardState()
        };
    }

    public AiIntegrationDashboardState UpdateAgent(string agentId, bool? enabled, List<string>? permissions)
    {
        lock (_lock)
        {
            // An unknown id changes nothing and still returns the state. A null argument leaves
            // that field as is; a permissions list is sanitised again and may end up empty, after
            // which tools/list returns no tools for that agent. Disabling leaves the token cache
            // alone because AuthenticateBearerToken checks Enabled on every request.
            var agent = _config.Agents.FirstOrDefault(a => a.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase));
            if (agent != null)
            {
                if (enabled.HasValue) agent.Enabled = enabled.Value;
                if (permissions != null) agent.Permissions = SanitizePermissions(permissions);
                SaveConfigInternal();
            }
        }
        return GetDashboardState();
    }

    public AiIntegrationDashboardState RevokeAgent(string agentId)
    {
        // Removes the agent and its cached token fingerprints under the lock, then rejects its
        // pending approvals outside it, so each waiting tool call returns a denied outcome and the
        // UI gets reason "revoked".
        lock (_lock)
        {
            var agent = _config.Agents.FirstOrDefault(a => a.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase));
            if (agent != null)
            {
                _config.Agents.Remove(agent);
                // ToList takes the keys first because the dictionary cannot be modified while it
                // is enumerated.
                foreach (var stale in _verifiedTokenCache.Where(kv => kv.Value == agent.AgentId).Select(kv => kv.Key).ToList()) _verifiedTokenCache.Remove(stale);
                SaveConfigInternal();
                _log.LogInfo("AiBridge", $"Revoked AI agent '{agent.Name}' ({agent.AgentId}).");
            }
        }

        // Cancel any pending approvals requested by this agent
        foreach (var pending in _pendingApprovals.Where(p => p.Value.Info.AgentId.Equals(agentId, StringComparison.OrdinalIgnoreCase)).ToList())
        {
            // TryRemove keeps a concurrent UI decision or timeout for the same approval from also
            // resolving it.
            if (_pendingApprovals.TryRemove(pending.Key, out var run))
            {
                run.DecisionTcs.TrySetResult(false);
                _emitEvent("ai.approvalResolved", new { approvalId = pending.Key, approved = false, reason = "revoked" });
            }
        }

        return GetDashboardState();
    }

    // ---------------------------------------------------------------------------
    // Approval Workflow Handshake (User clicks Approve/Deny in Telsavo UI)
    // ---------------------------------------------------------------------------
    public AiIntegrationDashboardState ResolveApproval(string approvalId, bool approved)
    {
        // Called by the UI; an unknown, expired or already settled id does nothing. Removing
        // before setting the result means only one path completes the wait in
        // RequestUserApprovalAsync, and since the completion source runs continuations
        // asynchronously, the approved tool does not run on the caller's thread.
        if (_pendingApprovals.TryRemove(approvalId, out var run))
        {
            run.DecisionTcs.TrySetResult(approved);
            _emitEvent("ai.approvalResolved", new { approvalId, approved });
        }
        return GetDashboardState();
    }

    /// <summary>
    /// Empties the in-memory log and rewrites the audit file as an empty list.
    /// </summary>
    public AiIntegrationDashboardState ClearAuditLog()
    {
        lock (_lock)
        {
            _auditLog.Clear();
            SaveAuditLogInternal();
        }
        return GetDashboardState();
    }

    // ---------------------------------------------------------------------------
    // Premium gate (TelsavoMCP Port is a Premium surface)
    // ---------------------------------------------------------------------------
    private bool IsPremiumAllowed
    {
        // A throwing premium check counts as inactive, so the gate stays closed on failure.
        get { try { return _isPremiumActive(); } catch { return false; } }
    }

    /// <summary>
    /// Read under _lock because start and stop replace the listener.
    /// </summary>
    public bool IsListening { get { lock (_lock) return _listener?.IsListening == true; } }

    /// <summary>
    /// Called by the app-level Premium gate. When Premium is not active the MCP listener is stopped
    /// and any pending approvals are rejected. Agents are kept so reactivating Premium restores them.
    /// </summary>
    public void EnforcePremiumState()
    {
        // After Dispose nothing is stopped or restarted here.
        if (_disposed) return;
        bool allowed = IsPremiumAllowed;
        bool stoppedNow = false;

        lock (_lock)
        {
            // The stop branch only needs a listener object to exist; the start branch also needs
            // the stored Enabled flag, so a disabled bridge stays stopped when premium becomes
            // active.
            if (!allowed && _listener != null)
            {
                StopListenerInternal();
                stoppedNow = true;
            }
            else if (allowed && _config.Enabled && _listener?.IsListening != true)
            {
                StartListenerInternal();
            }
        }

        // Logging and approval rejection run after the lock is released, and only when this call
        // stopped the listener; the event call is wrapped so a failing UI handler cannot break the
        // loop.
        if (stoppedNow)
        {
            _log.LogInfo("AiBridge", "Telsavo Premium is not active: the local MCP bridge was stopped (agents and settings kept).");
            foreach (var p in _pendingApprovals.ToArray())
            {
                if (_pendingApprovals.TryRemove(p.Key, out var run))
                {
                    run.DecisionTcs.TrySetResult(false);
                    try { _emitEvent("ai.approvalResolved", new { approvalId = p.Key, approved = false, reason = "premium_inactive" }); } catch { }
                }
            }
        }
    }

    private void StartListenerInternal()
    {
        _lastServerError = null;
        // A premium refusal only logs and leaves LastServerError null.
        if (!IsPremiumAllowed)
        {
            _log.LogInfo("AiBridge", "AI Port is part of Telsavo Premium: the local MCP bridge was not started.");
            return;
        }

        // Hard security constraint: refuse to start the MCP server when running as admin.
        if (ElevationHelper.IsAdministrator())
        {
            _lastServerError = "Security Guard (P0-15): AI/MCP server cannot run while Telsavo is elevated as Administrator. Launch Telsavo as a standard user.";
            _log.LogInfo("AiBridge", _lastServerError);
            return;
        }

        try
        {
            string prefix = $"http://127.0.0.1:{_config.Port}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();

            // Assigned only after Start succeeded, so a failed start never leaves a half-built
            // listener in the field.
            _listener = listener;
            _serverCts = new CancellationTokenSource();
            var ct = _serverCts.Token;

            // The loop receives this listener instance and this token, so a restart's new listener
            // never shares the old loop.
            Task.Run(() => AcceptLoopAsync(listener, ct), ct);
            _log.LogInfo("AiBridge", $"Telsavo MCP Server listening strictly on loopback {prefix}mcp");
        }
        catch (Exception ex)
        {
            _lastServerError = $"Could not start local MCP listener on 127.0.0.1:{_config.Port}: {ex.Message}";
            _log.LogError("AiBridge.Start", ex);
        }
    }

    /// <summary>
    /// Each step is wrapped so a listener that already failed or was closed still finishes
    /// teardown, and every access is null-conditional so it also works when nothing is running.
    /// Cancelling first stops more work being dispatched; stopping the listener makes a pending
    /// GetContextAsync throw, which ends AcceptLoopAsync.
    /// </summary>
    private void StopListenerInternal()
    {
        try { _serverCts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        try { _listener?.Close(); } catch { }
        _listener = null;
        _serverCts?.Dispose();
        _serverCts = null;
    }

    /// <summary>
    /// Accepts connections until the token is cancelled or the listener stops; any exception from
    /// GetContextAsync, including the one raised by Stop, ends the loop. Each request runs on its
    /// own task and is not awaited, so a slow tool call or approval wait does not hold up the next
    /// accept.
    /// </summary>
    private async Task AcceptLoopAsync(HttpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await listener.GetContextAsync();
            }
            catch
            {
                break;
            }

            _ = Task.Run(() => HandleHttpContextAsync(ctx, ct), ct);
        }
    }

    /// <summary>
    /// Handles one request in this order: concurrency slot, premium gate, Host and Origin checks,
    /// unauthenticated GET health probe, route check, failure throttle, token authentication,
    /// bounded body read, JSON-RPC dispatch. Host and Origin run before the health probe, so even
    /// that probe is refused for a foreign Host. The throttle runs before authentication, so a
    /// locked token key costs no hashing. Unhandled exceptions become a 500 JSON-RPC error.
    /// </summary>
    private async Task HandleHttpContextAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        var req = ctx.Request;
        var resp = ctx.Response;

        // Set first so every response, including errors, is labelled as JSON.
        resp.ContentType = "application/json; charset=utf-8";

        // Cap concurrent in-flight MCP requests (slot held for the whole method, released in finally).
        if (!await _concurrencyGate.WaitAsync(0, ct))
        {
            // A zero timeout means a ninth concurrent request is refused at once with 429 rather
            // than queued; the slot was not taken, so this path must not release it.
            try { await WriteJsonAsync(resp, 429, JsonRpcError(null, -32029, "Too many concurrent MCP requests. Try again shortly.")); } catch { }
            return;
        }

        try
        {
            if (!IsPremiumAllowed)
            {
                await WriteJsonAsync(resp, 403, new { error = "premium_required", message = "The Telsavo AI Port needs an active Telsavo Premium licence." });
                return;
            }

            int boundPort;
            // Read under the lock because SetEnabledAndPort can change the port while requests are
            // in flight.
            lock (_lock) { boundPort = _config.Port; }

            // Host header must be loopback (DNS-rebinding guard).
            if (!IsAllowedHostHeader(req.UserHostName, boundPort))
            {
                await WriteJsonAsync(resp, 403, new { error = "Forbidden: Telsavo MCP Bridge accepts loopback Host headers only." });
                return;
            }

            // Any browser Origin other than the bound loopback authority is blocked.
            if (!IsAllowedOrigin(req.Headers["Origin"], boundPort))
            {
                await WriteJsonAsync(resp, 403, new { error = "Forbidden: Cross-origin browser requests are blocked." });
                return;
            }

            // Enforce bounded JSON-RPC endpoint boundaries
            string path = (req.Url?.AbsolutePath ?? "/").TrimEnd('/');
            // Trailing slashes were trimmed, so "/" becomes "" and "/health/" becomes "/health";
            // both answer a GET without a token.
            if (req.HttpMethod == "GET" && (path == "/health" || path == ""))
            {
                // Public health check (no token required but loopback only)
                await WriteJsonAsync(resp, 200, new
                {
                    identifier = "Telsavo Local MCP Bridge",
                    transport = "MCP",
                    protocolVersion = McpProtocolVersion,
                    endpoint = $"http://127.0.0.1:{_config.Port}/mcp",
                    book_safe = true
                });
                return;
            }

            // Only POST to /mcp or its alias /rpc reaches authentication; a GET /mcp, for
            // instance, gets 404.
            if (req.HttpMethod != "POST" || (path != "/mcp" && path != "/rpc"))
            {
                await WriteJsonAsync(resp, 404, new { error = "Not Found. Send JSON-RPC 2.0 POST requests to /mcp." });
                return;
            }

            // Authenticate via Bearer Token
            string authHeader = req.Headers["Authorization"] ?? string.Empty;
            // The scheme match ignores case; a header without the "Bearer " prefix gives an empty
            // token, which fails authentication and is counted by the throttle like any other bad
            // token.
            string token = authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                ? authHeader["Bearer ".Length..].Trim()
                : string.Empty;

            // KeyFor gets the raw, possibly empty token, so all missing-token failures share the
            // key it derives for that value.
            string throttleKey = McpAuthFailureThrottle.KeyFor(token);
            if (_authThrottle.IsLocked(throttleKey, DateTime.UtcNow))
            {
                await WriteJsonAsync(resp, 429, JsonRpcError(null, -32029, "Too many failed authentication attempts with this token. Try again in about a minute."));
                return;
            }

            // Authentication also bumps the agent's usage counters, so it runs once per request
            // and before the body is read.
            var agent = AuthenticateBearerToken(token);
            if (agent == null)
            {
                RecordAuthFailure(throttleKey, "Rejected invalid or missing Bearer token.");
                await WriteJsonAsync(resp, 401, JsonRpcError(null, -32001, "Unauthorised: Valid Telsavo AI Agent Bearer token required."));
                return;
            }

            // Stream-read the request body, enforcing the 256 KB size cap.
            var (allowed, body) = await ReadBoundedBodyAsync(req.InputStream, MaxRequestBodyBytes, ct);

            // An oversized body is not drained; the 413 is written straight away.
            if (!allowed)
            {
                await WriteJsonAsync(resp, 413, JsonRpcError(null, -32600, "Payload too large (exceeds 256 KB streaming limit)."));
                return;
            }

            // Notifications come back as status 202 with a null payload, which must be handled
            // before WriteJsonAsync would serialize it.
            var (status, payload) = await ProcessMcpJsonRpcAsync(agent, body, ct);

            if (status == 202) // Notification (no body)
            {
                resp.StatusCode = 202;
                // Closing the output stream without writing bytes sends the 202 with an empty
                // body.
                resp.OutputStream.Close();
                return;
            }

            await WriteJsonAsync(resp, status, payload);
        }
        catch (Exception ex)
        {
            _log.LogError("AiBridge.Http", ex);
            try { await WriteJsonAsync(resp, 500, JsonRpcError(null, -32603, "Internal MCP server error.")); } catch { }
        }
        finally
        {
            // Runs for every request that acquired the slot, whichever path returned.
            _concurrencyGate.Release();
        }
    }

    /// <summary>Read a request body with a hard byte cap (no unbounded MemoryStream). Returns false when exceeded.</summary>
    public static async Task<(bool Allowed, string Body)> ReadBoundedBodyAsync(Stream input, int maxBytes, CancellationToken ct)
    {
        // Reads 8 KB chunks and counts bytes before copying, so memory stays near the cap: with
        // maxBytes 262144, 32 full chunks total exactly 262144 and pass, while a 33rd read of even
        // 1 byte makes 262145 and returns (false, ""). The body is decoded as UTF-8 only after the
        // stream ends; invalid byte sequences become replacement characters rather than failing.
        using var ms = new MemoryStream();
        var buffer = new byte[8192];
        int total = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
            if (read == 0) break;

            total += read;
            if (total > maxBytes)
            {
                return (false, string.Empty);
            }

            ms.Write(buffer, 0, read);
        }
        return (true, Encoding.UTF8.GetString(ms.ToArray()));
    }

    /// <summary>Origin allow-list for DNS-rebinding defence: only the bound loopback authority is permitted.</summary>
    public static bool IsAllowedOrigin(string? origin, int port)
    {
        // Null or empty means no Origin header, as non-browser clients send; a header of only
        // whitespace trims to "" and is refused on the next line.
        if (string.IsNullOrEmpty(origin)) return true; // no Origin header (non-browser client)
        string o = origin.Trim();
        if (o.Length == 0) return false;
        if (o.EndsWith('/')) o = o[..^1];
        return string.Equals(o, $"http://127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
            || string.Equals(o, $"http://localhost:{port}", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsAllowedHostHeader(string? host, int port)
    {
        string normalized = (host ?? string.Empty).Trim();
        return string.Equals(normalized, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, $"127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)
            || string.Equals(normalized, $"localhost:{port}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Registers the failure with the throttle and writes an audit entry only when the throttle's
    /// decision asks for one; that entry folds in the count skipped since the last one, such as
    /// "Rejected invalid or missing Bearer token. (+5 similar attempt(s) not logged individually)".
    /// </summary>
    private void RecordAuthFailure(string throttleKey, string outcome)
    {
        var decision = _authThrottle.RegisterFailure(throttleKey, DateTime.UtcNow);
        if (!decision.WriteAudit) return; // sampled during a burst
        string detail = decision.SuppressedSinceLastAudit > 0
            ? $"{outcome} (+{decision.SuppressedSinceLastAudit} similar attempt(s) not logged individually)"
            : outcome;
        // Audited under agent id "unknown" with zero duration because no agent was identified.
        RecordAudit("unknown", "Unauthorised Client", "auth", "", "Blocked (Auth)", detail, 0);
    }

    // ---------------------------------------------------------------------------
    // MCP JSON-RPC 2.0 Protocol Handler (Tools manifest & execution)
    // ---------------------------------------------------------------------------
    public async Task<(int StatusCode, object ResponsePayload)> ProcessMcpRequestAsync(string? bearerToken, string rawJsonRpc, CancellationToken ct = default)
    {
        // Serves callers that already hold the token and raw body, skipping the HTTP-level checks
        // but applying the same throttle and authentication before dispatch. A notification yields
        // (202, null), so callers must expect a null payload.
        var throttleKey = McpAuthFailureThrottle.KeyFor(bearerToken);
        if (_authThrottle.IsLocked(throttleKey, DateTime.UtcNow))
        {
            return (429, JsonRpcError(null, -32029, "Too many failed authentication attempts with this token. Try again in about a minute."));
        }

        var agent = AuthenticateBearerToken(bearerToken);
        if (agent == null)
        {
            RecordAuthFailure(throttleKey, "Rejected invalid Bearer token.");
            return (401, JsonRpcError(null, -32001, "Unauthorised: Valid Telsavo AI Agent Bearer token required."));
        }

        return await ProcessMcpJsonRpcAsync(agent, rawJsonRpc, ct);
    }

    private async Task<(int StatusCode, object ResponsePayload)> ProcessMcpJsonRpcAsync(StoredAiAgentRecord agent, string rawJsonRpc, CancellationToken ct)
    {
        // Malformed JSON gives 400 with code -32700 and a null id, a missing or non-string method
        // gives 400 with -32600, any "notifications/" method gives 202 with no payload, and an
        // unknown method gives 200 with -32601. Only initialize, ping, tools/list and tools/call
        // are served; the switch compares names case-sensitively, while the notification prefix
        // check ignores case.
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(rawJsonRpc);
        }
        catch
        {
            return (400, JsonRpcError(null, -32700, "Parse error: Invalid JSON."));
        }

        // The document owns pooled buffers, so every JsonElement taken from it must be used before
        // this block ends; tool handlers finish inside it because they are awaited here.
        using (doc)
        {
            var root = doc.RootElement;
            // The id keeps its JSON type in the reply: "abc" stays a string, 7 becomes a long, 1.5
            // a double, and null, objects or arrays become null.
            object? id = root.TryGetProperty("id", out var idEl) ? ExtractId(idEl) : null;
            string method = root.TryGetProperty("method", out var mEl) && mEl.ValueKind == JsonValueKind.String ? mEl.GetString() ?? string.Empty : string.Empty;

            // Passed on without shape checks; HandleToolCallAsync rejects anything that is not an
            // object.
            JsonElement? paramsEl = root.TryGetProperty("params", out var p) ? p : (JsonElement?)null;

            if (string.IsNullOrWhiteSpace(method))
            {
                return (400, JsonRpcError(id, -32600, "Invalid Request: Missing JSON-RPC method."));
            }

            // JSON-RPC notifications (initialized, notifications/*) require no response
            if (method.StartsWith("notifications/", StringComparison.OrdinalIgnoreCase))
            {
                return (202, null!);
            }

            switch (method)
            {
                case "initialize":
                    return (200, JsonRpcResult(id, new
                    {
                        protocolVersion = McpProtocolVersion,
                        capabilities = new
                        {
                            tools = new { listChanged = false }
                        },
                        serverInfo = new
                        {
                            name = "GarmeVo",
                            version = AppUpdaterService.GetRunningAssemblyVersion()
                        },
                        instructions = "Telsavo local PC maintenance MCP server. All sensitive/mutating tools enforce explicit user approval in Telsavo's desktop UI."
                    }));

                case "ping":
                    return (200, JsonRpcResult(id, new { }));

                case "tools/list":
                    // Lists only tools the agent's scopes allow, the same test tools/call applies
                    // before running one.
                    return (200, JsonRpcResult(id, new { tools = BuildPermittedToolManifest(agent) }));

                case "tools/call":
                    return await HandleToolCallAsync(agent, id, paramsEl, ct);

                default:
                    return (200, JsonRpcError(id, -32601, $"Method '{method}' not found."));
            }
        }
    }

    /// <summary>
    /// Resolves the tool by name, checks the agent holds its scope, runs it and writes one audit
    /// entry per call with elapsed milliseconds. Bad params and unknown names return JSON-RPC error
    /// -32602; scope denials, user denials and tool exceptions come back as a 200 tool result with
    /// isError true, so the client reads the reason as text. Exceptions are also written to the
    /// action log.
    /// </summary>
    private async Task<(int StatusCode, object ResponsePayload)> HandleToolCallAsync(StoredAiAgentRecord agent, object? id, JsonElement? @params, CancellationToken ct)
    {
        if (@params == null || @params.Value.ValueKind != JsonValueKind.Object)
        {
            return (200, JsonRpcError(id, -32602, "Invalid params for tools/call."));
        }

        string toolName = @params.Value.TryGetProperty("name", out var tn) && tn.ValueKind == JsonValueKind.String
            ? tn.GetString() ?? string.Empty : string.Empty;
        JsonElement? args = @params.Value.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object
            ? a : (JsonElement?)null;

        // Lookup ignores case, and the switch below uses the canonical toolDef.Name, so
        // "GARMEVO_AUDIT_DRIVERS" runs garmevo_audit_drivers.
        var toolDef = AllToolDefinitions.FirstOrDefault(t => t.Name.Equals(toolName, StringComparison.OrdinalIgnoreCase));
        if (toolDef == null)
        {
            // The name is audited as given, which is empty when params had no string name.
            RecordAudit(agent.AgentId, agent.Name, toolName, "", "Error", "Unknown tool name.", 0);
            return (200, JsonRpcError(id, -32602, $"Unknown Telsavo MCP tool '{toolName}'."));
        }

        // Check required scope permission
        if (!agent.Permissions.Contains(toolDef.RequiredScope, StringComparer.OrdinalIgnoreCase))
        {
            // Audited with the argument summary before returning, so denied calls appear in the
            // log alongside successful ones.
            RecordAudit(agent.AgentId, agent.Name, toolDef.Name, SummarizeArgs(args), "Blocked (Scope)", $"Blocked because agent lacks required permission scope '{toolDef.RequiredScope}'.", 0);
            return (200, JsonRpcToolResult(id, isError: true, new { error = $"Permission denied: Agent '{agent.Name}' does not have the '{toolDef.RequiredScope}' permission enabled in Telsavo AI Integration settings." }));
        }

        // Started after the scope check, so audited durations cover only tool execution, including
        // any wait for user approval.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            object result;
            switch (toolDef.Name)
            {
                case "garmevo_get_system_health":
                    result = await _health.CaptureSnapshotAsync();
                    break;

                case "garmevo_get_installed_apps":
                {
                    var apps = await _appInventory.GetInstalledAppsAsync();
                    // Missing, fractional or out-of-range limits fall back to 60, then clamp to
                    // 1–200: 500 becomes 200 and 0 becomes 1.
                    int limit = Math.Clamp(GetInt(args, "limit", 60), 1, 200);
                    // Projects a fixed set of fields, so only these properties are serialized back
                    // to the client.
                    result = apps.Take(limit).Select(a => new
                    {
                        a.Name,
                        a.Publisher,
                        a.Version,
                        a.AppCategory,
                        a.UninstallSafety,
                        a.SizeBytes,
                        a.LastUsedUtc
                    });
                    break;
                }

                case "garmevo_get_startup_items":
                {
                    var items = await _startup.GetStartupItemsAsync();
                    result = items.Select(s => new
                    {
                        s.Name,
                        s.Publisher,
                        s.IsEnabled,
                        s.IsProtectedOs,
                        s.SignatureStatus,
                        s.ImpactEstimate,
                        s.Location
                    });
                    break;
                }

                case "garmevo_get_action_history":
                {
                    // Default 30, clamped to 1–100.
                    int limit = Math.Clamp(GetInt(args, "limit", 30), 1, 100);
                    result = await _log.GetHistoryAsync(limit);
                    break;
                }

                case "garmevo_navigate_view":
                {
                    // A missing view goes to the dashboard; an unknown one throws and returns as
                    // an error result.
                    string view = GetStr(args, "view") ?? "dashboard";
                    result = HandleNavigateUi(view);
                    break;
                }

                case "garmevo_scan_disk_cleanup":
                    result = await _cleanup.ScanAsync();
                    break;

                case "garmevo_check_app_updates":
                    result = await _winget.CheckForUpdatesAsync();
                    break;

                case "garmevo_audit_drivers":
                    result = await _drivers.AuditDriversAsync();
                    break;

                case "garmevo_scan_registry_errors":
                    result = await _registry.ScanAsync();
                    break;

                case "garmevo_scan_duplicates":
                    result = await HandleDuplicateScanToolAsync(args, ct);
                    break;

                case "garmevo_get_automation_state":
                    result = _automation.GetDashboardState();
                    break;

                case "garmevo_configure_automation_task":
                    result = await HandleConfigureAutomationToolAsync(agent, args, ct);
                    break;

                case "garmevo_save_automation_profile":
                {
                    // Defaults apply only when the argument is absent or not a string; an empty
                    // string passes through unchanged.
                    string name = GetStr(args, "name") ?? "AI Routine";
                    string desc = GetStr(args, "description") ?? "Created via Telsavo MCP AI Bridge.";
                    result = _automation.SaveCustomProfile(name, desc);
                    break;
                }

                case "garmevo_run_automation_task":
                    result = await HandleRunAutomationToolAsync(agent, args, ct);
                    break;

                case "garmevo_request_disk_cleanup":
                    result = await HandleSensitiveDiskCleanupAsync(agent, args, ct);
                    break;

                case "garmevo_request_app_updates":
                    result = await HandleSensitiveAppUpdatesAsync(agent, args, ct);
                    break;

                case "garmevo_request_registry_repair":
                    result = await HandleSensitiveRegistryRepairAsync(agent, args, ct);
                    break;

                case "garmevo_request_create_restore_point":
                    result = await HandleSensitiveRestorePointAsync(agent, args, ct);
                    break;

                default:
                    // Reached only for a definition in AllToolDefinitions with no case here; the
                    // exception is audited and returned as an error result.
                    throw new NotSupportedException($"Tool '{toolDef.Name}' not implemented.");
            }

            sw.Stop();

            // Check if approval returned a ToolApprovalOutcome.Approved == false early block
            bool blockedByUser = result is ToolApprovalOutcome outcome && !outcome.Approved;

            // Approval handlers return ToolApprovalOutcome with Approved false when the user
            // denies, the 90 second wait ends or the request is cancelled; that outcome is sent
            // back as an isError tool result.
            string decision = toolDef.RequiresUserApproval
                ? (blockedByUser ? "Denied by User" : "Approved by User")
                : "Allowed";

            // Records the decision label, up to 140 characters of raw arguments and the elapsed
            // time.
            RecordAudit(agent.AgentId, agent.Name, toolDef.Name, SummarizeArgs(args), decision, blockedByUser ? "User denied or timed out approval request." : "Completed successfully.", sw.ElapsedMilliseconds);

            return (200, JsonRpcToolResult(id, isError: blockedByUser, result));
        }
        catch (Exception ex)
        {
            sw.Stop();
            _log.LogError($"AiBridge.Tool:{toolDef.Name}", ex);
            RecordAudit(agent.AgentId, agent.Name, toolDef.Name, SummarizeArgs(args), "Error", ex.Message, sw.ElapsedMilliseconds);
            return (200, JsonRpcToolResult(id, isError: true, new { error = ex.Message }));
        }
    }

    // ---------------------------------------------------------------------------
    // Tool Implementations
    // ---------------------------------------------------------------------------

    private object HandleNavigateUi(string view)
    {
        // Normalizes to trimmed lower case and checks the allowlist before emitting, so the UI
        // only receives a listed view name; " Drivers " navigates to "drivers".
        string normalized = view.Trim().ToLowerInvariant();
        if (!ValidUiRoutes.Contains(normalized))
        {
            // The message lists every valid view so the agent can retry with a correct one.
            throw new ArgumentException($"Unknown view '{view}'. Valid views: {string.Join(", ", ValidUiRoutes)}");
        }
        _emitEvent("ai.navigate", new { view = normalized }); // Push command to desktop UI
        return new { success = true, navigatedTo = normalized };
    }

    private async Task<object> HandleDuplicateScanToolAsync(JsonElement? args, CancellationToken ct)
    {
        // Mode defaults to "exact" and is passed to the scanner as given; the minimum size
        // defaults to 1 MiB and is floored at 1024 bytes, so 500 becomes 1024.
        string folder = GetStr(args, "folder") ?? string.Empty;
        string mode = GetStr(args, "mode") ?? "exact";
        long minSize = Math.Max(1024, GetLong(args, "minSizeBytes", 1024L * 1024L));

        if (string.IsNullOrWhiteSpace(folder))
        {
            // Thrown before any scan starts and returned to the agent as an error result.
            throw new ArgumentException("A folder path is required to run a read-only duplicate scan.");
        }

        return await _duplicates.ScanFolderAsync(folder, minSize, mode, ct: ct);
    }

    /// <summary>
    /// Only enabling auto_temp_cleanup asks the user; disabling it, changing its frequency or
    /// changing any other task goes straight to UpdateTask. The task id comparison ignores case,
    /// and a missing enabled argument reaches UpdateTask as null.
    /// </summary>
    private async Task<object> HandleConfigureAutomationToolAsync(StoredAiAgentRecord agent, JsonElement? args, CancellationToken ct)
    {
        string taskId = GetStr(args, "taskId") ?? string.Empty;
        bool? enabled = GetNullableBool(args, "enabled");
        string? freq = GetStr(args, "frequency");

        // A null enabled is not equal to true, so a call that only changes frequency needs no
        // approval.
        if (taskId.Equals("auto_temp_cleanup", StringComparison.OrdinalIgnoreCase) && enabled == true)
        {
            bool approved = await RequestUserApprovalAsync(
                agent,
                toolName: "garmevo_configure_automation_task",
                title: "Enable Automatic Safe Temp File Cleanup",
                impactSummary: "The AI agent wants to enable scheduled cleanup of green-tier temporary and GPU shader caches.",
                targets: new List<string> { "auto_temp_cleanup" },
                ct: ct);

            if (!approved)
            {
                return new ToolApprovalOutcome(false, "User denied enabling automatic temp file cleanup.");
            }
        }

        return _automation.UpdateTask(taskId, enabled, freq);
    }

    /// <summary>
    /// Running auto_temp_cleanup waits for user approval; any other task id runs at once. The run
    /// is attributed to "AI:" plus the agent's name.
    /// </summary>
    private async Task<object> HandleRunAutomationToolAsync(StoredAiAgentRecord agent, JsonElement? args, CancellationToken ct)
    {
        string taskId = GetStr(args, "taskId") ?? string.Empty;

        if (taskId.Equals("auto_temp_cleanup", StringComparison.OrdinalIgnoreCase))
        {
            bool approved = await RequestUserApprovalAsync(
                agent,
                toolName: "garmevo_run_automation_task",
                title: "Run Automatic Safe Temp File Cleanup",
                impactSummary: "The AI agent requested to run the green-tier temp & GPU shader cleanup automation task now.",
                targets: new List<string> { "user_temp", "shader_cache" },
                ct: ct);

            if (!approved)
            {
                return new ToolApprovalOutcome(false, "User denied running automated temp file cleanup.");
            }
        }

        return await _automation.RunTaskNowAsync(taskId, "AI:" + agent.Name);
    }

    /// <summary>
    /// Cleans only categories from a fixed allowlist, after user approval. Without categoryIds the
    /// request defaults to user_temp and shader_cache; otherwise unknown ids are dropped and
    /// duplicates removed ignoring case, so ["recycle_bin","user_temp","USER_TEMP"] becomes
    /// ["user_temp"]. If nothing is left it throws before asking the user.
    /// </summary>
    private async Task<object> HandleSensitiveDiskCleanupAsync(StoredAiAgentRecord agent, JsonElement? args, CancellationToken ct)
    {
        var categories = GetStrList(args, "categoryIds");
        if (categories.Count == 0)
        {
            categories = new List<string> { "user_temp", "shader_cache" }; // Safe defaults
        }

        // Security guard: only explicitly safe categories allowed.
        var safeCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "user_temp", "win_temp", "shader_cache", "crash_dumps", "browser_cache"
        };

        // Where uses the set's case-insensitive comparer, and Distinct keeps the first spelling
        // seen.
        var filtered = categories.Where(safeCategories.Contains).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (filtered.Count == 0)
        {
            throw new InvalidOperationException("AI agents may only request cleanup of safe system/browser cache categories (never Recycle Bin or personal folders).");
        }

        bool approved = await RequestUserApprovalAsync(
            agent,
            toolName: "garmevo_request_disk_cleanup",
            title: $"Run Safe Disk Cleanup ({filtered.Count} categories)",
            impactSummary: "The AI agent requests permission to clean selected safe temporary/cache categories. Personal files, logins, and antivirus folders are strictly protected.",
            targets: filtered,
            ct: ct);

        if (!approved)
        {
            return new ToolApprovalOutcome(false, "User denied the Disk Cleanup request.");
        }

        // Scanning happens after the approval wait and right before CleanCategoriesAsync is called
        // with the filtered list.
        await _cleanup.ScanAsync();
        return await _cleanup.CleanCategoriesAsync(filtered);
    }

    /// <summary>
    /// Removes ids the exclusion policy covers, asks approval for the rest and upgrades them as one
    /// batch. Ids are passed trimmed but not deduplicated. If every id is excluded it throws naming
    /// them; if only some are, those are left out of the approval targets without an error. Each
    /// batch item reuses the package id as its app name.
    /// </summary>
    private async Task<object> HandleSensitiveAppUpdatesAsync(StoredAiAgentRecord agent, JsonElement? args, CancellationToken ct)
    {
        var packageIds = GetStrList(args, "packageIds");
        if (packageIds.Count == 0)
        {
            throw new ArgumentException("Provide one or more verified WinGet packageIds to update.");
        }

        // User-configured exclusions are honoured before anything else.
        var excluded = packageIds.Where(_policy.IsAppUpdateExcluded).ToList();
        var eligible = packageIds.Where(id => !_policy.IsAppUpdateExcluded(id)).ToList();
        if (eligible.Count == 0)
        {
            throw new InvalidOperationException(
                $"Blocked by Telsavo Exclusion Policy: {string.Join(", ", excluded)} is excluded by the user.");
        }

        bool approved = await RequestUserApprovalAsync(
            agent,
            toolName: "garmevo_request_app_updates",
            title: $"Install Verified App Updates ({eligible.Count} app(s))",
            impactSummary: "The AI agent requests permission to update the listed application(s) from Microsoft's verified WinGet catalog.",
            targets: eligible,
            ct: ct);

        if (!approved)
        {
            return new ToolApprovalOutcome(false, "User denied the application update request.");
        }

        var batchItems = eligible.Select(id => new BatchUpdateItemRequest { PackageId = id, AppName = id }).ToList();
        return await _winget.UpgradeBatchAsync(batchItems);
    }

    /// <summary>
    /// Needs at least one issue id; the ids are shown to the user and, once approved, passed to
    /// RepairIssuesAsync unchanged.
    /// </summary>
    private async Task<object> HandleSensitiveRegistryRepairAsync(StoredAiAgentRecord agent, JsonElement? args, CancellationToken ct)
    {
        var issueIds = GetStrList(args, "issueIds");
        if (issueIds.Count == 0)
        {
            throw new ArgumentException("Provide one or more verified issueIds returned by garmevo_scan_registry_errors.");
        }

        bool approved = await RequestUserApprovalAsync(
            agent,
            toolName: "garmevo_request_registry_repair",
            title: $"Repair Verified Registry Issues ({issueIds.Count} item(s))",
            impactSummary: "The AI agent requests permission to repair verified broken registry paths. Telsavo automatically saves a reversible .reg backup before editing.",
            targets: issueIds,
            ct: ct);

        if (!approved)
        {
            return new ToolApprovalOutcome(false, "User denied the Registry repair request.");
        }

        return await _registry.RepairIssuesAsync(issueIds);
    }

    /// <summary>
    /// The description, given or defaulted to a name that includes the agent, appears both in the
    /// impact text and as the single target shown to the user.
    /// </summary>
    private async Task<object> HandleSensitiveRestorePointAsync(StoredAiAgentRecord agent, JsonElement? args, CancellationToken ct)
    {
        string desc = GetStr(args, "description") ?? ("Telsavo AI Checkpoint (" + agent.Name + ")");
        bool approved = await RequestUserApprovalAsync(
            agent,
            toolName: "garmevo_request_create_restore_point",
            title: "Create Windows System Restore Point",
            impactSummary: "The AI agent requests permission to create a Windows System Restore Point named '" + desc + "'.",
            targets: new List<string> { desc },
            ct: ct);

        if (!approved)
        {
            return new ToolApprovalOutcome(false, "User denied Restore Point creation.");
        }

        return await _restorePoints.CreateRestorePointAsync(desc);
    }

    /// <summary>
    /// Registers a pending approval with a 90 second expiry, tells the UI and waits on its
    /// completion source. The result is true only when ResolveApproval passes true; a denial, the
    /// timeout, cancellation of ct (for instance when the listener stops), revoke, premium loss,
    /// prune or dispose all give false. In finally, an entry that is still present was settled by
    /// the timeout or cancellation, so it is removed and the UI gets reason "expired".
    /// </summary>
    private async Task<bool> RequestUserApprovalAsync(StoredAiAgentRecord agent, string toolName, string title, string impactSummary, List<string> targets, CancellationToken ct)
    {
        // A prefix plus the first 10 hex digits of a new GUID, the same shape as agent ids.
        string approvalId = "apr_" + Guid.NewGuid().ToString("N")[..10];
        var info = new PendingAiApprovalInfo
        {
            ApprovalId = approvalId,
            AgentId = agent.AgentId,
            AgentName = agent.Name,
            ToolName = toolName,
            ActionTitle = title,
            ImpactSummary = impactSummary,
            TargetItems = targets,
            RequestedUtc = DateTime.UtcNow,
            ExpiresUtc = DateTime.UtcNow.AddSeconds(90)
        };

        var runtime = new PendingApprovalRuntime(info);
        // Stored before the event is emitted, so a UI that answers immediately finds the entry.
        _pendingApprovals[approvalId] = runtime;

        // Push event to UI for user review dialogue
        _emitEvent("ai.approvalRequired", info);

        // Linked to ct so a stopped server or cancelled request ends the wait as well as the 90
        // second timer.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(90));

        // TrySetResult does nothing if a decision was already set; disposing the registration at
        // method exit keeps it from firing later.
        using var registration = timeoutCts.Token.Register(() =>
        {
            runtime.DecisionTcs.TrySetResult(false);
        });

        try
        {
            return await runtime.DecisionTcs.Task;
        }
        finally
        {
            if (_pendingApprovals.TryRemove(approvalId, out _))
            {
                try { _emitEvent("ai.approvalResolved", new { approvalId, approved = false, reason = "expired" }); } catch { }
            }
        }
    }

    // ---------------------------------------------------------------------------
    // JSON Schema & Tool Builders
    // ---------------------------------------------------------------------------
    private sealed record McpToolDef(string Name, string RequiredScope, bool RequiresUserApproval, string Description, object InputSchema);

    /// <summary>
    /// Returned by approval handlers instead of throwing when the user says no; HandleToolCallAsync
    /// detects it to label the call denied and flag the result as an error.
    /// </summary>
    private sealed record ToolApprovalOutcome(bool Approved, string Message);

    /// <summary>
    /// Pairs the approval details shown in the UI with the completion source the waiting tool call
    /// awaits.
    /// </summary>
    private sealed class PendingApprovalRuntime
    {
        public PendingApprovalRuntime(PendingAiApprovalInfo info)
        {
            Info = info;
            // RunContinuationsAsynchronously keeps the resumed tool call off the thread that sets
            // the result, such as the UI thread calling ResolveApproval.
            DecisionTcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public PendingAiApprovalInfo Info { get; }
        public TaskCompletionSource<bool> DecisionTcs { get; }
    }

    /// <summary>
    /// Eighteen tools, each bound to one scope; the four request_ tools set RequiresUserApproval,
    /// which drives the audit label and the destructiveHint annotation. Each name needs a matching
    /// case in HandleToolCallAsync, and InputSchema objects are sent as JSON Schema by tools/list.
    /// </summary>
    private static readonly McpToolDef[] AllToolDefinitions = new[]
    {
        new McpToolDef("garmevo_get_system_health", "read_health", false,
            "Read live Windows system health score, CPU/RAM usage, drive free space, SMART disk status, and honest findings.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_get_installed_apps", "read_health", false,
            "List installed Windows applications with category classification and uninstall safety guidance.",
            new { type = "object", properties = new { limit = new { type = "integer", description = "Max apps to return (1-200)." } } }),

        new McpToolDef("garmevo_get_startup_items", "read_health", false,
            "List Windows startup programs with digital signature verification and impact estimates.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_get_action_history", "read_health", false,
            "Read Telsavo's transparent local maintenance action history.",
            new { type = "object", properties = new { limit = new { type = "integer", description = "Max entries (1-100)." } } }),

        new McpToolDef("garmevo_navigate_view", "navigate_ui", false,
            "Navigate the Telsavo desktop window to a specific tool tab (dashboard, automation, drivers, apps, unused, storage, cleanup, duplicates, fshealth, startup, privacy, recovery, account, aibridge).",
            new { type = "object", required = new[] { "view" }, properties = new { view = new { type = "string" } } }),

        new McpToolDef("garmevo_scan_disk_cleanup", "run_scans", false,
            "Run a read-only Disk Cleanup & Cache Radar scan to inspect safe reclaimable space.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_check_app_updates", "run_scans", false,
            "Check Microsoft WinGet for verified software updates with importance, priority, benefits, and precautions.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_audit_drivers", "run_scans", false,
            "Run a read-only local hardware driver audit and detect faulty devices or superseded DriverStore packages.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_scan_registry_errors", "run_scans", false,
            "Scan safely for verified broken App Paths, user file associations, dead Run targets, and stale MuiCache paths.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_scan_duplicates", "run_scans", false,
            "Run a read-only duplicate or visually similar image scan in a user folder (system & antivirus folders blocked).",
            new { type = "object", required = new[] { "folder" }, properties = new { folder = new { type = "string" }, mode = new { type = "string", @enum = new[] { "exact", "name_size", "similar_images" } }, minSizeBytes = new { type = "integer" } } }),

        new McpToolDef("garmevo_get_automation_state", "manage_automation", false,
            "Inspect Telsavo Maintenance Automation tasks, schedules, custom profiles, and activity history.",
            new { type = "object", properties = new { } }),

        new McpToolDef("garmevo_configure_automation_task", "manage_automation", false,
            "Enable/disable or change the schedule frequency of an automation task (enabling auto_temp_cleanup requires user approval).",
            new { type = "object", required = new[] { "taskId" }, properties = new { taskId = new { type = "string" }, enabled = new { type = "boolean" }, frequency = new { type = "string", @enum = new[] { "Every6Hours", "Daily", "Every3Days", "Weekly", "OnStartup" } } } }),

        new McpToolDef("garmevo_save_automation_profile", "manage_automation", false,
            "Save the current automation configuration as a named custom profile.",
            new { type = "object", required = new[] { "name" }, properties = new { name = new { type = "string" }, description = new { type = "string" } } }),

        new McpToolDef("garmevo_run_automation_task", "manage_automation", false,
            "Execute a specific Telsavo automation task now (mutating cleanup tasks require user approval).",
            new { type = "object", required = new[] { "taskId" }, properties = new { taskId = new { type = "string" } } }),

        new McpToolDef("garmevo_request_disk_cleanup", "execute_cleanup", true,
            "Request user-approved cleanup of safe system/browser cache categories (user_temp, win_temp, shader_cache, crash_dumps, browser_cache). Always prompts the user for approval.",
            new { type = "object", properties = new { categoryIds = new { type = "array", items = new { type = "string" } } } }),

        new McpToolDef("garmevo_request_registry_repair", "execute_cleanup", true,
            "Request user-approved safe repair of verified broken registry issueIds (auto-creates .reg backup). Always prompts the user for approval.",
            new { type = "object", required = new[] { "issueIds" }, properties = new { issueIds = new { type = "array", items = new { type = "string" } } } }),

        new McpToolDef("garmevo_request_app_updates", "install_updates", true,
            "Request user-approved installation of verified Microsoft WinGet package updates. Always prompts the user for approval.",
            new { type = "object", required = new[] { "packageIds" }, properties = new { packageIds = new { type = "array", items = new { type = "string" } } } }),

        new McpToolDef("garmevo_request_create_restore_point", "install_updates", true,
            "Request user-approved creation of a Windows System Restore Point. Always prompts the user for approval.",
            new { type = "object", properties = new { description = new { type = "string" } } })
    };

    /// <summary>
    /// readOnlyHint is true only for tools that need no approval and are outside manage_automation:
    /// garmevo_scan_disk_cleanup is read-only, garmevo_get_automation_state is not, and
    /// garmevo_request_disk_cleanup is marked destructive. Order follows AllToolDefinitions.
    /// </summary>
    private static List<object> BuildPermittedToolManifest(StoredAiAgentRecord agent)
    {
        return AllToolDefinitions
            .Where(t => agent.Permissions.Contains(t.RequiredScope, StringComparer.OrdinalIgnoreCase))
            .Select(t => new
            {
                name = t.Name,
                description = t.Description,
                inputSchema = t.InputSchema,
                annotations = new
                {
                    readOnlyHint = !t.RequiresUserApproval && t.RequiredScope != "manage_automation",
                    destructiveHint = t.RequiresUserApproval,
                    requiresUserApproval = t.RequiresUserApproval,
                    requiredScope = t.RequiredScope
                }
            }).ToList<object>();
    }

    // ---------------------------------------------------------------------------
    // JSON-RPC Envelope & Helper Methods
    // ---------------------------------------------------------------------------
    private static AiAgentPublicInfo ToPublicAgent(StoredAiAgentRecord r) => new()
    {
        AgentId = r.AgentId,
        Name = r.Name,
        ProviderHint = r.ProviderHint,
        Enabled = r.Enabled,
        Permissions = r.Permissions.ToList(),
        CreatedUtc = r.CreatedUtc,
        LastUsedUtc = r.LastUsedUtc,
        RequestCount = r.RequestCount,
        TokenPreview = r.TokenPreview
    };

    // ---------------------------------------------------------------------------
    // Security & Storage Utilities
    // ---------------------------------------------------------------------------
    private StoredAiAgentRecord? AuthenticateBearerToken(string? token)
    {
        // Returns the enabled agent whose salted hash matches the token, or null. A cached
        // fingerprint is tried first; if its agent is gone the entry is dropped and every agent is
        // checked with HashToken and a fixed-time compare. A match on a disabled agent still gives
        // null. Success updates LastUsedUtc and RequestCount in memory only and marks usage dirty
        // for the throttled flush.
        if (string.IsNullOrWhiteSpace(token)) return null;

        // Cached by unsalted fingerprint so a presented token is not rehashed
        // against every agent on every request.
        string fingerprint = TokenFingerprint(token);

        StoredAiAgentRecord? match = null;
        lock (_lock)
        {
            if (_verifiedTokenCache.TryGetValue(fingerprint, out var cachedId))
            {
                // The cached id must still be in the live list, so a revoked agent's entry no
                // longer matches.
                match = _config.Agents.FirstOrDefault(a => a.AgentId == cachedId);
                if (match == null) _verifiedTokenCache.Remove(fingerprint);
            }

            if (match == null)
            {
                foreach (var agent in _config.Agents)
                {
                    try
                    {
                        // Malformed base64 in an agent's salt or hash throws and is skipped by the
                        // empty catch, so that agent cannot authenticate.
                        byte[] salt = Convert.FromBase64String(agent.TokenSaltBase64);
                        byte[] expectedHash = Convert.FromBase64String(agent.TokenHashBase64);
                        byte[] actualHash = HashToken(token, salt);
                        if (CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
                        {
                            match = agent;
                            // Cleared wholesale rather than evicted one by one, so the cache holds
                            // at most 257 entries before the next reset.
                            if (_verifiedTokenCache.Count > 256) _verifiedTokenCache.Clear();
                            _verifiedTokenCache[fingerprint] = agent.AgentId;
                            break;
                        }
                    }
                    catch { }
                }
            }

            if (match == null || !match.Enabled) return null;
            match.LastUsedUtc = DateTime.UtcNow;
            match.RequestCount++;
            _usageDirty = true; // persisted by the debounced flusher / dispose (no per-request disk write)
        }

        // Runs after the lock is released; it takes the lock itself and writes only if a full
        // interval has passed.
        FlushUsageIfDue();
        return match;
    }

    /// <summary>
    /// Unsalted SHA-256 in upper-case hex, used only as an in-memory cache key and never stored.
    /// </summary>
    private static string TokenFingerprint(string token)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>Persists LastUsed/RequestCount at most once per interval (or on demand) instead of on every authenticated request.</summary>
    private void FlushUsageIfDue(bool force = false)
    {
        // Writes the config only when usage changed and, unless forced, at least 60 seconds after
        // the last write. With a last write at 0 s, requests at 20 s and 50 s only mark dirty, and
        // the next tick or request at 60 s or later writes once. A clock that moved backwards also
        // triggers a write. Exceptions are swallowed, including on the timer thread.
        try
        {
            lock (_lock)
            {
                if (!_usageDirty) return;
                var now = DateTime.UtcNow;
                if (!force && (now - _lastUsageFlushUtc) < UsageFlushInterval && now >= _lastUsageFlushUtc) return;
                SaveConfigInternal();
            }
        }
        catch { }
    }

    /// <summary>Number of times the <c>ai-bridge-config.dpapi</c> file was written (test/diagnostic seam).</summary>
    public int ConfigWriteCount => Volatile.Read(ref _configWriteCount);

    /// <summary>
    /// Adds the entry at the front, keeps the newest 300, rewrites the whole audit file under the
    /// lock, then notifies the UI outside it; each call's write cost grows with the list up to the
    /// cap.
    /// </summary>
    private void RecordAudit(string agentId, string agentName, string toolName, string paramSummary, string decision, string outcome, long durationMs)
    {
        var entry = new AiAuditLogEntry
        {
            TimestampUtc = DateTime.UtcNow,
            AgentId = agentId,
            AgentName = agentName,
            ToolName = toolName,
            ParametersSummary = paramSummary,
            Decision = decision,
            OutcomeSummary = outcome,
            DurationMs = durationMs
        };

        lock (_lock)
        {
            _auditLog.Insert(0, entry);
            if (_auditLog.Count > 300)
            {
                _auditLog = _auditLog.Take(300).ToList();
            }
            SaveAuditLogInternal();
        }

        _emitEvent("ai.auditUpdated", entry);
    }

    /// <summary>
    /// Rejects approvals whose ExpiresUtc has passed; the waiting tool call then returns denied,
    /// and its finally block finds the entry already gone, so no "expired" event comes from there.
    /// </summary>
    private void PruneExpiredApprovals()
    {
        var now = DateTime.UtcNow;
        foreach (var pending in _pendingApprovals.ToArray())
        {
            if (pending.Value.Info.ExpiresUtc < now)
            {
                if (_pendingApprovals.TryRemove(pending.Key, out var run))
                {
                    run.DecisionTcs.TrySetResult(false);
                }
            }
        }
    }

    // ---------------------------------------------------------------------------
    // DPAPI Encrypted Configuration Storage
    // ---------------------------------------------------------------------------
    private StoredAiBridgeConfig LoadConfigInternal()
    {
        // Decrypts with DPAPI for the current Windows user and deserializes. A missing file, one
        // encrypted by another user, corrupt data or JSON null all fall back to a disabled config
        // on port 38417 with no agents, and errors other than a missing file are logged. The next
        // save then replaces the unreadable file.
        try
        {
            if (File.Exists(_configPath))
            {
                byte[] decrypted = AuthService.UnprotectDpapiCurrentUser(File.ReadAllBytes(_configPath));
                var json = Encoding.UTF8.GetString(decrypted);
                var loaded = JsonSerializer.Deserialize<StoredAiBridgeConfig>(json, JsonOptions);
                if (loaded != null) return loaded;
            }
        }
        catch (Exception ex)
        {
            _log.LogError("AiBridge.LoadConfig", ex);
        }
        return new StoredAiBridgeConfig { Enabled = false, Port = 38417, Agents = new() };
    }

    private void SaveConfigInternal()
    {
        // Encrypts for the current user, writes a .tmp sibling and moves it over the target, so
        // the file is replaced whole. Success resets the usage-dirty flag and flush time and
        // counts the write; on failure the error is logged and usage stays dirty for a later
        // attempt. Callers hold _lock.
        try
        {
            var json = JsonSerializer.Serialize(_config, JsonOptions);
            byte[] encrypted = AuthService.ProtectDpapiCurrentUser(Encoding.UTF8.GetBytes(json));

            string tmp = _configPath + ".tmp";
            File.WriteAllBytes(tmp, encrypted);
            File.Move(tmp, _configPath, true);
            _usageDirty = false;
            _lastUsageFlushUtc = DateTime.UtcNow;
            Interlocked.Increment(ref _configWriteCount);
        }
        catch (Exception ex)
        {
            _log.LogError("AiBridge.SaveConfig", ex);
        }
    }

    private List<AiAuditLogEntry> LoadAuditLogInternal()
    {
        // A missing, unreadable or malformed audit file starts an empty log without logging.
        try
        {
            if (File.Exists(_auditPath))
            {
                var json = File.ReadAllText(_auditPath);
                var loaded = JsonSerializer.Deserialize<List<AiAuditLogEntry>>(json, JsonOptions);
                if (loaded != null) return loaded;
            }
        }
        catch { }
        return new();
    }

    private void SaveAuditLogInternal()
    {
        // Same temp-then-move replacement as the config but stored as plain JSON; failures are
        // ignored so auditing never fails a request.
        try
        {
            string tmp = _auditPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_auditLog, JsonOptions));
            File.Move(tmp, _auditPath, true);
        }
        catch { }
    }

    /// <summary>
    /// Runs once thanks to _disposed. The timer is disposed before the forced flush so the two
    /// cannot interleave; then the listener stops, pending usage counters are saved and every
    /// pending approval is rejected so waiting tool calls return denied.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        try { _usageFlushTimer.Dispose(); } catch { }
        StopListenerInternal();
        FlushUsageIfDue(force: true);

        foreach (var p in _pendingApprovals.ToArray())
        {
            if (_pendingApprovals.TryRemove(p.Key, out var run))
            {
                run.DecisionTcs.TrySetResult(false);
            }
        }
    }

    /// <summary>
    /// Used for stored files and the client snippet: indented, camelCase, with case-insensitive
    /// property matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Same naming rules as JsonOptions without indentation; used for HTTP bodies and tool result
    /// text.
    /// </summary>
    private static readonly JsonSerializerOptions CompactJson = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Keeps entries found in AiPermissionScopes.AllScopes (ignoring case after trimming), stores
    /// them trimmed and lower-cased and drops duplicates, so " Foo " and "foo" would be kept once
    /// as "foo" if that scope exists. Null gives an empty list.
    /// </summary>
    private static List<string> SanitizePermissions(List<string>? permissions)
    {
        if (permissions == null) return new List<string>();
        var valid = new HashSet<string>(AiPermissionScopes.AllScopes, StringComparer.OrdinalIgnoreCase);
        return permissions
            .Where(p => !string.IsNullOrWhiteSpace(p) && valid.Contains(p.Trim()))
            .Select(p => p.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// SHA-256 over the salt bytes followed by the UTF-8 token bytes; CreateAgent and
    /// AuthenticateBearerToken must use this same order or stored hashes stop matching.
    /// </summary>
    private static byte[] HashToken(string token, byte[] salt)
    {
        byte[] tokenBytes = Encoding.UTF8.GetBytes(token);
        byte[] combined = new byte[salt.Length + tokenBytes.Length];
        Array.Copy(salt, 0, combined, 0, salt.Length);
        Array.Copy(tokenBytes, 0, combined, salt.Length, tokenBytes.Length);
        return SHA256.HashData(combined);
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_' and trailing '=' is dropped, so
    /// 32 bytes give 43 characters.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static object JsonRpcResult(object? id, object result) => new
    {
        jsonrpc = "2.0",
        id,
        result
    };

    /// <summary>
    /// Wraps a payload as an MCP tool result: it is serialized to compact JSON and sent as one text
    /// content item, with isError telling the client whether it describes a failure.
    /// </summary>
    private static object JsonRpcToolResult(object? id, bool isError, object payload) => new
    {
        jsonrpc = "2.0",
        id,
        result = new
        {
            isError,
            content = new[]
            {
                new { type = "text", text = JsonSerializer.Serialize(payload, CompactJson) }
            }
        }
    };

    /// <summary>
    /// JSON-RPC 2.0 error envelope; the id is null when the request could not be parsed or
    /// authenticated.
    /// </summary>
    private static object JsonRpcError(object? id, int code, string message) => new
    {
        jsonrpc = "2.0",
        id,
        error = new { code, message }
    };

    /// <summary>
    /// Integers that fit in 64 bits stay exact; other numbers fall back to double.
    /// </summary>
    private static object? ExtractId(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString(),
        JsonValueKind.Number => el.TryGetInt64(out long l) ? (object)l : el.GetDouble(),
        _ => null
    };

    /// <summary>
    /// Sets status and exact byte length before writing, then closes the output stream, which
    /// completes the response, so nothing can be written afterwards.
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse resp, int statusCode, object obj)
    {
        resp.StatusCode = statusCode;
        var json = JsonSerializer.Serialize(obj, CompactJson);
        var bytes = Encoding.UTF8.GetBytes(json);
        resp.ContentLength64 = bytes.Length;
        await resp.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        resp.OutputStream.Close();
    }

    private static string SummarizeArgs(JsonElement? args)
    {
        // Absent arguments read "(none)"; raw JSON longer than 140 characters is cut to 140 and
        // marked with "…" to keep audit entries short.
        if (args == null) return "(none)";
        string raw = args.Value.GetRawText();
        return raw.Length > 140 ? raw[..140] + "…" : raw;
    }

    /// <summary>
    /// Null when arguments are absent, the property is missing or the value is not a JSON string;
    /// numbers and booleans are not converted.
    /// </summary>
    private static string? GetStr(JsonElement? el, string prop) =>
        el != null && el.Value.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Falls back to def for a missing property, a non-number, a fraction or a value outside int
    /// range, so 5.5 or "10" give def.
    /// </summary>
    private static int GetInt(JsonElement? el, string prop, int def) =>
        el != null && el.Value.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int i) ? i : def;

    /// <summary>
    /// Same rules as GetInt over the 64-bit range.
    /// </summary>
    private static long GetLong(JsonElement? el, string prop, long def) =>
        el != null && el.Value.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long l) ? l : def;

    /// <summary>
    /// Only literal true or false count; the string "true" or the number 1 give null.
    /// </summary>
    private static bool? GetNullableBool(JsonElement? el, string prop) =>
        el != null && el.Value.TryGetProperty(prop, out var v) && (v.ValueKind == JsonValueKind.True || v.ValueKind == JsonValueKind.False)
            ? v.GetBoolean() : null;

    /// <summary>
    /// Collects trimmed string items from an array property, skipping non-strings and blank
    /// strings; a missing or non-array property gives an empty list, so [" a ", 3, "", "b"] gives
    /// ["a", "b"].
    /// </summary>
    private static List<string> GetStrList(JsonElement? el, string prop)
    {
        var list = new List<string>();
        if (el != null && el.Value.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in v.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                {
                    list.Add(item.GetString()!.Trim());
                }
            }
        }
        return list;
    }

    // Local runtime private types for bearer token authentication storage
    private sealed class StoredAiBridgeConfig
    {
        /// <summary>
        /// Serialized with Port and Agents into the encrypted config file; Port defaults to 38417
        /// when the stored JSON lacks it.
        /// </summary>
        public bool Enabled { get; set; }
        public int Port { get; set; } = 38417;
        public List<StoredAiAgentRecord> Agents { get; set; } = new();
    }

    private sealed class StoredAiAgentRecord
    {
        /// <summary>
        /// Matched ignoring case in update and revoke, but compared exactly against the token
        /// cache's stored id.
        /// </summary>
        public string AgentId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string ProviderHint { get; set; } = "MCP Compatible";
        public bool Enabled { get; set; } = true;
        public List<string> Permissions { get; set; } = new();

        // Salted hash of the Bearer token (the plain token is never stored)
        public string TokenSaltBase64 { get; set; } = string.Empty;
        /// <summary>
        /// Both are base64 strings; AuthenticateBearerToken skips any agent whose values fail to
        /// decode.
        /// </summary>
        public string TokenHashBase64 { get; set; } = string.Empty;
        /// <summary>
        /// The only form of the token that is ever shown again after creation.
        /// </summary>
        public string TokenPreview { get; set; } = string.Empty;

        public DateTime CreatedUtc { get; set; }
        /// <summary>
        /// Updated in memory on each authenticated request and written by the throttled usage
        /// flush, so the stored values can trail memory by up to one flush interval.
        /// </summary>
        public DateTime? LastUsedUtc { get; set; }
        public int RequestCount { get; set; }
    }
}
