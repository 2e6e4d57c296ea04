using System.Text.Json;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// Feature ids that require an active Premium entitlement: Automation and AI Port.
/// </summary>
public static class PremiumFeatures
{
    public const string Automation = "automation";
    public const string AiPort = "ai_port";

    public static readonly IReadOnlyList<string> All = [Automation, AiPort];

    /// <summary>
    /// Matching ignores case, so "AI_PORT" counts as gated. A null or whitespace key is never
    /// premium.
    /// </summary>
    public static bool IsPremiumFeature(string? featureKey)
        => !string.IsNullOrWhiteSpace(featureKey)
           && (featureKey.Equals(Automation, StringComparison.OrdinalIgnoreCase)
               || featureKey.Equals(AiPort, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Any key other than AI Port, including null or an unknown key, gets the Automation message.
    /// </summary>
    public static string DisplayMessage(string? featureKey)
        => string.Equals(featureKey, AiPort, StringComparison.OrdinalIgnoreCase)
            ? "AI Port is part of Telsavo Premium."
            : "Automation is part of Telsavo Premium.";
}

/// <summary>
/// Thrown when a Premium-gated action is requested without an active
/// entitlement. <see cref="BridgeError"/> is a stable
/// "premium_required:&lt;feature&gt;" code.
/// </summary>
public sealed class PremiumRequiredException : InvalidOperationException
{
    public const string ErrorCode = "premium_required";

    public PremiumRequiredException(string feature)
        : base(PremiumFeatures.DisplayMessage(feature))
    {
        // The feature keeps the caller's spelling, so passing "AI_PORT" gives the code
        // "premium_required:AI_PORT".
        Feature = feature;
    }

    public string Feature { get; }

    /// <summary>Stable machine code returned to the bridge caller.</summary>
    public string BridgeError => $"{ErrorCode}:{Feature}";

    public object ToPayload() => new { error = ErrorCode, feature = Feature, message = Message };
}

/// <summary>
/// Per-feature Premium gate evaluated against LIVE entitlement state. The state
/// is supplied as a delegate so the app layer passes
/// <c>() => licensingService.IsPremiumActive</c> which re-looks up the state on
/// every call (never a per-session boolean cached once at startup) — entitlement
/// can change mid-session via license refresh.
/// </summary>
public sealed class PremiumGate
{
    private readonly Func<bool> _isPremiumActive;

    public PremiumGate(Func<bool> isPremiumActive)
    {
        // A null delegate is rejected here, so the getter only has to guard against a lookup that
        // throws.
        _isPremiumActive = isPremiumActive ?? throw new ArgumentNullException(nameof(isPremiumActive));
    }

    /// <summary>
    /// Live license view of <see cref="IsPremiumActive"/>.
    /// </summary>
    public static PremiumGate For(LicensingService licensing)
        => new(() => licensing.IsPremiumActive);

    /// <summary>
    /// Current live Premium entitlement. Re-evaluated on every call; a failing
    /// lookup counts as not active.
    /// </summary>
    public bool IsPremiumActive
    {
        get
        {
            try
            {
                return _isPremiumActive();
            }
            catch
            {
                // The exception is swallowed rather than rethrown, so callers of IsAllowed and
                // RequirePremium never see a lookup failure. They only see a denial.
                return false;
            }
        }
    }

    /// <summary>True when the feature is not premium-gated at all, or while Premium is active.</summary>
    public bool IsAllowed(string? featureKey)
        => !PremiumFeatures.IsPremiumFeature(featureKey) || IsPremiumActive;

    /// <summary>Throws <see cref="PremiumRequiredException"/> when the feature is gated and Premium is not active.</summary>
    public void RequirePremium(string? featureKey)
    {
        // A null or whitespace key always passes IsAllowed, so the key cannot be null when this
        // throws.
        if (!IsAllowed(featureKey))
            throw new PremiumRequiredException(featureKey!);
    }

    /// <summary>Deny-all gate.</summary>
    public static PremiumGate Locked { get; } = new(() => false);
}
