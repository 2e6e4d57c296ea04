using System.Collections.Generic;

namespace GarmeVo.Core.Safety;

/// <summary>
/// Single canonical safety-policy surface the cleanup/driver-update pipelines import, so
/// exclusion lists and quarantine flags are read off one provider instead of being hardcoded
/// inside each pipeline.
/// </summary>
public interface ISafetyPolicyProvider
{
    /// <summary>
    /// App exclusions are looked up by package id, and driver exclusions by update id.
    /// </summary>
    bool IsAppUpdateExcluded(string packageId);

    bool IsDriverUpdateExcluded(string updateId);

    /// <summary>
    /// The folder list comes back read-only. Changes to it belong in the provider, not in the
    /// pipeline that reads it.
    /// </summary>
    IReadOnlyList<string> GetDuplicateExcludedFolders();

    /// <summary>Always false by architectural decision — only structured trusted-vendor
    /// silent handlers, never a raw WUA <c>dpinst.exe</c> invocation, may run elevated.</summary>
    bool AllowDirectWuaDriverInstall { get; }

    /// <summary>Always false by architectural decision — Driver Store deletion is
    /// expressly guarded; DISM remains the only documented OEM-package cleanup path.</summary>
    bool AllowDriverStoreDeletion { get; }

    /// <summary>Always false by architectural decision — general permanent deletion of
    /// shared system files (e.g. System32\DriverStore) is forbidden; unattended automated cleanup
    /// must never perform permanent file deletion outside a manifest-verified quarantine.</summary>
    bool AllowUnattendedAutomatedDeletion { get; }

    /// <summary>Always false by architectural decision — destructive retention (wbadmin)
    /// / general permanent deletion is forbidden; the manifest-verified backup quarantine is the
    /// ONLY permissible non-temp destructive path.</summary>
    bool AllowGeneralPermanentDeletion { get; }
}
