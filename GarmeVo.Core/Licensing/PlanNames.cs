namespace GarmeVo.Core.Licensing;

/// <summary>The plan names entitlements carry; any other signed plan counts as Standard.</summary>
public static class PlanNames
{
    public static bool IsPremium(string? plan) => string.Equals(plan, "premium", StringComparison.OrdinalIgnoreCase);

    public static bool IsTrial(string? plan) => string.Equals(plan, "trial", StringComparison.OrdinalIgnoreCase);
}
