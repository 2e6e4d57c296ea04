using GarmeVo.Core.Services;

namespace GarmeVo.Core.Safety;

/// <summary>
/// The safety policy the pipelines read: exclusion lists come from the saved preferences, and the
/// four Allow* switches are false unless a caller passes otherwise (none does).
/// </summary>
public sealed class SafetyPolicyProvider(
    PreferencesService? preferences,
    bool allowDirectWuaDriverInstall,
    bool allowDriverStoreDeletion,
    bool allowUnattendedAutomatedDeletion,
    bool allowGeneralPermanentDeletion) : ISafetyPolicyProvider
{
    public SafetyPolicyProvider() : this(null, false, false, false, false) { }

    public bool AllowDirectWuaDriverInstall { get; } = allowDirectWuaDriverInstall;
    public bool AllowDriverStoreDeletion { get; } = allowDriverStoreDeletion;
    public bool AllowUnattendedAutomatedDeletion { get; } = allowUnattendedAutomatedDeletion;
    public bool AllowGeneralPermanentDeletion { get; } = allowGeneralPermanentDeletion;

    public bool IsAppUpdateExcluded(string packageId) =>
        preferences is not null && preferences.Load().ExcludedAppUpdateIds.Contains(packageId, StringComparer.OrdinalIgnoreCase);

    /// <summary>The preferences keep no driver exclusions, so no driver update is excluded.</summary>
    public bool IsDriverUpdateExcluded(string updateId) => false;

    public IReadOnlyList<string> GetDuplicateExcludedFolders() =>
        preferences?.Load().DuplicateExcludedFolders ?? new List<string>();
}
