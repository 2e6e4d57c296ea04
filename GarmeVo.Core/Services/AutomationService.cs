/*
 * Runs a fixed set of maintenance tasks (health scan, app and driver update checks, temp cache
 * cleanup, low disk space check, startup item audit, duplicate scan, HTML health report) on
 * per-task frequencies, and keeps settings and run history as JSON files in a storage directory.
 * The constructor loads both files, arms OnStartup tasks and starts a timer whose ticks call
 * CheckDueTasksAsync. Each tick checks the premium gate, global pause and user idle time, then
 * runs due tasks one after another through RunTaskNowAsync. RunTaskNowAsync allows one run at a
 * time, runs ExecuteTaskCoreAsync on the thread pool, then records the outcome and next run time
 * under _stateLock and rewrites both files. The UI mutation methods change _settings under the
 * same lock, save, and return a fresh dashboard snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Owns a timer and a per-run cancellation source. Dispose stops the timer and cancels a running
/// task but does not wait for that task to finish.
/// </summary>
public sealed class AutomationService : IDisposable
{
    private readonly ActionLogService _log;
    private readonly PreferencesService _prefs;
    private readonly SystemHealthService _health;
    private readonly WingetUpdateService _winget;
    private readonly DriverManagerService _drivers;
    private readonly DiskCleanupService _cleanup;
    private readonly StartupAndShellService _startup;
    private readonly DuplicateFinderService _duplicates;
    private readonly ReportAndRecoveryService _reports;
    /// <summary>
    /// Receives an event name and an anonymous payload. Every call goes through SafeEmit, so a
    /// throwing handler is logged and does not fail a run.
    /// </summary>
    private readonly Action<string, object> _emitEvent;

    /// <summary>
    /// Folder holding automation.json and automation-history.json. It starts as the action log's
    /// base directory and is replaced by SwitchProfileDirectory; the save and load paths read it at
    /// call time.
    /// </summary>
    private string _storageDir;
    /// <summary>
    /// Live, mutable settings. They are read and written under _stateLock, and callers outside the
    /// class only receive a clone.
    /// </summary>
    private AutomationSettings _settings;
    /// <summary>
    /// Newest entry first. RunTaskNowAsync trims the list to 250 entries after each insert.
    /// </summary>
    private List<AutomationHistoryEntry> _history;
    private Timer? _schedulerTimer;
    /// <summary>
    /// Created for each run after the gate is taken, then disposed and nulled in that run's finally
    /// block. CancelActiveRun and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? _activeRunCts;
    private bool _disposed;
    /// <summary>
    /// Volatile so that IsRunningTask, the scheduler tick and the skip message can read these
    /// without the lock. They are non-null only while _runGate is held.
    /// </summary>
    private volatile string? _activeTaskId;
    private volatile string? _activeTaskName;

    public bool IsRunningTask => _activeTaskId != null;
    public string? ActiveTaskId => _activeTaskId;
    public string? ActiveTaskName => _activeTaskName;

    /// <summary>
    /// Guards _settings, _history and _storageDir. It is never held across an await, so task
    /// execution always happens outside it.
    /// </summary>
    private readonly object _stateLock = new();
    /// <summary>
    /// One-slot gate. It is tried with a zero timeout, so a second run request is reported as
    /// skipped instead of waiting in a queue.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);

    /// <summary>
    /// Shared by the file load/save methods and by CloneSettings. Reads are case-insensitive, so
    /// older files with differently cased property names still load.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// A task with this frequency is armed for five minutes after each launch and gets no next run
    /// once it completes, so it runs at most once per launch.
    /// </summary>
    public const string StartupFrequency = "OnStartup";

    /// <summary>
    /// With startBackgroundScheduler false, no timer is created and nothing is armed. Scheduled
    /// runs then happen only through RunSchedulerTickAsync.
    /// </summary>
    public AutomationService(
        ActionLogService log,
        PreferencesService prefs,
        SystemHealthService health,
        WingetUpdateService winget,
        DriverManagerService drivers,
        DiskCleanupService cleanup,
        StartupAndShellService startup,
        DuplicateFinderService duplicates,
        ReportAndRecoveryService reports,
        Action<string, object> emitEvent,
        bool startBackgroundScheduler = true)
    {
        _log = log;
        _prefs = prefs;
        _health = health;
        _winget = winget;
        _drivers = drivers;
        _cleanup = cleanup;
        _startup = startup;
        _duplicates = duplicates;
        _reports = reports;
        _emitEvent = emitEvent;

        // Must be set before the two loads below, because SettingsPath and HistoryPath are built
        // from it.
        _storageDir = log.BaseDirectory;
        // LoadSettingsInternal reports errors through _log, so _log has to be assigned first.
        _settings = LoadSettingsInternal();
        _history = LoadHistoryInternal();

        // The timer created after this block fires CheckDueTasksAsync without awaiting it, first
        // after 35 seconds and then every 60. The IsRunningTask check and the run gate keep
        // overlapping ticks from running tasks at the same time.
        if (startBackgroundScheduler)
        {
            lock (_stateLock)
            {
                // Gives every enabled OnStartup task a next run of now plus five minutes. The
                // first tick that finds it due runs it.
                ArmStartupTasks(_settings.Tasks, DateTime.UtcNow);
            }

            // Background tick every 60 seconds — extremely lightweight
            _schedulerTimer = new Timer(state => _ = CheckDueTasksAsync(), null, TimeSpan.FromSeconds(35), TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Blank input is ignored. Otherwise both files are reloaded from the new folder, with defaults
    /// used when they are missing or unreadable. Nothing is written until the next mutation or run.
    /// A run already in progress records its result into whichever settings and history are loaded
    /// when it finishes.
    /// </summary>
    public void SwitchProfileDirectory(string profileDirectory)
    {
        if (string.IsNullOrWhiteSpace(profileDirectory)) return;
        Directory.CreateDirectory(profileDirectory);
        lock (_stateLock)
        {
            _storageDir = profileDirectory;
            _settings = LoadSettingsInternal();
            _history = LoadHistoryInternal();

            // Startup tasks are re-armed only when the background scheduler exists, which matches
            // the constructor's behavior.
            if (_schedulerTimer != null)
            {
                ArmStartupTasks(_settings.Tasks, DateTime.UtcNow);
            }
        }
    }

    /// <summary>
    /// The settings are deep-cloned so the UI cannot change live objects. The history list is new
    /// but holds the same entry objects, limited to the 100 newest. Idle seconds are measured at
    /// call time.
    /// </summary>
    public AutomationDashboardState GetDashboardState()
    {
        lock (_stateLock)
        {
            return new AutomationDashboardState
            {
                Settings = CloneSettings(_settings),
                History = _history.Take(100).ToList(),
                IsRunningTask = IsRunningTask,
                ActiveTaskId = _activeTaskId,
                ActiveTaskName = _activeTaskName,
                UserIdleSeconds = GetUserIdleSeconds()
            };
        }
    }

    // ─── UPDATE & PROFILE MUTATIONS ─────────────────────────────────────────

    public AutomationDashboardState UpdateTask(string taskId, bool? enabled, string? frequency)
    {
        // An unknown id is silently ignored, and a blank or unrecognised frequency keeps the
        // current one. The next run counts from now for OnStartup tasks (now plus 5 minutes) and
        // otherwise from the last run, or from now if the task never ran. For example, a Daily
        // task last run yesterday at 10:00 gets 10:00 today; if that time has passed, the next
        // tick runs it. A disabled task gets null and is never due.
        lock (_stateLock)
        {
            var task = _settings.Tasks.FirstOrDefault(t => t.Id.Equals(taskId, StringComparison.OrdinalIgnoreCase));
            if (task != null)
            {
                if (enabled.HasValue) task.Enabled = enabled.Value;
                if (!string.IsNullOrWhiteSpace(frequency) && IsValidFrequency(frequency)) task.Frequency = frequency;

                // Recompute next run
                var lastRun = task.Frequency == StartupFrequency ? DateTime.UtcNow : task.LastRunUtc ?? DateTime.UtcNow;
                task.NextRunUtc = task.Enabled ? ComputeNextRunUtc(task.Frequency, lastRun) : null;
                SaveSettingsInternal();
            }
        }
        // Called after the lock is released; GetDashboardState takes the lock itself.
        return GetDashboardState();
    }

    /// <summary>
    /// A null argument leaves its field unchanged. Idle minutes are clamped to 1–60 and the storage
    /// threshold to 5–50 percent, so 80 becomes 50. An empty folder string is stored as-is and
    /// makes duplicate_monitor fall back to other folders.
    /// </summary>
    public AutomationDashboardState UpdateGlobalOptions(bool? globalPaused, bool? smartLowActivity, int? minIdleMinutes, int? storageAlertThresholdPercent, string? duplicateWatchFolder)
    {
        lock (_stateLock)
        {
            if (globalPaused.HasValue) _settings.GlobalPaused = globalPaused.Value;
            if (smartLowActivity.HasValue) _settings.SmartLowActivityEnabled = smartLowActivity.Value;
            if (minIdleMinutes.HasValue) _settings.MinIdleMinutes = Math.Clamp(minIdleMinutes.Value, 1, 60);
            if (storageAlertThresholdPercent.HasValue) _settings.StorageAlertThresholdPercent = Math.Clamp(storageAlertThresholdPercent.Value, 5, 50);
            if (duplicateWatchFolder != null) _settings.DuplicateWatchFolder = duplicateWatchFolder.Trim();

            SaveSettingsInternal();
        }
        return GetDashboardState();
    }

    /// <summary>
    /// Unknown ids throw. Only tasks listed in the profile's maps change state or frequency; a
    /// frequency that fails IsValidFrequency is ignored. MinIdleMinutes, GlobalPaused and
    /// DuplicateWatchFolder are left alone. For example, quiet_monitor disables
    /// driver_update_monitor but has no frequency for it, so that task keeps its current frequency.
    /// </summary>
    public AutomationDashboardState ApplyProfile(string profileId)
    {
        lock (_stateLock)
        {
            var profile = _settings.Profiles.FirstOrDefault(p => p.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase));
            if (profile == null)
            {
                throw new InvalidOperationException($"Automation profile '{profileId}' was not found.");
            }

            _settings.ActiveProfileId = profile.Id;
            _settings.SmartLowActivityEnabled = profile.SmartLowActivityEnabled;
            _settings.StorageAlertThresholdPercent = Math.Clamp(profile.StorageAlertThresholdPercent, 5, 50);

            foreach (var task in _settings.Tasks)
            {
                if (profile.TaskStates.TryGetValue(task.Id, out var isEnabled))
                {
                    task.Enabled = isEnabled;
                }
                if (profile.TaskFrequencies.TryGetValue(task.Id, out var freq) && IsValidFrequency(freq))
                {
                    task.Frequency = freq;
                }
                // Every task is rescheduled from now, including tasks the profile does not
                // mention. Each enabled interval task waits a full interval again, and OnStartup
                // tasks are due in five minutes.
                task.NextRunUtc = task.Enabled ? ComputeNextRunUtc(task.Frequency, DateTime.UtcNow) : null;
            }

            SaveSettingsInternal();
        }
        return GetDashboardState();
    }

    public AutomationDashboardState SaveCustomProfile(string name, string description)
    {
        // Takes a snapshot of the current enabled flags, frequencies, low-activity flag and
        // threshold, then makes the new profile active. Duplicate names are accepted.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("Profile name is required.");

        lock (_stateLock)
        {
            // "custom_" followed by the first 8 hex characters of a new GUID, for example
            // custom_3fa2b1c0.
            var id = "custom_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var profile = new AutomationProfile
            {
                Id = id,
                Name = name.Trim(),
                Description = string.IsNullOrWhiteSpace(description) ? "Custom user maintenance routine." : description.Trim(),
                IsBuiltIn = false,
                SmartLowActivityEnabled = _settings.SmartLowActivityEnabled,
                StorageAlertThresholdPercent = _settings.StorageAlertThresholdPercent,
                TaskStates = _settings.Tasks.ToDictionary(t => t.Id, t => t.Enabled, StringComparer.OrdinalIgnoreCase),
                TaskFrequencies = _settings.Tasks.ToDictionary(t => t.Id, t => t.Frequency, StringComparer.OrdinalIgnoreCase)
            };
            _settings.Profiles.Add(profile);
            _settings.ActiveProfileId = profile.Id;
            SaveSettingsInternal();
        }
        return GetDashboardState();
    }

    public AutomationDashboardState DeleteCustomProfile(string profileId)
    {
        lock (_stateLock)
        {
            var profile = _settings.Profiles.FirstOrDefault(p => p.Id.Equals(profileId, StringComparison.OrdinalIgnoreCase));
            // An unknown id and a built-in id both end here with the same message.
            if (profile == null || profile.IsBuiltIn)
            {
                throw new InvalidOperationException("Built-in profiles cannot be deleted.");
            }
            _settings.Profiles.Remove(profile);
            // Falls back to "balanced" only as the active id. The task states of "balanced" are
            // not applied.
            if (_settings.ActiveProfileId.Equals(profileId, StringComparison.OrdinalIgnoreCase))
            {
                _settings.ActiveProfileId = "balanced";
            }
            SaveSettingsInternal();
        }
        return GetDashboardState();
    }

    public void CancelActiveRun()
    {
        // Reads the field without the lock, so it may race with the run's finally block. Any
        // exception from Cancel, such as ObjectDisposedException when the source was just
        // disposed, is swallowed.
        try { _activeRunCts?.Cancel(); } catch { /* ignore */ }
    }

    public AutomationDashboardState ClearHistory()
    {
        lock (_stateLock)
        {
            // Leaves each task's LastRunUtc, LastStatus and LastSummary as they are.
            _history.Clear();
            SaveHistoryInternal();
        }
        return GetDashboardState();
    }

    // ─── EXECUTION & SCHEDULER ───────────────────────────────────────────────

    public async Task<AutomationHistoryEntry> RunTaskNowAsync(string taskId, string trigger = "Manual")
    {
        // The lookup returns the live config object. Its Id and Name are read later outside the
        // lock. An unknown id throws before the gate is touched.
        AutomationTaskConfig? task;
        lock (_stateLock)
        {
            task = _settings.Tasks.FirstOrDefault(t => t.Id.Equals(taskId, StringComparison.OrdinalIgnoreCase));
        }
        if (task == null) throw new ArgumentException($"Unknown automation task '{taskId}'.");

        // Zero timeout: returns false at once if a run holds the gate. The skipped entry goes back
        // to the caller only; it is not added to history or settings and not logged.
        if (!await _runGate.WaitAsync(0))
        {
            // Never run two automation tasks in parallel (avoids file write contention and system thrashing)
            return new AutomationHistoryEntry
            {
                TaskId = task.Id,
                TaskName = task.Name,
                Trigger = trigger,
                Status = "Skipped",
                Summary = $"Skipped because '{_activeTaskName ?? "another automation task"}' is currently running."
            };
        }

        var sw = Stopwatch.StartNew();
        // Set only after the gate is won, so IsRunningTask and the skip message always describe
        // the run that holds the gate.
        _activeRunCts = new CancellationTokenSource();
        var ct = _activeRunCts.Token;
        _activeTaskId = task.Id;
        _activeTaskName = task.Name;

        AutomationHistoryEntry entry;
        try
        {
            SafeEmit("automation.status", new { isRunning = true, taskId = task.Id, taskName = task.Name, trigger });
            // The token passed to Task.Run cancels only a run that has not started yet. Once
            // running, ExecuteTaskCoreAsync checks the token itself.
            entry = await Task.Run(() => ExecuteTaskCoreAsync(task, trigger, ct), ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled run still goes through the recording step below. It appears in history
            // and sets the task's LastStatus to "Cancelled".
            entry = new AutomationHistoryEntry
            {
                TaskId = task.Id,
                TaskName = task.Name,
                Trigger = trigger,
                Status = "Cancelled",
                Summary = "Task was safely cancelled before completion."
            };
        }
        catch (Exception ex)
        {
            // Unknown task ids (NotSupportedException) and service failures land here and are
            // recorded with status "Error".
            _log.LogError("Automation:" + task.Id, ex);
            entry = new AutomationHistoryEntry
            {
                TaskId = task.Id,
                TaskName = task.Name,
                Trigger = trigger,
                Status = "Error",
                Summary = "Task encountered an error: " + ex.Message
            };
        }
        finally
        {
            // The active fields are cleared and the gate is released before the result is
            // recorded. Another run can start while this one is still writing history.
            sw.Stop();
            _activeTaskId = null;
            _activeTaskName = null;
            _activeRunCts?.Dispose();
            _activeRunCts = null;
            _runGate.Release();
        }

        // The duration covers the wait for a pool thread plus execution. The timestamp is taken at
        // completion, not at start.
        entry.DurationMs = sw.ElapsedMilliseconds;
        entry.TimestampUtc = DateTime.UtcNow;

        lock (_stateLock)
        {
            // The config is looked up again under the lock. If the settings were reloaded during
            // the run, the update goes to the current object, or is dropped when the id is gone.
            // The next run counts from completion: a Weekly task finishing Monday 03:00 is due the
            // following Monday 03:00.
            var cfg = _settings.Tasks.FirstOrDefault(x => x.Id.Equals(task.Id, StringComparison.OrdinalIgnoreCase));
            if (cfg != null)
            {
                cfg.LastRunUtc = entry.TimestampUtc;
                cfg.LastStatus = entry.Status;
                cfg.LastSummary = entry.Summary;
                cfg.NextRunUtc = NextRunAfterCompletion(cfg, entry.TimestampUtc);
            }
            _history.Insert(0, entry);
            // Only the 250 newest entries are kept, because new entries are inserted at index 0.
            if (_history.Count > 250) _history = _history.Take(250).ToList();
            // Both files are rewritten after every recorded run, whether manual, scheduled or
            // profile-triggered.
            SaveSettingsInternal();
            SaveHistoryInternal();
        }

        // Written after the lock is released, because RecordAsync is awaited.
        await _log.RecordAsync(new ActionLogEntry
        {
            Category = "Automation",
            ActionType = "Run:" + task.Id,
            Summary = $"[{trigger}] {task.Name}: {entry.Summary}",
            BytesAffected = entry.BytesReclaimed,
            ItemsCount = entry.ItemsAffected,
            // Monitors change nothing and the temp cleanup deletes permanently, so no run can be
            // undone.
            Reversible = false
        });

        // The closing status event carries the full entry, so listeners can show the result
        // without another dashboard call.
        SafeEmit("automation.status", new { isRunning = false, taskId = task.Id, taskName = task.Name, result = entry });
        return entry;
    }

    /// <summary>
    /// Keeps event delivery from affecting task results. A handler exception is logged under the
    /// event name and then dropped.
    /// </summary>
    private void SafeEmit(string eventName, object payload)
    {
        try { _emitEvent(eventName, payload); } catch (Exception ex) { _log.LogError("Automation.Emit:" + eventName, ex); }
    }

    /// <summary>
    /// The list of enabled ids is copied first, then each task runs in turn with trigger "Profile".
    /// Because that trigger is not "Manual", auto_temp_cleanup only scans. The loop stops after the
    /// first cancelled run, but a run skipped because the gate was busy does not stop it.
    /// </summary>
    public async Task<List<AutomationHistoryEntry>> RunAllEnabledNowAsync()
    {
        List<string> enabledIds;
        lock (_stateLock)
        {
            enabledIds = _settings.Tasks.Where(t => t.Enabled).Select(t => t.Id).ToList();
        }

        var results = new List<AutomationHistoryEntry>();
        foreach (var id in enabledIds)
        {
            var res = await RunTaskNowAsync(id, "Profile");
            results.Add(res);
            if (res.Status == "Cancelled") break;
        }
        return results;
    }

    /// <summary>
    /// Defaults to false, so no scheduled run happens until SetPremiumGate supplies a callback.
    /// </summary>
    private Func<bool> _isPremiumActive = () => false;

    /// <summary>
    /// Sets a callback to check if scheduler auto-runs are currently authorized (premium).
    /// Manual "Run Now" actions are always allowed regardless of premium state.
    /// </summary>
    public void SetPremiumGate(Func<bool> isPremiumActive)
    {
        // A null callback resets the gate to always-false.
        _isPremiumActive = isPremiumActive ?? (() => false);
    }

    /// <summary>
    /// Indicates if scheduler auto-runs are permitted.
    /// </summary>
    public bool IsSchedulerAllowed
    {
        get
        {
            // A throwing callback counts as not allowed, so a gate failure blocks scheduled runs
            // instead of letting them through.
            try { return _isPremiumActive(); } catch { return false; }
        }
    }

    /// <summary>
    /// Exposed for testing: executes one scheduler check immediately, bypassing the 35-second warm-up.
    /// </summary>
    public Task<int> RunSchedulerTickAsync()
    {
        // Goes through the same disposed, running, premium, pause and idle checks as a timer tick.
        return CheckDueTasksAsync();
    }

    private async Task<int> CheckDueTasksAsync()
    {
        // Returns the number of runs it started. An early exit for any gate returns 0 and changes
        // no schedule, so due tasks stay due for the next tick.
        if (_disposed || IsRunningTask) return 0;

        // Premium gate: free users do NOT run any scheduled maintenance
        if (!IsSchedulerAllowed) return 0;

        List<AutomationTaskConfig> dueTasks;
        bool smartLow;
        int minIdleSecs;
        lock (_stateLock)
        {
            if (_settings.GlobalPaused) return 0;
            smartLow = _settings.SmartLowActivityEnabled;
            // Minutes to seconds: the default of 3 becomes 180.
            minIdleSecs = _settings.MinIdleMinutes * 60;

            var now = DateTime.UtcNow;
            // A task is due only when it is enabled and has a NextRunUtc at or before now. Tasks
            // with a null next run, such as an OnStartup task that already ran, are never picked.
            dueTasks = _settings.Tasks.Where(t => t.Enabled && t.NextRunUtc.HasValue && t.NextRunUtc.Value <= now).ToList();
        }

        if (dueTasks.Count == 0) return 0;

        if (smartLow)
        {
            var idle = GetUserIdleSeconds();
            // Example: idle 120 seconds with a 180-second minimum defers the run. When
            // GetUserIdleSeconds fails it returns 0, which looks like an active user, so scheduled
            // runs keep being deferred while low-activity mode is on.
            if (idle < minIdleSecs)
            {
                // User is active at keyboard/mouse — defer run to next tick, stay silently in background
                return 0;
            }
        }

        int started = 0;
        foreach (var task in dueTasks)
        {
            // Checked again before each task, so disposing, losing premium or pausing stops the
            // rest of the batch between runs.
            if (_disposed || !IsSchedulerAllowed) break;
            lock (_stateLock)
            {
                if (_settings.GlobalPaused) break;
            }
            // Counts attempts. A run that came back "Skipped" because a manual run took the gate
            // in between is still counted.
            started++;
            await RunTaskNowAsync(task.Id, "Scheduled");
        }
        return started;
    }

    /// <summary>
    /// Dispatches on task id, and every branch returns a history entry. Only the temp cleanup and
    /// duplicate branches look at the token after the first check. An unknown id throws
    /// NotSupportedException, which the caller records as an error.
    /// </summary>
    private async Task<AutomationHistoryEntry> ExecuteTaskCoreAsync(AutomationTaskConfig task, string trigger, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        switch (task.Id)
        {
            case "scheduled_system_scan":
            {
                var snapshot = await _health.CaptureSnapshotAsync();
                // Only VerifiedProblem and PotentialIssue findings make the status "Attention
                // Needed". ItemsAffected reports all findings, including lower tiers.
                var findings = snapshot.Findings.Count(f => f.Severity == SeverityTier.VerifiedProblem || f.Severity == SeverityTier.PotentialIssue);
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = findings > 0 ? "Attention Needed" : "Completed",
                    ItemsAffected = snapshot.Findings.Count,
                    Summary = $"Health Score {snapshot.OverallScore}/100 — {findings} item(s) need attention, RAM {snapshot.RamUsagePercent}% used."
                };
            }

            case "app_update_monitor":
            {
                var res = await _winget.CheckForUpdatesAsync();
                // A missing WinGet is reported as "Completed", so it never flags attention.
                if (!res.WinGetAvailable) return new AutomationHistoryEntry { TaskId = task.Id, TaskName = task.Name, Trigger = trigger, Status = "Completed", Summary = "Microsoft WinGet is not available on this system." };
                var prefs = _prefs.Load();
                // Updates for package ids the user excluded are dropped, matched
                // case-insensitively. excludedCount in the event is the detected count minus the
                // remaining count.
                var excluded = new HashSet<string>(prefs.ExcludedAppUpdateIds, StringComparer.OrdinalIgnoreCase);
                var freshUpdates = res.Updates.Where(u => !excluded.Contains(u.PackageId)).ToList();
                if (freshUpdates.Count > 0)
                {
                    // The event fires only when at least one non-excluded update remains.
                    SafeEmit("apps.outdatedDetected", new { outdatedCount = freshUpdates.Count, detectedCount = res.Updates.Count, excludedCount = res.Updates.Count - freshUpdates.Count, topCandidates = freshUpdates });
                }
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = freshUpdates.Count > 0 ? "Attention Needed" : "Completed",
                    ItemsAffected = freshUpdates.Count,
                    Summary = freshUpdates.Count > 0 ? $"Detected {freshUpdates.Count} verified software update(s) ready for your review (no updates installed automatically)." : "All monitored applications are up to date."
                };
            }

            case "driver_update_monitor":
            {
                var audit = await _drivers.AuditDriversAsync(false);
                // Only faulty devices make the status "Attention Needed". Superseded packages add
                // to ItemsAffected but never raise attention.
                var faulty = audit.FaultyDevices.Count;
                var superseded = audit.SupersededCount;
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = faulty > 0 ? "Attention Needed" : "Completed",
                    ItemsAffected = faulty + superseded,
                    Summary = faulty > 0 ? $"Found {faulty} hardware device warning(s) and {superseded} superseded DriverStore package(s). Open Driver Manager to review official updates." : $"All {audit.KeyDrivers.Count} key audited drivers look healthy ({superseded} superseded DriverStore package(s) available for optional cleanup)."
                };
            }

            case "auto_temp_cleanup":
            {
                ct.ThrowIfCancellationRequested();
                var scan = await _cleanup.ScanAsync(null);
                ct.ThrowIfCancellationRequested();
                // Only these two category ids are reported or cleaned. Any other category from the
                // scan is ignored.
                var safeCats = scan.Categories.Where(c => c.Id == "user_temp" || c.Id == "shader_cache").ToList();
                long totalBytes = safeCats.Sum(c => c.TotalBytes);
                int totalFiles = safeCats.Sum(c => c.FileCount);

                // Only the trigger "Manual", matched case-insensitively, deletes files.
                // "Scheduled" and "Profile" runs only report what a cleanup would find, with
                // BytesReclaimed left at 0.
                if (!trigger.Equals("Manual", StringComparison.OrdinalIgnoreCase))
                {
                    return new AutomationHistoryEntry
                    {
                        TaskId = task.Id,
                        TaskName = task.Name,
                        Trigger = trigger,
                        Status = totalFiles > 0 ? "Attention Needed" : "Completed",
                        ItemsAffected = totalFiles,
                        BytesReclaimed = 0,
                        Summary = totalFiles > 0 ? $"Safe read-only monitor found {totalFiles} temporary/shader cache file(s) ({FormatBytes(totalBytes)}). Open Disk Cleanup to review and clean safely (unattended auto-deletion is disabled)." : "Temporary & shader caches are clean (read-only unattended check)."
                    };
                }

                ct.ThrowIfCancellationRequested();
                // Cancelling the run token calls into the cleanup service's own cancel. The using
                // declaration removes this registration when the case returns.
                using var ctReg = ct.Register(CancelActiveCleanup);
                var clean = await _cleanup.CleanCategoriesAsync(new List<string> { "user_temp", "shader_cache" }, true, null);
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = clean.Success ? "Completed" : "Error",
                    ItemsAffected = clean.ItemsAffected,
                    BytesReclaimed = clean.BytesReclaimed,
                    Summary = clean.ItemsAffected > 0 ? $"Removed {clean.ItemsAffected} rebuildable temporary/shader cache file(s) ({FormatBytes(clean.BytesReclaimed)}). Caches are deleted permanently because Windows and apps recreate them; personal files untouched." : "Temporary & shader caches are already clean."
                };
            }

            case "storage_monitor":
            {
                int threshold;
                // Read under the lock because ApplyProfile and UpdateGlobalOptions can change it
                // during a run.
                lock (_stateLock) threshold = _settings.StorageAlertThresholdPercent;
                var lowDrives = new List<string>();
                // Only ready fixed drives are checked. The TotalSize > 0 filter also keeps the
                // percentage below from dividing by zero.
                foreach (var drv in DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Fixed && x.TotalSize > 0))
                {
                    // Example: 50 GB free of 500 GB gives 10.0%, below the default 15, so the
                    // drive is listed.
                    double freePercent = (double)drv.AvailableFreeSpace / drv.TotalSize * 100.0;
                    if (freePercent < threshold)
                    {
                        lowDrives.Add($"{drv.Name} ({freePercent:F1}% free / {FormatBytes(drv.AvailableFreeSpace)})");
                    }
                }
                if (lowDrives.Count > 0)
                {
                    // The alert event is raised only when some drive is below the threshold. It
                    // lists all such drives in one message.
                    SafeEmit("automation.alert", new
                    {
                        type = "PotentialIssue",
                        title = "Low Disk Space Alert",
                        message = $"Drive(s) below {threshold}% free threshold: {string.Join(", ", lowDrives)}."
                    });
                }
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = lowDrives.Count > 0 ? "Attention Needed" : "Completed",
                    ItemsAffected = lowDrives.Count,
                    Summary = lowDrives.Count > 0 ? $"Low space warning (< {threshold}% free): {string.Join(", ", lowDrives)}." : $"All fixed drives have healthy free space (above {threshold}% threshold)."
                };
            }

            case "startup_optimizer_monitor":
            {
                var items = await _startup.GetStartupItemsAsync();
                // Protected OS entries and disabled items are left out. Unsigned status is matched
                // by the exact string "Unsigned", ignoring case.
                var enabledNonOs = items.Where(i => i.IsEnabled && !i.IsProtectedOs).ToList();
                var unsigned = enabledNonOs.Count(i => i.SignatureStatus.Equals("Unsigned", StringComparison.OrdinalIgnoreCase));
                // Example: 7 enabled signed items give "Completed"; an 8th, or any single unsigned
                // item, gives "Attention Needed".
                bool hasAttention = enabledNonOs.Count >= 8 || unsigned > 0;
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = hasAttention ? "Attention Needed" : "Completed",
                    ItemsAffected = enabledNonOs.Count,
                    Summary = hasAttention ? $"Detected {enabledNonOs.Count} active non-OS startup app(s) ({unsigned} unsigned). Review Startup & Shell Manager to improve boot speed." : $"Startup list looks lean ({enabledNonOs.Count} active non-OS item(s), all protected security entries intact)."
                };
            }

            case "duplicate_monitor":
            {
                // The folder is chosen in order: the setting, then the preferences' last duplicate
                // folder when the setting is blank, then the user's Downloads when the result is
                // blank or missing. A setting that is non-blank but points to a missing folder
                // goes straight to Downloads and skips the preferences value.
                string watchFolder;
                lock (_stateLock)
                {
                    watchFolder = _settings.DuplicateWatchFolder;
                }
                if (string.IsNullOrWhiteSpace(watchFolder))
                {
                    watchFolder = _prefs.Load().LastDuplicateFolder;
                }
                if (string.IsNullOrWhiteSpace(watchFolder) || !Directory.Exists(watchFolder))
                {
                    watchFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                }

                // A folder that still does not exist, or that PathGuard rejects, gives "Skipped".
                // Unlike a gate skip, this entry is recorded in history.
                if (!Directory.Exists(watchFolder) || !PathGuard.IsSafeForDuplicateScan(watchFolder))
                {
                    return new AutomationHistoryEntry
                    {
                        TaskId = task.Id,
                        TaskName = task.Name,
                        Trigger = trigger,
                        Status = "Skipped",
                        Summary = "Select a valid personal folder in Automation settings to monitor for duplicates."
                    };
                }

                var dupExclusions = _prefs.Load().DuplicateExcludedFolders;
                // The 1 MiB argument matches the "≥ 1 MB" wording in the summary. The token is
                // passed through, so a long scan can be cancelled.
                var result = await _duplicates.ScanFolderAsync(watchFolder, 1024 * 1024, "exact", 8, dupExclusions, null, ct);
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = result.TotalDuplicateGroups > 0 ? "Attention Needed" : "Completed",
                    ItemsAffected = result.TotalDuplicateFiles,
                    BytesReclaimed = 0,
                    Summary = result.TotalDuplicateGroups > 0 ? $"Read-only scan of '{Path.GetFileName(watchFolder)}' found {result.TotalDuplicateGroups} duplicate group(s) ({FormatBytes(result.TotalReclaimableBytes)} potentially recoverable). Open Duplicate Finder to review." : $"No duplicate files (≥ 1 MB) detected in '{Path.GetFileName(watchFolder)}'."
                };
            }

            case "scheduled_health_report":
            {
                // The status follows only the export result. ItemsAffected is 1 even when saving
                // failed. The shown file name comes from UndoId, with "report.html" when that is
                // null.
                var snap = await _health.CaptureSnapshotAsync();
                var saveRes = await _reports.ExportHtmlHealthReportAsync(snap);
                return new AutomationHistoryEntry
                {
                    TaskId = task.Id,
                    TaskName = task.Name,
                    Trigger = trigger,
                    Status = saveRes.Success ? "Completed" : "Error",
                    ItemsAffected = 1,
                    Summary = $"Generated local System Health Report (Score {snap.OverallScore}/100): {Path.GetFileName(saveRes.UndoId ?? "report.html")}."
                };
            }

            default:
                throw new NotSupportedException($"Automation task '{task.Id}' is not implemented.");
        }
    }

    /// <summary>
    /// Disabled tasks get no next run. OnStartup tasks also get none, so they wait until
    /// ArmStartupTasks runs at the next launch or profile directory switch.
    /// </summary>
    public static DateTime? NextRunAfterCompletion(AutomationTaskConfig task, DateTime completedUtc)
    {
        if (!task.Enabled) return null;
        if (task.Frequency == StartupFrequency)
        {
            return null;
        }
        return ComputeNextRunUtc(task.Frequency, completedUtc);
    }

    /// <summary>
    /// Only enabled OnStartup tasks change. Their next run becomes launch time plus five minutes,
    /// and all other tasks keep their stored schedule.
    /// </summary>
    public static void ArmStartupTasks(IEnumerable<AutomationTaskConfig> tasks, DateTime launchUtc)
    {
        foreach (var task in tasks)
        {
            if (task.Enabled && task.Frequency == StartupFrequency)
            {
                task.NextRunUtc = ComputeNextRunUtc(task.Frequency, launchUtc);
            }
        }
    }

    /// <summary>
    /// Any unrecognised frequency falls back to one day. For example, from 08:00 UTC, "Every6Hours"
    /// gives 14:00, "Every3Days" gives three days later at 08:00, and "OnStartup" gives 08:05.
    /// </summary>
    public static DateTime ComputeNextRunUtc(string frequency, DateTime fromUtc)
    {
        return frequency switch
        {
            "Every6Hours" => fromUtc.AddHours(6),
            "Daily" => fromUtc.AddDays(1),
            "Every3Days" => fromUtc.AddDays(3),
            "Weekly" => fromUtc.AddDays(7),
            StartupFrequency => fromUtc.AddMinutes(5), // 5 minutes after launch
            _ => fromUtc.AddDays(1)
        };
    }

    /// <summary>
    /// Two 32-bit fields for the Win32 GetLastInputInfo call. cbSize must hold the struct size (8
    /// bytes) before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    /// <summary>
    /// Environment.TickCount and dwTime are both millisecond counters since boot that wrap around.
    /// The difference is taken as unsigned, so a wrap between the two readings still gives the
    /// elapsed time. Example: 1,000,000 − 820,000 = 180,000 ms, which is 180 seconds. A failed call
    /// or any exception returns 0.
    /// </summary>
    public static int GetUserIdleSeconds()
    {
        try
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            if (!GetLastInputInfo(ref info)) return 0;
            return unchecked((int)((uint)(Environment.TickCount - (int)info.dwTime) / 1000u));
        }
        catch { return 0; }
    }

    private static bool IsValidFrequency(string freq)
    {
        // An exact, case-sensitive match against the five values ComputeNextRunUtc knows, so
        // "daily" is rejected.
        return freq == "Every6Hours" || freq == "Daily" || freq == "Every3Days" || freq == "Weekly" || freq == StartupFrequency;
    }

    /// <summary>
    /// Computed from _storageDir on each access, so after a directory switch the next save goes to
    /// the new folder.
    /// </summary>
    private string SettingsPath => Path.Combine(_storageDir, "automation.json");
    private string HistoryPath => Path.Combine(_storageDir, "automation-history.json");

    /// <summary>
    /// A missing file, a null result or any exception all return fresh defaults; only exceptions
    /// are logged. Loaded settings are merged with the default tasks and profiles, but the result
    /// is not written back until the next save.
    /// </summary>
    private AutomationSettings LoadSettingsInternal()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var loaded = JsonSerializer.Deserialize<AutomationSettings>(json, JsonOptions);
                if (loaded != null)
                {
                    MergeDefaultTasksAndProfiles(loaded);
                    return loaded;
                }
            }
        }
        catch (Exception ex) { _log.LogError("Automation.LoadSettings", ex); }
        return CreateDefaultSettings();
    }

    /// <summary>
    /// Any read or parse failure is swallowed without logging and gives an empty history.
    /// </summary>
    private List<AutomationHistoryEntry> LoadHistoryInternal()
    {
        try
        {
            if (File.Exists(HistoryPath))
            {
                var json = File.ReadAllText(HistoryPath);
                return JsonSerializer.Deserialize<List<AutomationHistoryEntry>>(json, JsonOptions) ?? new List<AutomationHistoryEntry>();
            }
        }
        catch { }
        return new List<AutomationHistoryEntry>();
    }

    /// <summary>
    /// Writes to a .tmp file and then moves it over the real file, so an interrupted write leaves
    /// the previous file in place. Failures are logged and the in-memory settings stay as they are.
    /// </summary>
    private void SaveSettingsInternal()
    {
        try
        {
            Directory.CreateDirectory(_storageDir);
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_settings, JsonOptions));
            File.Move(tmp, SettingsPath, true);
        }
        catch (Exception ex) { _log.LogError("Automation.SaveSettings", ex); }
    }

    /// <summary>
    /// Same write-then-replace pattern as the settings file, applied to the history list.
    /// </summary>
    private void SaveHistoryInternal()
    {
        try
        {
            Directory.CreateDirectory(_storageDir);
            var tmp = HistoryPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_history, JsonOptions));
            File.Move(tmp, HistoryPath, true);
        }
        catch (Exception ex) { _log.LogError("Automation.SaveHistory", ex); }
    }

    /// <summary>
    /// The base values here are followed by the merge, which adds all eight default tasks, with
    /// schedules counted from now, and the three built-in profiles.
    /// </summary>
    public static AutomationSettings CreateDefaultSettings()
    {
        var s = new AutomationSettings
        {
            GlobalPaused = false,
            SmartLowActivityEnabled = true,
            MinIdleMinutes = 3,
            StorageAlertThresholdPercent = 15,
            DuplicateWatchFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
            ActiveProfileId = "balanced"
        };
        MergeDefaultTasksAndProfiles(s);
        return s;
    }

    /// <summary>
    /// Adds missing entries only. A task or profile already present keeps every saved field, even
    /// when its defaults here differ. Ids are compared case-insensitively.
    /// </summary>
    private static void MergeDefaultTasksAndProfiles(AutomationSettings s)
    {
        var defaultsToEnsure = new List<AutomationTaskConfig>
        {
            new()
            {
                Id = "scheduled_system_scan",
                Name = "Scheduled System Health Scan",
                Category = "Health & Diagnostics",
                Description = "Runs a lightweight read-only checkup of disk SMART health, RAM, drives, and Windows stability.",
                SafetyGuarantee = "100% read-only. Never modifies files, settings, or antivirus services.",
                Enabled = true,
                Frequency = "Daily",
                NotifyOnly = true
            },
            new()
            {
                Id = "app_update_monitor",
                Name = "Application Update Monitoring",
                Category = "Updates",
                Description = "Checks Microsoft WinGet for verified updates to your installed software (respecting your excluded apps).",
                SafetyGuarantee = "Notify-only. Never installs software updates without your explicit confirmation.",
                Enabled = true,
                Frequency = "Daily",
                NotifyOnly = true
            },
            new()
            {
                Id = "driver_update_monitor",
                Name = "Driver Update & Health Monitoring",
                Category = "Updates",
                Description = "Audits installed hardware drivers and flags device warnings or old superseded DriverStore packages.",
                SafetyGuarantee = "Notify-only. Never installs or modifies drivers automatically.",
                Enabled = true,
                Frequency = "Weekly",
                NotifyOnly = true
            },
            new()
            {
                Id = "auto_temp_cleanup",
                Name = "Automatic Safe Temp File Cleanup",
                Category = "Storage & Cleanup",
                Description = "Clears strictly safe, auto-recreated temporary files (User Temp older than 12h & GPU shader caches).",
                SafetyGuarantee = "Opt-in only. Never touches Downloads, Documents, Recycle Bin, browser passwords/cookies, or antivirus folders.",
                Enabled = false,
                Frequency = "Weekly",
                NotifyOnly = false
            },
            new()
            {
                Id = "storage_monitor",
                Name = "Low Disk Space Monitoring",
                Category = "Storage & Cleanup",
                Description = "Monitors all fixed drives and alerts you immediately if available free space drops below your threshold.",
                SafetyGuarantee = "100% read-only monitoring with configurable threshold.",
                Enabled = true,
                Frequency = "Every6Hours",
                NotifyOnly = true
            },
            new()
            {
                Id = "startup_optimizer_monitor",
                Name = "Startup Optimization Monitor",
                Category = "Performance",
                Description = "Audits Windows startup items and highlights unsigned or high-impact apps that may slow boot times.",
                SafetyGuarantee = "Recommend-only. Never disables startup apps or antivirus entries automatically.",
                Enabled = true,
                Frequency = "Weekly",
                NotifyOnly = true
            },
            new()
            {
                Id = "duplicate_monitor",
                Name = "Duplicate File Monitoring",
                Category = "Storage & Cleanup",
                Description = "Scans your chosen watch folder with 3-stage SHA-256 to report potential duplicate space savings.",
                SafetyGuarantee = "Strictly read-only. Never deletes or moves personal files automatically.",
                Enabled = false,
                Frequency = "Weekly",
                NotifyOnly = true
            },
            new()
            {
                Id = "scheduled_health_report",
                Name = "Scheduled System Health Reports",
                Category = "Reporting",
                Description = "Generates a self-contained local HTML System Health Report summarizing performance and action items.",
                SafetyGuarantee = "100% local HTML archive stored in your Telsavo backups folder.",
                Enabled = false,
                Frequency = "Weekly",
                NotifyOnly = true
            }
        };

        var existingIds = new HashSet<string>(s.Tasks.Select(t => t.Id), StringComparer.OrdinalIgnoreCase);
        foreach (var tDef in defaultsToEnsure)
        {
            if (!existingIds.Contains(tDef.Id))
            {
                // New enabled tasks are first due one interval from now, not at once. Disabled
                // ones stay null until enabled.
                tDef.NextRunUtc = tDef.Enabled ? ComputeNextRunUtc(tDef.Frequency, DateTime.UtcNow) : null;
                s.Tasks.Add(tDef);
            }
        }

        // quiet_monitor lists frequencies for only three tasks. When it is applied, every other
        // task keeps its current frequency.
        var builtInProfiles = new List<AutomationProfile>
        {
            new()
            {
                Id = "balanced",
                Name = "Balanced Care (Recommended)",
                Description = "Daily health & app update monitoring, low-disk alerts, weekly driver & startup checks. Zero automatic file deletions.",
                IsBuiltIn = true,
                SmartLowActivityEnabled = true,
                StorageAlertThresholdPercent = 15,
                TaskStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scheduled_system_scan"] = true,
                    ["app_update_monitor"] = true,
                    ["driver_update_monitor"] = true,
                    ["auto_temp_cleanup"] = false,
                    ["storage_monitor"] = true,
                    ["startup_optimizer_monitor"] = true,
                    ["duplicate_monitor"] = false,
                    ["scheduled_health_report"] = false
                },
                TaskFrequencies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scheduled_system_scan"] = "Daily",
                    ["app_update_monitor"] = "Daily",
                    ["driver_update_monitor"] = "Weekly",
                    ["auto_temp_cleanup"] = "Weekly",
                    ["storage_monitor"] = "Every6Hours",
                    ["startup_optimizer_monitor"] = "Weekly",
                    ["duplicate_monitor"] = "Weekly",
                    ["scheduled_health_report"] = "Weekly"
                }
            },
            new()
            {
                Id = "quiet_monitor",
                Name = "Quiet Monitor Only",
                Description = "Ultra-lightweight read-only checks once every few days. Ideal for laptops on battery.",
                IsBuiltIn = true,
                SmartLowActivityEnabled = true,
                StorageAlertThresholdPercent = 10,
                TaskStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scheduled_system_scan"] = true,
                    ["app_update_monitor"] = true,
                    ["driver_update_monitor"] = false,
                    ["auto_temp_cleanup"] = false,
                    ["storage_monitor"] = true,
                    ["startup_optimizer_monitor"] = false,
                    ["duplicate_monitor"] = false,
                    ["scheduled_health_report"] = false
                },
                TaskFrequencies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scheduled_system_scan"] = "Every3Days",
                    ["app_update_monitor"] = "Every3Days",
                    ["storage_monitor"] = "Daily"
                }
            },
            new()
            {
                Id = "proactive_care",
                Name = "Proactive Maintenance & Reports",
                Description = "Full monitoring plus weekly safe temp-cache cleanup, duplicate watch, and automated HTML health reports during idle time.",
                IsBuiltIn = true,
                SmartLowActivityEnabled = true,
                StorageAlertThresholdPercent = 20,
                TaskStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scheduled_system_scan"] = true,
                    ["app_update_monitor"] = true,
                    ["driver_update_monitor"] = true,
                    ["auto_temp_cleanup"] = true,
                    ["storage_monitor"] = true,
                    ["startup_optimizer_monitor"] = true,
                    ["duplicate_monitor"] = true,
                    ["scheduled_health_report"] = true
                },
                TaskFrequencies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                {
                    ["scheduled_system_scan"] = "Daily",
                    ["app_update_monitor"] = "Daily",
                    ["driver_update_monitor"] = "Weekly",
                    ["auto_temp_cleanup"] = "Weekly",
                    ["storage_monitor"] = "Every6Hours",
                    ["startup_optimizer_monitor"] = "Weekly",
                    ["duplicate_monitor"] = "Weekly",
                    ["scheduled_health_report"] = "Weekly"
                }
            }
        };

        foreach (var bp in builtInProfiles)
        {
            // Built-in profiles are matched by id. A saved profile with the same id, even if
            // edited, blocks re-adding the default.
            if (!s.Profiles.Any(p => p.Id.Equals(bp.Id, StringComparison.OrdinalIgnoreCase)))
            {
                s.Profiles.Add(bp);
            }
        }
    }

    private static AutomationSettings CloneSettings(AutomationSettings s)
    {
        // A JSON round-trip gives a deep copy that shares no task or profile objects with the live
        // settings. A null result falls back to an empty settings object.
        var json = JsonSerializer.Serialize(s, JsonOptions);
        return JsonSerializer.Deserialize<AutomationSettings>(json, JsonOptions) ?? new AutomationSettings();
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes <= 0) return "0 B";
        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        // The base-1024 logarithm picks the unit. Example: 1,572,864 bytes gives log ≈ 2.06, floor
        // 2, so 1,572,864 / 1024² = "1.5 MB". Values from 1024⁵ up stay in TB.
        int i = (int)Math.Floor(Math.Log(bytes, 1024));
        i = Math.Min(i, suffix.Length - 1);
        return $"{bytes / Math.Pow(1024, i):F1} {suffix[i]}";
    }

    public void Dispose()
    {
        // Set first so that a tick firing during disposal returns at once.
        _disposed = true;
        CancelActiveRun();
        _schedulerTimer?.Dispose();
        _schedulerTimer = null;
    }

    private void CancelActiveCleanup()
    {
        // Runs from the cancellation token registration in the temp cleanup branch, so cancelling
        // a manual cleanup also stops the cleanup service's work.
        _cleanup.CancelActiveCleanup();
    }
}
