using System.Text.Json;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Central Premium-only action policy, kept organized by product area. Premium unlocks
/// scheduled automation and the AI Port. The mapping stays total: unknown or
/// non-Premium actions are allowed through to the normal flow.
/// </summary>
public static class PremiumActionPolicy
{
    /// <summary>Always-gated Premium mutations (scheduled automation).</summary>
    private static readonly HashSet<string> AutomationMutations = new(StringComparer.Ordinal)
    {
        "automation.updateTask", "automation.updateGlobal", "automation.applyProfile",
        "automation.saveCustomProfile", "automation.deleteCustomProfile",
        "automation.runTaskNow", "automation.runAllEnabled"
    };

    /// <summary>Always-gated AI Port mutations. Reads (listing agents) stay allowed.</summary>
    private static readonly HashSet<string> AssistantMutations = new(StringComparer.Ordinal)
    {
        "ai.assistant.configure", "ai.assistant.testProvider", "ai.assistant.startOllama",
        "ai.assistant.pullModel", "ai.assistant.chat"
    };

    /// <summary>Actions that are always gated, independent of payload.</summary>
    public static IReadOnlyCollection<string> AlwaysGatedActions =>
        [.. AutomationMutations, "ai.createAgent", .. AssistantMutations];

    /// <summary>Which Premium feature an action requires, or null if it needs no Premium.</summary>
    public static string? GetRequiredFeature(string? action, JsonElement? payload)
    {
        // Null or empty actions need no Premium.
        if (string.IsNullOrEmpty(action))
            return null;

        // The fixed sets are checked first. The switch only handles createAgent and actions whose
        // gating depends on the payload.
        if (AutomationMutations.Contains(action))
            return PremiumFeatures.Automation;
        if (AssistantMutations.Contains(action))
            return PremiumFeatures.AiPort;

        switch (action)
        {
            case "ai.createAgent":
                return PremiumFeatures.AiPort;
            case "ai.setEnabled":
                // Only enabling needs Premium. Disabling, or a missing or non-boolean flag, is
                // allowed.
                return GetBool(payload, "enabled") == true ? PremiumFeatures.AiPort : null;
            case "ai.updateAgent":
                // This is gated when permissions are set or enabled is anything but an explicit
                // false. So {"enabled": false} passes, but {"name": "x"} is gated.
                return HasProperty(payload, "permissions") || GetBool(payload, "enabled") != false
                    ? PremiumFeatures.AiPort
                    : null;
            case "ai.resolveApproval":
                // Approving needs Premium. Rejecting, or leaving approved absent, does not.
                return GetBool(payload, "approved") == true ? PremiumFeatures.AiPort : null;
            default:
                // Unknown actions fall through to the normal flow.
                return null;
        }
    }

    /// <summary>Reads a boolean property; returns null when absent or not a boolean.</summary>
    private static bool? GetBool(JsonElement? payload, string prop)
    {
        // A null or non-object payload reads as an absent property.
        if (payload is JsonElement e && e.ValueKind == JsonValueKind.Object
            && e.TryGetProperty(prop, out var value))
        {
            // A string such as "true" is not a JSON boolean and yields null.
            if (value.ValueKind == JsonValueKind.True) return true;
            if (value.ValueKind == JsonValueKind.False) return false;
        }

        return null;
    }

    /// <summary>Whether the payload object carries a non-null value for the property.</summary>
    private static bool HasProperty(JsonElement? payload, string prop) =>
        payload is JsonElement e && e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(prop, out var value) && value.ValueKind != JsonValueKind.Null;
}
