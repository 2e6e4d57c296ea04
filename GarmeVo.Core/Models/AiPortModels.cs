namespace GarmeVo.Core.Models;

/// <summary>
/// What the AI Port page shows: server state, authorised agents, pending approvals and the audit log.
/// </summary>
public sealed class AiIntegrationDashboardState
{
    public bool Enabled { get; set; }
    public bool ServerRunning { get; set; }
    public int Port { get; set; }
    public string EndpointUrl { get; set; } = string.Empty;
    public string ProtocolVersion { get; set; } = string.Empty;
    public bool RequireApprovalForSensitiveActions { get; set; }
    public string? LastServerError { get; set; }
    public List<AiAgentPublicInfo> Agents { get; set; } = new();
    public List<PendingAiApprovalInfo> PendingApprovals { get; set; } = new();
    public List<AiAuditLogEntry> AuditLog { get; set; } = new();
}

/// <summary>
/// Result of authorising a new agent. The bearer token is shown here once and never again.
/// </summary>
public sealed class AiAgentCreationResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public AiAgentPublicInfo? Agent { get; set; }
    public string? OneTimeBearerToken { get; set; }
    public string? McpClientConfigSnippet { get; set; }
    public AiIntegrationDashboardState? State { get; set; }
}

/// <summary>
/// An authorised agent as shown on the page; holds no token hash or salt.
/// </summary>
public sealed class AiAgentPublicInfo
{
    public string AgentId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ProviderHint { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    public List<string> Permissions { get; set; } = new();
    public DateTime CreatedUtc { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public int RequestCount { get; set; }
    public string TokenPreview { get; set; } = string.Empty;
}

/// <summary>
/// A sensitive tool call waiting for the user's approval on the desktop.
/// </summary>
public sealed class PendingAiApprovalInfo
{
    public string ApprovalId { get; set; } = string.Empty;
    public string AgentId { get; set; } = string.Empty;
    public string AgentName { get; set; } = string.Empty;
    public string ToolName { get; set; } = string.Empty;
    public string ActionTitle { get; set; } = string.Empty;
    public string ImpactSummary { get; set; } = string.Empty;
    public List<string> TargetItems { get; set; } = new();
    public DateTime RequestedUtc { get; set; }
    public DateTime ExpiresUtc { get; set; }
}

/// <summary>
/// One audited AI Port tool call, kept in ai-audit-log.json.
/// </summary>
public sealed class AiAuditLogEntry
{
    public DateTime TimestampUtc { get; set; }
    public string AgentId { get; set; } = string.Empty;
    public string AgentName { get; set; } = string.Empty;
    public string ToolName { get; set; } = string.Empty;
    public string ParametersSummary { get; set; } = string.Empty;
    /// <summary>"Allowed", "Approved by User", "Denied by User", "Blocked (Scope)", "Blocked (Auth)" or "Error".</summary>
    public string Decision { get; set; } = string.Empty;
    public string OutcomeSummary { get; set; } = string.Empty;
    public long DurationMs { get; set; }
}

/// <summary>
/// The permission scopes an AI Port agent can be granted.
/// </summary>
public static class AiPermissionScopes
{
    public static readonly IReadOnlyList<string> AllScopes = new[]
    {
        "read_health",
        "navigate_ui",
        "run_scans",
        "manage_automation",
        "execute_cleanup",
        "install_updates"
    };
}
