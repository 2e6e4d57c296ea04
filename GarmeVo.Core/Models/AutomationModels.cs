using System.Text.Json.Serialization;

namespace GarmeVo.Core.Models;

/// <summary>
/// Automation settings persisted in automation.json; the defaults match a fresh install.
/// </summary>
public sealed class AutomationSettings
{
    public bool GlobalPaused { get; set; }
    /// <summary>Defer scheduled runs while the user is active at the keyboard or mouse.</summary>
    public bool SmartLowActivityEnabled { get; set; } = true;
    public int MinIdleMinutes { get; set; } = 3;
    public int StorageAlertThresholdPercent { get; set; } = 15;
    /// <summary>Empty means the last duplicate folder, then Downloads.</summary>
    public string DuplicateWatchFolder { get; set; } = string.Empty;
    public string ActiveProfileId { get; set; } = "balanced";
    public List<AutomationTaskConfig> Tasks { get; set; } = new();
    public List<AutomationProfile> Profiles { get; set; } = new();
}

/// <summary>
/// One automation task, its schedule and the outcome of its last run.
/// </summary>
public sealed class AutomationTaskConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string SafetyGuarantee { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>"Every6Hours", "Daily", "Every3Days", "Weekly" or "OnStartup".</summary>
    public string Frequency { get; set; } = string.Empty;
    public bool NotifyOnly { get; set; }
    /// <summary>Null while the task is disabled or not yet armed.</summary>
    public DateTime? NextRunUtc { get; set; }
    public DateTime? LastRunUtc { get; set; }
    public string LastStatus { get; set; } = string.Empty;
    public string LastSummary { get; set; } = string.Empty;
}

/// <summary>
/// A named set of task states and frequencies. Task ids are matched case-insensitively, also
/// after the profile is read back from JSON.
/// </summary>
public sealed class AutomationProfile
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsBuiltIn { get; set; }
    public bool SmartLowActivityEnabled { get; set; }
    public int StorageAlertThresholdPercent { get; set; }

    /// <summary>Populated (not replaced) by JSON, so the case-insensitive comparer is kept.</summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, bool> TaskStates { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, string> TaskFrequencies { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One automation run, kept in automation-history.json.
/// </summary>
public sealed class AutomationHistoryEntry
{
    public string TaskId { get; set; } = string.Empty;
    public string TaskName { get; set; } = string.Empty;
    /// <summary>"Manual", "Scheduled", "Profile" or "AI:…".</summary>
    public string Trigger { get; set; } = string.Empty;
    /// <summary>"Completed", "Attention Needed", "Skipped", "Cancelled" or "Error".</summary>
    public string Status { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public int ItemsAffected { get; set; }
    public long BytesReclaimed { get; set; }
    public long DurationMs { get; set; }
    public DateTime TimestampUtc { get; set; }
}

/// <summary>
/// What the automation page shows: settings, recent history and the running task.
/// </summary>
public sealed class AutomationDashboardState
{
    public AutomationSettings Settings { get; set; } = new();
    public List<AutomationHistoryEntry> History { get; set; } = new();
    public bool IsRunningTask { get; set; }
    public string? ActiveTaskId { get; set; }
    public string? ActiveTaskName { get; set; }
    public int UserIdleSeconds { get; set; }
}
