using System.Text.Json;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Preflight over bridge actions: which actions are Premium and which are
/// conditionally gated by their payload, so a request can be denied before any
/// handler runs.
/// </summary>
public static class PremiumActionPolicy
{
    // Every automation mutation is always gated.
    private static readonly HashSet<string> AutomationMutations = new(StringComparer.Ordinal)
    {
        "automation.updateTask", "automation.updateGlobal", "automation.applyProfile",
        "automation.saveCustomProfile", "automation.deleteCustomProfile",
        "automation.runTaskNow", "automation.runAllEnabled",
    };

    // AI Port assistant mutations (configure, provider test, chat) are always gated.
    private static readonly HashSet<string> AssistantMutations = new(StringComparer.Ordinal)
    {
        "ai.assistant.configure", "ai.assistant.testProvider", "ai.assistant.chat",
    };

    /// <summary>
    /// Every action this policy always denies without Premium, exposed as a
    /// read-only list.
    /// </summary>
    public static IReadOnlyCollection<string> AlwaysGatedActions
        => [.. AutomationMutations, "ai.createAgent", .. AssistantMutations];

    /// <summary>
    /// Premium feature a bridge action needs, or null when it is Free for this payload.
    /// <paramref name="payload"/> is the raw bridge message payload (where the request
    /// fields live), with null only for actions that carry no payload.
    /// </summary>
    public static string? GetRequiredFeature(string? action, JsonElement? payload)
    {
        if (string.IsNullOrEmpty(action)) return null;

        // Action names use ordinal matching, so unlike feature keys they are case-sensitive.
        if (AutomationMutations.Contains(action)) return PremiumFeatures.Automation;
        if (AssistantMutations.Contains(action)) return PremiumFeatures.AiPort;

        // Agent create is always an AI Port mutation. Enabling an agent is an AI Port
        // action too; only disabling is a Free revoke.
        if (action == "ai.createAgent") return PremiumFeatures.AiPort;
        // Only a JSON true is gated. A missing value, or the string "true", leaves the action
        // Free.
        if (action == "ai.setEnabled" && GetBool(payload, "enabled") == true) return PremiumFeatures.AiPort;
        // Gated when "permissions" is present and non-null, or when "enabled" is anything but a
        // literal false. For example, {"name":"x"} is gated, and so is
        // {"enabled":false,"permissions":{}}. Only {"enabled":false} is Free.
        if (action == "ai.updateAgent" && (HasProperty(payload, "permissions") || GetBool(payload, "enabled") != false)) return PremiumFeatures.AiPort;
        // Rejecting an approval, or omitting "approved", stays Free.
        if (action == "ai.resolveApproval" && (GetBool(payload, "approved") ?? false)) return PremiumFeatures.AiPort;

        return null;
    }

    // Payload may be absent or not an object: missing or malformed values yield
    // null instead of throwing.
    private static bool? GetBool(JsonElement? payload, string prop)
    {
        // TryGetProperty matches names case-sensitively, so "Enabled" reads as missing.
        if (payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(prop, out var v))
        {
            if (v.ValueKind == JsonValueKind.True) return true;
            if (v.ValueKind == JsonValueKind.False) return false;
        }
        return null;
    }

    /// <summary>
    /// An explicit JSON null counts the same as an absent property.
    /// </summary>
    private static bool HasProperty(JsonElement? payload, string prop)
        => payload is { ValueKind: JsonValueKind.Object } p && p.TryGetProperty(prop, out var v) && v.ValueKind != JsonValueKind.Null;
}
