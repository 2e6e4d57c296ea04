namespace GarmeVo.Core.Licensing;

/// <summary>
/// Enforces Telsavo Premium for Premium-only features. Resolves entitlement lazily
/// via a delegate (in practice <see cref="LicensingService.IsPremiumActive"/>) so it
/// always reflects the current license state.
/// </summary>
public sealed class PremiumGate
{
    /// <summary>
    /// The delegate is called on every check rather than cached, so the gate follows license
    /// changes without being rebuilt.
    /// </summary>
    private readonly Func<bool> _isPremiumActive;

    public PremiumGate(Func<bool> isPremiumActive)
    {
        _isPremiumActive = isPremiumActive ?? throw new ArgumentNullException(nameof(isPremiumActive));
    }

    /// <summary>Builds a gate backed by the given licensing service.</summary>
    public static PremiumGate For(LicensingService licensing) =>
        new(() => licensing.IsPremiumActive);

    /// <summary>Whether Premium entitlement is currently active.</summary>
    public bool IsPremiumActive
    {
        get
        {
            // A throwing delegate counts as inactive, so a licensing failure locks Premium
            // features instead of propagating.
            try { return _isPremiumActive(); }
            catch { return false; }
        }
    }

    /// <summary>True unless the feature is Premium-only and Premium is inactive.</summary>
    public bool IsAllowed(string? featureKey) =>
        !PremiumFeatures.IsPremiumFeature(featureKey) || IsPremiumActive;

    /// <summary>Throws <see cref="PremiumRequiredException"/> for a locked Premium feature.</summary>
    public void RequirePremium(string? featureKey)
    {
        // IsAllowed is true for null or blank keys, so reaching the throw means featureKey is a
        // real Premium key.
        if (!IsAllowed(featureKey))
            throw new PremiumRequiredException(featureKey!);
    }

    /// <summary>A gate that always blocks Premium-only features (locked state).</summary>
    public static PremiumGate Locked { get; } = new(() => false);
}
