namespace GarmeVo.Core.Ai;

/// <summary>A machine-readable step proposed by the assistant.</summary>
public sealed record AiProposal
{
    /// <summary>
    /// The defaults form a complete proposal: navigate to "dashboard", which is a key in
    /// AiTelsavoCatalogue.Screens.
    /// </summary>
    public string Type { get; init; } = "navigate";
    /// <summary>Telsavo screen key (never a raw screen path).</summary>
    public string Route { get; init; } = "dashboard";
    /// <summary>Short button label.</summary>
    public string Label { get; init; } = string.Empty;
    /// <summary>One sentence: why this step helps.</summary>
    public string Reason { get; init; } = string.Empty;
}

/// <summary>
/// Public view of a provider, without any secret. <see cref="SetupHint"/> and
/// <see cref="DefaultBaseUrl"/> drive the Settings UI.
/// </summary>
public sealed record AiProviderInfo
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    /// <summary>
    /// Empty unless set. For custom providers the user supplies the address instead.
    /// </summary>
    public string DefaultBaseUrl { get; init; } = string.Empty;
    public string DefaultModel { get; init; } = string.Empty;
    public bool IsLocal { get; init; }
    public bool NeedsApiKey { get; init; }
    /// <summary>True for generic providers where the user supplies their own base URL (OpenAI-compatible).</summary>
    public bool AllowsCustomBaseUrl { get; init; }
    public List<string> SuggestedModels { get; init; } = new();
    public string SetupHint { get; init; } = string.Empty;
    /// <summary>Where to create an API key (official provider page); null for local engines.</summary>
    public string? HelpUrl { get; init; }
}

/// <summary>One visible turn of the assistant conversation.</summary>
public sealed record AiConversationTurn
{
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; init; } = "user";
    public string Text { get; init; } = string.Empty;
    /// <summary>Empty for user turns and when the model proposed nothing.</summary>
    public List<AiProposal> Proposals { get; init; } = new();
    /// <summary>
    /// Stamped when the turn object is created, not when it is shown. A with-copy keeps the
    /// original time.
    /// </summary>
    public DateTime AtUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>Result of an <c>ai.assistant.chat</c> call. <see cref="Reply"/> is empty and
/// <see cref="Success"/> false on failure, with a stable <see cref="ErrorCode"/>
/// and a plain, user-safe <see cref="Message"/>.</summary>
public sealed record AiChatResult
{
    /// <summary>
    /// False by default, so an unset result reads as a failure.
    /// </summary>
    public bool Success { get; init; }
    /// <summary>Stable error code when <see cref="Success"/> is false; otherwise null.</summary>
    public string? ErrorCode { get; init; }
    /// <summary>Plain-English message for the failure, or null when successful.</summary>
    public string? Message { get; init; }
    /// <summary>Assistant reply text (empty on failure).</summary>
    public string Reply { get; init; } = string.Empty;
    /// <summary>Proposals extracted from the model output.</summary>
    public List<AiProposal> Proposals { get; init; } = new();
    /// <summary>Id of the provider that answered.</summary>
    public string ProviderId { get; init; } = string.Empty;
    /// <summary>Model the provider reported using, when available.</summary>
    public string? Model { get; init; }
    /// <summary>Titles of the context sections actually sent.</summary>
    public List<string> ContextShared { get; init; } = new();
}

/// <summary>Assistant settings as the UI needs to render them. Never carries a secret.</summary>
public sealed record AiAssistantStatus
{
    /// <summary>
    /// None of these fields carries a key. HasApiKey is only a flag.
    /// </summary>
    public bool PremiumActive { get; init; }
    public bool Configured { get; init; }
    public string ProviderId { get; init; } = string.Empty;
    public string ProviderName { get; init; } = string.Empty;
    public string BaseUrl { get; init; } = string.Empty;
    public string Model { get; init; } = string.Empty;
    public bool IsLocal { get; init; }
    public bool HasApiKey { get; init; }
    /// <summary>Provider ids that have a key stored in the DPAPI vault (never the keys themselves).</summary>
    public List<string> ProvidersWithKeys { get; init; } = new();
    public bool CloudNoticeAccepted { get; init; }
    /// <summary>
    /// 0 unless the service sets it.
    /// </summary>
    public int MaxMessageChars { get; init; }
    public bool Busy { get; init; }
    /// <summary>Transcript shown when the Assistant opens.</summary>
    public List<AiConversationTurn> History { get; init; } = new();
}

/// <summary>Facts about this PC that may be shared with the assistant as context.</summary>
public sealed record AiContextData
{
    /// <summary>Latest health snapshot.</summary>
    public GarmeVo.Core.Models.SystemHealthSnapshot? Health { get; init; }
    /// <summary>Latest disk cleanup scan.</summary>
    public GarmeVo.Core.Models.DiskCleanupScanResult? Cleanup { get; init; }
    /// <summary>Latest app update check results.</summary>
    public GarmeVo.Core.Models.AppUpdatesScanResult? AppUpdates { get; init; }
    /// <summary>Latest driver and device check.</summary>
    public GarmeVo.Core.Models.DriverAuditResult? Drivers { get; init; }
    /// <summary>Startup items.</summary>
    public List<GarmeVo.Core.Models.StartupItemInfo>? Startup { get; init; }
}
