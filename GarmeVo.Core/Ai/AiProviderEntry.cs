/*
 * Settings holders: the chosen provider id, a case-sensitive map of provider entries with optional
 * base URL and model, and a notice flag.
 */
namespace GarmeVo.Core.Ai;

public sealed class AiAssistantSettings
{
    public string ProviderId { get; set; } = string.Empty;
    public Dictionary<string, AiProviderEntry> Providers { get; set; } = new(StringComparer.Ordinal);
    public bool CloudNoticeAccepted { get; set; }
}

public sealed class AiProviderEntry
{
    public string? BaseUrl { get; set; }
    public string? Model { get; set; }
}
