namespace GarmeVo.Core.Ai;

/// <summary>One turn of the conversation.</summary>
public sealed record AiChatMessage
{
    /// <summary>"user" or "assistant".</summary>
    public string Role { get; init; } = "user";
    public string Content { get; init; } = string.Empty;
}

/// <summary>Connection details for one provider.</summary>
public sealed record AiProviderConfig
{
    public string? BaseUrl { get; init; }
    public string? Model { get; init; }
    /// <summary>The decrypted API key (null/empty for loopback providers).</summary>
    public string? ApiKey { get; init; }
}

/// <summary>A provider request.</summary>
public sealed record AiRequest
{
    /// <summary>
    /// Defaults to an empty config rather than null.
    /// </summary>
    public AiProviderConfig Config { get; init; } = new();
    public string SystemPrompt { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list, so the messages can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<AiChatMessage> Messages { get; init; } = Array.Empty<AiChatMessage>();
    /// <summary>
    /// Upper bound on generated output per request, 1500 tokens unless set.
    /// </summary>
    public int MaxOutputTokens { get; init; } = 1500;
}

public sealed record AiReply
{
    public string Text { get; init; } = string.Empty;
    /// <summary>The model that actually answered, when the provider reports it.</summary>
    public string? Model { get; init; }
}

/// <summary>Result of a connection test.</summary>
public sealed record AiProviderStatus
{
    public string ProviderId { get; init; } = string.Empty;
    /// <summary>
    /// False unless set. Only a successful test should set it.
    /// </summary>
    public bool Ok { get; init; }
    /// <summary>Stable state code (the provider error code on failure); "error" by default.</summary>
    public string State { get; init; } = "error";
    /// <summary>Plain-English explanation.</summary>
    public string Message { get; init; } = string.Empty;
    /// <summary>Model ids the service reports, when available.</summary>
    public List<string> Models { get; init; } = new();
    public string? HelpUrl { get; init; }
    /// <summary>The service answered, whether or not it is ready.</summary>
    public bool Reachable { get; init; }
    public bool NeedsModel { get; init; }
    public bool HasKey { get; init; }
    public bool KeyValid { get; init; }
}

/// <summary>A provider call failure with a stable, user-safe code.</summary>
public sealed class AiProviderException : Exception
{
    /// <summary>
    /// Code is the stable, machine-readable value. Message is the user-facing text that
    /// StatusFromException copies into State and Message.
    /// </summary>
    public AiProviderException(string code, string message) : base(message) => Code = code;
    public string Code { get; }
}
