namespace GarmeVo.Core.Safety;

/// <summary>
/// Wire model for the elevated-helper pipe. Carries ONLY public allowlisted action names,
/// target paths already vetted by the SafetyGuard, and user preferences — never secrets,
/// tokens, passwords, browser data, environment variables, or raw registry keys.
/// </summary>
public sealed class ElevatedHelperRequest
{
    /// <summary>One of <see cref="ElevatedActions"/> — the helper rejects anything else.</summary>
    public string Action { get; set; } = string.Empty;

    /// <summary>Guard-validated target paths (only the cleanup actions use this).</summary>
    public List<string> Targets { get; set; } = new();

    /// <summary>Small, non-secret string parameters (e.g. clean mode, toggle direction).</summary>
    public Dictionary<string, string> Parameters { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Outcome returned over the helper pipe for one request.
/// </summary>
public sealed class ElevatedHelperResponse
{
    public bool Success { get; set; }
    public bool UserCancelledUac { get; set; }
    public int ItemsAffected { get; set; }
    public long BytesAffected { get; set; }

    /// <summary>Non-secret human summary safe to show to the user and store in Action History.</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>Optional structured result (JSON) for read-only queries (disk analysis, boot timeline, ...).</summary>
    public string DataJson { get; set; } = string.Empty;

    public List<string> Warnings { get; set; } = new();
}

/// <summary>
/// The public allowlist of elevated actions. The single-instance broker refuses anything
/// not listed here — there is no path from the unelevated WPF process to an elevated file
/// operation other than a validated, product-owned target on this list. These string values are
/// what travels on the pipe, so both sides must use the same spellings.
/// </summary>
public static class ElevatedActions
{
    public const string CreateRestorePoint = "create_restore_point";
    public const string CleanWindowsTemp = "clean_windows_temp";
    public const string AnalyzeWinSxS = "analyze_winsxs";
    public const string CleanWinSxS = "clean_winsxs";
    public const string RunDismCheckHealth = "run_dism_check_health";
    public const string RunSfcVerifyOnly = "run_sfc_verify_only";
    public const string ReadBootTimeline = "read_boot_timeline";
    public const string RepairHklmAppPaths = "repair_hklm_app_paths";
    public const string ToggleHklmStartup = "toggle_hklm_startup";
    public const string ExportDriverBackup = "export_driver_backup";

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so "Clean_Windows_Temp" is not allowed.
    /// </summary>
    public static readonly HashSet<string> Allowlist = new(StringComparer.Ordinal)
    {
        CreateRestorePoint,
        CleanWindowsTemp,
        AnalyzeWinSxS,
        CleanWinSxS,
        RunDismCheckHealth,
        RunSfcVerifyOnly,
        ReadBootTimeline,
        RepairHklmAppPaths,
        ToggleHklmStartup,
        ExportDriverBackup
    };

    /// <summary>
    /// Null, empty or whitespace names are refused before the lookup.
    /// </summary>
    public static bool IsAllowed(string action)
        => !string.IsNullOrWhiteSpace(action) && Allowlist.Contains(action);
}
