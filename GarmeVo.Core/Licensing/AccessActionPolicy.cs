namespace GarmeVo.Core.Licensing;

/// <summary>
/// Central, single source of truth for which bridge actions need access entitlement.
/// Actions in the tool areas are gated, except the always-open safety actions.
/// The check is centralized here rather than per-action.
/// </summary>
public static class AccessActionPolicy
{
    /// <summary>Tool-area prefixes whose actions require access.</summary>
    private static readonly HashSet<string> ToolAreas = new(StringComparer.Ordinal)
    {
        "health", "perf", "startup", "shell", "fshealth", "registry", "diagnostics",
        "cleanup", "duplicates", "apps", "storage", "drivers", "privacy", "network", "recovery"
    };

    /// <summary>Actions that must remain available without access (safety surface).</summary>
    private static readonly HashSet<string> AlwaysOpen = new(StringComparer.Ordinal)
    {
        "registry.restoreBackup",
        "fshealth.restoreUserPath",
        "privacy.resetAll",
        "cleanup.cancel",
        "cleanup.status",
        "recovery.history",
        "recovery.listRestorePoints",
        "recovery.listBackups",
    };

    /// <summary>
    /// True when the action belongs to a tool area and is not part of the always-open
    /// safety surface. Actions outside the tool areas are not gated.
    /// </summary>
    public static bool RequiresAccess(string action)
    {
        // Null or empty actions are not gated.
        if (string.IsNullOrEmpty(action))
            return false;

        // This runs before the area test, so these safety actions stay open even though their
        // prefixes are tool areas.
        if (AlwaysOpen.Contains(action))
            return false;

        // The area is the text before the first dot, so "cleanup.run" gives "cleanup". An action
        // with no dot or a leading dot is never gated. Matching is case-sensitive.
        var dot = action.IndexOf('.');
        return dot > 0 && ToolAreas.Contains(action[..dot]);
    }
}
