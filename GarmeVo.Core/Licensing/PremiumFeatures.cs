/*
 * Holds the Premium feature keys and matches incoming keys against them case-insensitively,
 * treating null or blank keys as not Premium.
 */
namespace GarmeVo.Core.Licensing;

/// <summary>
/// The canonical keys of the features that are part of Telsavo Premium.
/// </summary>
public static class PremiumFeatures
{
    public const string Automation = "automation";
    public const string AiPort = "ai_port";

    public static readonly IReadOnlyList<string> All = [Automation, AiPort];

    public static bool IsPremiumFeature(string? featureKey) =>
        !string.IsNullOrWhiteSpace(featureKey)
        && All.Any(f => f.Equals(featureKey, StringComparison.OrdinalIgnoreCase));

    public static string DisplayMessage(string? featureKey)
    {
        // Any key other than AiPort, including null or unknown keys, gets the Automation message.
        return featureKey?.Equals(AiPort, StringComparison.OrdinalIgnoreCase) == true
            ? "AI Port is part of Telsavo Premium."
            : "Automation is part of Telsavo Premium.";
    }
}
