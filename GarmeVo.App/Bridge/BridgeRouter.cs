/*
 * Turns messages from the page into calls on the Core services and sends back a reply. The window
 * deserializes each message into a BridgeRequest and passes it to BridgeRouter.HandleAsync.
 * HandleAsync looks the action up in a fixed table, checks the access and Premium gates, runs the
 * handler and wraps its result or error in a BridgeResponse with the same Id. Handlers read their
 * arguments from the JSON payload through small helpers. Several scans share a ten-minute cache
 * that changing actions clear and the assistant context reuses, and preferences and automation
 * follow the active profile folder after each account change.
 */
using System;
using System.Text.Json;
using GarmeVo.Core.Ai;
using GarmeVo.Core.Licensing;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;

namespace GarmeVo.App.Bridge
{
    /// <summary>
    /// The page's message shape, deserialized with BridgeRouter.JsonOptions. A request with a blank
    /// Action is dropped.
    /// </summary>
    public sealed class BridgeRequest
    {
        /// <summary>
        /// Copied unchanged into the response, so the page can match each reply to its request.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        /// <summary>
        /// Null when the message has no payload; the argument helpers then return their defaults or
        /// throw for required values.
        /// </summary>
        public JsonElement? Payload { get; set; }
    }

    /// <summary>
    /// Serialized with the same options and posted back to the page as a string.
    /// </summary>
    public sealed class BridgeResponse
    {
        public string Id { get; init; } = string.Empty;
        /// <summary>
        /// True only when the handler finished without throwing; Data then holds its result.
        /// </summary>
        public bool Ok { get; init; }
        public object? Data { get; init; }
        /// <summary>
        /// One of "unknown_action", "subscription_required", a Premium error code or an exception
        /// message. Data may still carry a gate payload alongside it.
        /// </summary>
        public string? Error { get; init; }
    }

    /// <summary>
    /// Owns the Core services and answers each page message: the access and Premium gates first,
    /// then the handler of the action. Holds no window type; the window's work comes in through the
    /// constructor's delegates.
    /// </summary>
    public sealed class BridgeRouter
    {
        /// <summary>camelCase names and case-insensitive reads, for requests, answers and events.</summary>
        public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// How long a cached scan result counts as fresh for callers that do not force a refresh,
        /// such as the assistant context.
        /// </summary>
        private static readonly TimeSpan ScanCacheTtl = TimeSpan.FromMinutes(10);

        private readonly ActionLogService _log;
        private readonly Func<string?, Task<string?>> _pickFolder;
        private readonly Func<string?, string?, Task<string?>> _pickFile;
        private readonly Action<string, object> _emitEvent;
        private readonly Action _requestElevatedRestart;
        private readonly Action<bool> _setTrayMonitorEnabled;
        private readonly Action _requestGracefulShutdown;

        private readonly LicensingService _licensing;
        private readonly AccessGate _accessGate;
        private readonly PremiumGate _premiumGate;
        private readonly PreferencesService _preferences;
        private readonly CrashReportService _crashReports;
        private readonly AuthService _auth;
        private readonly AppUpdaterService _updater;
        private readonly SystemHealthService _health;
        private readonly StartupAndShellService _startup;
        private readonly DiskCleanupService _cleanup;
        private readonly DuplicateFinderService _duplicates;
        private readonly StorageMapService _storage;
        private readonly AppInventoryAndUnusedService _apps;
        private readonly WingetUpdateService _winget;
        private readonly DriverManagerService _drivers;
        private readonly RegistryRepairService _registry;
        private readonly DiagnosticsTimelineService _diagnostics;
        private readonly FileSystemHealthService _fileSystemHealth;
        private readonly RestorePointService _restorePoints;
        private readonly ReportAndRecoveryService _reports;
        /// <summary>
        /// Keyed by "health", "startup", "cleanup", "appUpdates" and "drivers". The handlers that
        /// change one of these areas invalidate the matching key once their work completes.
        /// </summary>
        private readonly ScanCacheService _scanCache = new();
        private readonly SafetyPolicyProvider _policy;
        private readonly AutomationService _automation;
        private readonly AiMcpServerService _aiPort;
        private readonly AiAssistantService _assistant;

        /// <summary>
        /// Built once in the constructor and never changed afterwards. Keys are matched with
        /// ordinal comparison, so action names are case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Func<JsonElement?, Task<object?>>> _handlers;
        /// <summary>
        /// A count rather than a flag, so overlapping update batches each add one. It is changed
        /// only through Interlocked and read with Volatile.
        /// </summary>
        private int _updateBatchRunning;

        public BridgeRouter(
            ActionLogService log,
            Func<string?, Task<string?>> pickFolder,
            Func<string?, string?, Task<string?>> pickFile,
            Action<string, object> emitEvent,
            Action requestElevatedRestart,
            Action<bool> setTrayMonitorEnabled,
            Action requestGracefulShutdown)
        {
            _log = log;
            _pickFolder = pickFolder;
            _pickFile = pickFile;
            _emitEvent = emitEvent;
            _requestElevatedRestart = requestElevatedRestart;
            _setTrayMonitorEnabled = setTrayMonitorEnabled;
            _requestGracefulShutdown = requestGracefulShutdown;

            // The log's base folder also holds licensing, crash reports, accounts and AI data, so
            // every service shares one root.
            string baseDir = log.BaseDirectory;
            _licensing = new LicensingService(log, new LicensingOptions { BaseDirectory = baseDir });
            _accessGate = AccessGate.For(_licensing);
            _premiumGate = PremiumGate.For(_licensing);
            // Built before AuthService so it can be registered as a data contributor on the next
            // lines.
            _crashReports = new CrashReportService(baseDir, AppUpdaterService.GetRunningAssemblyVersion());
            _auth = new AuthService(log, baseDir);
            _auth.RegisterDataContributor(_crashReports);
            // Preferences start in whichever profile folder auth reports as active.
            // FollowActiveProfile later repoints both preferences and automation.
            _preferences = new PreferencesService(_auth.GetActiveProfileDirectory());
            // The policy reads the preferences, so the preferences must exist before the services
            // that take the policy are built.
            _policy = new SafetyPolicyProvider(_preferences, false, false, false, false);
            _updater = new AppUpdaterService(log);
            _health = new SystemHealthService(log);
            _startup = new StartupAndShellService(log);
            _cleanup = new DiskCleanupService(log);
            _duplicates = new DuplicateFinderService(log, _policy);
            _storage = new StorageMapService();
            _apps = new AppInventoryAndUnusedService(log);
            _winget = new WingetUpdateService(log, _policy);
            _drivers = new DriverManagerService(log, _policy);
            _registry = new RegistryRepairService(log);
            _diagnostics = new DiagnosticsTimelineService(log);
            _fileSystemHealth = new FileSystemHealthService(log);
            _restorePoints = new RestorePointService(log);
            _reports = new ReportAndRecoveryService(log);
            // Automation receives the router's Emit, so its events go through the same
            // error-logging wrapper as every other event.
            _automation = new AutomationService(log, _preferences, _health, _winget, _drivers, _cleanup, _startup, _duplicates, _reports, Emit);
            // A delegate rather than a value, so each check reads the current licence state.
            _automation.SetPremiumGate(() => _licensing.IsPremiumActive);
            _aiPort = new AiMcpServerService(log, _health, _cleanup, _winget, _apps, _drivers, _registry, _startup, _duplicates,
                _restorePoints, _automation, Emit, baseDir, policy: _policy, isPremiumActive: () => _licensing.IsPremiumActive);
            // The assistant pulls its context lazily through BuildAssistantContextAsync, which
            // reads the shared scan cache.
            _assistant = new AiAssistantService(baseDir, _premiumGate, BuildAssistantContextAsync, logInfo: log.LogInfo);
            _auth.RegisterDataContributor(_assistant);
            // Runs after automation exists, since it switches both preferences and automation to
            // the active profile folder.
            FollowActiveProfile();

            // The handler table captures the fields above, so it is built only after they are all
            // set.
            _handlers = BuildHandlers();

            // Subscribed before the background refresh starts, so no status change from that
            // refresh is missed. Each change is pushed to the page, and the AI port rechecks its
            // Premium features.
            _licensing.StatusChanged += status =>
            {
                Emit("licence.statusChanged", status);
                _aiPort.EnforcePremiumState();
            };
            _licensing.StartBackgroundRefresh();
            // A failure to read preferences or set the tray is logged and does not stop the router
            // from being built.
            try
            {
                _setTrayMonitorEnabled(_preferences.Load().TrayMonitorEnabled);
            }
            catch (Exception ex)
            {
                _log.LogError("BridgeRouter.TrayMonitor", ex);
            }
        }

        public async Task<BridgeResponse> HandleAsync(BridgeRequest request)
        {
            // A null action becomes empty, which is never a key, so the request ends as
            // unknown_action.
            string action = request.Action ?? string.Empty;
            try
            {
                // An unknown action is answered before any gate runs, so it never raises a
                // subscription or Premium error.
                if (!_handlers.TryGetValue(action, out var handler))
                {
                    return new BridgeResponse { Id = request.Id, Ok = false, Error = "unknown_action" };
                }

                // The access check comes first. When both gates apply, a lapsed subscription is
                // reported before a missing Premium feature.
                if (AccessActionPolicy.RequiresAccess(action)) _accessGate.RequireAccess();
                // The payload takes part, so one action can need Premium for some arguments and
                // not for others.
                string? feature = PremiumActionPolicy.GetRequiredFeature(action, request.Payload);
                if (feature is not null) _premiumGate.RequirePremium(feature);

                // A synchronous handler that throws, such as one using Required, throws here
                // inside the try and is answered like any other failure.
                object? data = await handler(request.Payload).ConfigureAwait(false);
                return new BridgeResponse { Id = request.Id, Ok = true, Data = data };
            }
            catch (SubscriptionRequiredException ex)
            {
                return new BridgeResponse { Id = request.Id, Ok = false, Error = "subscription_required", Data = ex.ToPayload() };
            }
            catch (PremiumRequiredException ex)
            {
                return new BridgeResponse { Id = request.Id, Ok = false, Error = ex.BridgeError, Data = ex.ToPayload() };
            }
            catch (Exception ex)
            {
                // Logged under the action name. For a missing argument the page receives a message
                // such as "'email' is required.".
                _log.LogError("BridgeRouter." + action, ex);
                return new BridgeResponse { Id = request.Id, Ok = false, Error = ex.Message };
            }
        }

        /// <summary>The saved interface language, or null when none is saved.</summary>
        public string? GetCurrentLanguage()
        {
            try
            {
                // Any failure while loading preferences is treated as no saved language.
                return _preferences.Load().Language;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>A short line naming the maintenance work that runs now, or null.</summary>
        public string? GetActiveMaintenanceSummary()
        {
            // Checked in a fixed order and the first match wins: cleanup, then update batches,
            // then automation.
            if (_cleanup.IsCleaning) return "Disk Cleanup is removing files.";
            if (Volatile.Read(ref _updateBatchRunning) > 0) return "App updates are being installed.";
            var automation = _automation.GetDashboardState();
            if (automation.IsRunningTask) return "Automation is running: " + automation.ActiveTaskName;
            return null;
        }

        public void CancelActiveTasksForShutdown()
        {
            // Cancels the three kinds of long-running work the window can stop before it closes.
            _cleanup.CancelActiveCleanup();
            _automation.CancelActiveRun();
            _assistant.Cancel();
        }

        public void DisposeBackgroundServices()
        {
            _automation.Dispose();
            _aiPort.Dispose();
            _assistant.Dispose();
            _licensing.Dispose();
        }

        private Dictionary<string, Func<JsonElement?, Task<object?>>> BuildHandlers()
        {
            // Each handler takes the optional payload and returns a task of the result.
            // Synchronous work is wrapped by Done or Run.
            var h = new Dictionary<string, Func<JsonElement?, Task<object?>>>(StringComparer.Ordinal);

            // Window
            h["app.pickFolder"] = async p => await _pickFolder(Str(p, "title")).ConfigureAwait(false);
            h["app.pickFile"] = async p => await _pickFile(Str(p, "title"), Str(p, "filter")).ConfigureAwait(false);
            h["app.restartElevated"] = p => Run(_requestElevatedRestart);
            h["app.exit"] = p => Run(_requestGracefulShutdown);
            h["app.about"] = p => Done(ReportAndRecoveryService.GetAboutAndLicenses());
            // A missing line or column becomes 0.
            h["app.reportJsError"] = p => Done(_crashReports.ReportJsError(
                Str(p, "message"), Str(p, "source"), Arg<int?>(p, "line") ?? 0, Arg<int?>(p, "column") ?? 0, Str(p, "stack"), Str(p, "route")));
            h["app.noteRoute"] = p => Run(() => _crashReports.NoteRoute(Str(p, "route")));

            // Preferences
            h["preferences.get"] = p => Done(_preferences.Load());
            h["preferences.save"] = p =>
            {
                // Throws when preferences are missing. Saving happens before the tray change, so a
                // failing save leaves the tray untouched.
                var prefs = Required<UserPreferences>(p, "preferences");
                _preferences.Save(prefs);
                _setTrayMonitorEnabled(prefs.TrayMonitorEnabled);
                return Done(prefs);
            };

            // Licence
            h["licence.status"] = p => Done(_licensing.GetStatus());
            h["licence.activate"] = async p => await _licensing.ActivateAsync(Str(p, "licenceKeyInput")).ConfigureAwait(false);
            h["licence.refresh"] = async p => await _licensing.RefreshAsync().ConfigureAwait(false);
            h["licence.deactivate"] = async p => await _licensing.DeactivateThisDeviceAsync().ConfigureAwait(false);
            h["licence.devices"] = async p => await _licensing.ListDevicesAsync(Str(p, "licenceKeyInput")).ConfigureAwait(false);
            h["licence.deactivateDevice"] = async p =>
                await _licensing.DeactivateRemoteDeviceAsync(RequiredStr(p, "shortDeviceId"), Str(p, "licenceKeyInput")).ConfigureAwait(false);
            h["licence.syncTrial"] = async p => await _licensing.SyncTrialAsync().ConfigureAwait(false);

            // Account: a sign-in, sign-out or erase changes the active profile folder.
            h["account.session"] = p => Done(_auth.GetSessionState());
            // Account actions that can change the signed-in user go through FollowProfile once
            // auth returns. rememberMe defaults to true.
            h["account.register"] = p => Done(FollowProfile(_auth.RegisterEmailAccount(
                RequiredStr(p, "displayName"), RequiredStr(p, "email"), RequiredStr(p, "password"), Arg<bool?>(p, "rememberMe") ?? true)));
            h["account.signIn"] = p => Done(FollowProfile(_auth.SignInWithEmail(
                RequiredStr(p, "email"), RequiredStr(p, "password"), Arg<bool?>(p, "rememberMe") ?? true)));
            h["account.signOut"] = p => Done(FollowProfile(_auth.SignOutToGuest()));
            h["account.recoverPassword"] = p => Done(_auth.RecoverPasswordWithKey(
                RequiredStr(p, "email"), RequiredStr(p, "recoveryKey"), RequiredStr(p, "newPassword")));
            // A missing current password is passed on as an empty string rather than rejected.
            h["account.changePassword"] = p => Done(_auth.ChangePassword(Str(p, "currentPassword") ?? string.Empty, RequiredStr(p, "newPassword")));
            h["account.updateProfile"] = p => Done(_auth.UpdateProfile(Str(p, "displayName"), Str(p, "syncFolderPath")));
            h["account.setAvatar"] = p => Done(_auth.SetAvatar(Str(p, "pngDataUrl")));
            h["account.removeAvatar"] = p => Done(_auth.RemoveAvatar());
            h["account.readAvatarSource"] = p => Done(AvatarService.ReadSourceImageFile(RequiredStr(p, "path")));
            h["account.erasePreview"] = p => Done(_auth.GetErasePreview());
            h["account.exportData"] = p => Done(_auth.ExportPersonalData(RequiredStr(p, "targetFolder")));
            // Both deletion extras default to false, so a bare request removes only what
            // DeleteLocalAccountAndData removes by default.
            h["account.deleteAll"] = p => Done(FollowProfile(_auth.DeleteLocalAccountAndData(
                Str(p, "confirmPassword"), Arg<bool?>(p, "alsoDeleteLogsAndHistory") ?? false,
                Arg<bool?>(p, "alsoDeleteAllTelsavoData") ?? false, Str(p, "confirmText"))));
            h["account.exportSync"] = p => Done(_auth.ExportEncryptedSyncBundle(RequiredStr(p, "targetFolder"), RequiredStr(p, "syncPassphrase")));
            h["account.importSync"] = p => Done(_auth.ImportEncryptedSyncBundle(RequiredStr(p, "sourceFolder"), RequiredStr(p, "syncPassphrase")));

            // Crash reports
            h["crash.list"] = p => Done(_crashReports.List());
            h["crash.get"] = p => Done(_crashReports.Get(RequiredStr(p, "id")));
            h["crash.deleteAll"] = p =>
            {
                // The tuple becomes an object with deleted and skipped counts, which serializes as
                // a JSON object.
                var (deleted, skipped) = _crashReports.DeleteAll();
                return Done(new { deleted, skipped });
            };
            // A missing optedIn counts as false.
            h["crash.prompt"] = p => Done(_crashReports.GetPendingPrompt(Arg<bool?>(p, "optedIn") ?? false));
            h["crash.dismissPrompt"] = p => Run(() => _crashReports.DismissPrompt(RequiredStr(p, "id")));
            h["crash.email"] = p => Done(OpenCrashEmail(RequiredStr(p, "id")));

            // Updates of this program
            h["update.check"] = async p => await _updater.CheckForUpdateAsync(Str(p, "customFeedOrDir")).ConfigureAwait(false);
            h["update.install"] = async p => await _updater.LaunchVerifiedInstallerAsync(Str(p, "customDir")).ConfigureAwait(false);

            // Health
            h["health.snapshot"] = async p => await HealthSnapshotAsync(forceRefresh: true).ConfigureAwait(false);
            h["health.exportReport"] = async p =>
                await _reports.ExportHtmlHealthReportAsync(Arg<SystemHealthSnapshot>(p, "snap") ?? await HealthSnapshotAsync(false).ConfigureAwait(false)).ConfigureAwait(false);

            // Startup
            h["startup.list"] = async p => await StartupItemsAsync(forceRefresh: true).ConfigureAwait(false);
            h["startup.setEnabled"] = async p =>
            {
                // A missing enabled value throws before any change is made. The cache is cleared
                // only after the change succeeds.
                var result = await _startup.SetStartupItemEnabledAsync(RequiredStr(p, "name"), RequiredStr(p, "location"), Arg<bool?>(p, "enabled") ?? throw new ArgumentException("'enabled' is required.")).ConfigureAwait(false);
                _scanCache.Invalidate("startup");
                return result;
            };

            // Disk cleanup
            h["cleanup.scan"] = async p => await _scanCache.GetOrRunAsync("cleanup", ScanCacheTtl,
                () => _cleanup.ScanAsync(progress => Emit("cleanup.progress", progress)), forceRefresh: true).ConfigureAwait(false);
            h["cleanup.run"] = async p =>
            {
                // Items go to the Recycle Bin unless sendToRecycleBin is false.
                var result = await _cleanup.CleanCategoriesAsync(Required<List<string>>(p, "categoryIds"),
                    Arg<bool?>(p, "sendToRecycleBin") ?? true, progress => Emit("cleanup.progress", progress)).ConfigureAwait(false);
                _scanCache.Invalidate("cleanup");
                return result;
            };
            h["cleanup.cancel"] = p => Run(_cleanup.CancelActiveCleanup);
            h["cleanup.status"] = p => Done(new { isCleaning = _cleanup.IsCleaning });
            h["cleanup.analyzeWinSxS"] = async p => await _cleanup.AnalyzeWinSxSAsync().ConfigureAwait(false);
            h["cleanup.cleanWinSxS"] = async p => await _cleanup.RunSafeWinSxSCleanupAsync().ConfigureAwait(false);

            // Duplicates
            h["duplicates.scan"] = async p => await _duplicates.ScanFolderAsync(RequiredStr(p, "rootFolder"),
                Arg<long?>(p, "minSizeBytes") ?? 10240, Str(p, "mode") ?? "exact", Arg<int?>(p, "maxHammingDistance") ?? 8,
                Arg<List<string>>(p, "excludedFolders")).ConfigureAwait(false);
            h["duplicates.preview"] = p => Done(_duplicates.GetFilePreview(RequiredStr(p, "fullPath")));
            h["duplicates.remove"] = async p => await _duplicates.RemoveDuplicatesAsync(Required<List<string>>(p, "filePaths"),
                Arg<bool?>(p, "sendToRecycleBin") ?? true).ConfigureAwait(false);

            // Storage map
            h["storage.scan"] = async p => await _storage.ScanFolderMapAsync(RequiredStr(p, "rootPath")).ConfigureAwait(false);

            // Installed apps and their updates
            h["apps.list"] = async p => await _apps.GetInstalledAppsAsync(Arg<bool?>(p, "measureInstallFolders") ?? true,
                progress => Emit("apps.progress", progress)).ConfigureAwait(false);
            h["apps.uninstall"] = async p => await _apps.LaunchOfficialUninstallerAsync(RequiredStr(p, "appIdOrName")).ConfigureAwait(false);
            h["apps.scanLeftovers"] = async p => await _apps.ScanLeftoverCandidatesAsync(RequiredStr(p, "appName"), Str(p, "publisher"), Str(p, "appId")).ConfigureAwait(false);
            h["apps.removeLeftovers"] = async p => await _apps.RemoveLeftoverFoldersAsync(Required<List<string>>(p, "paths")).ConfigureAwait(false);
            h["apps.checkUpdates"] = async p => await AppUpdatesAsync(forceRefresh: true).ConfigureAwait(false);
            h["apps.update"] = async p =>
            {
                var result = await _winget.UpgradePackageAsync(RequiredStr(p, "packageId"), Str(p, "appName") ?? string.Empty).ConfigureAwait(false);
                _scanCache.Invalidate("appUpdates");
                return result;
            };
            h["apps.updateBatch"] = async p =>
            {
                // Read before the counter is raised, so a request with no selected items throws
                // without affecting the maintenance summary.
                var items = Required<List<BatchUpdateItemRequest>>(p, "selectedItems");
                Interlocked.Increment(ref _updateBatchRunning);
                try
                {
                    return await _winget.UpgradeBatchAsync(items, progress => Emit("apps.updateProgress", progress)).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Decrement(ref _updateBatchRunning);
                    _scanCache.Invalidate("appUpdates");
                }
            };
            h["apps.exportBlueprint"] = async p => await _winget.ExportAppBlueprintAsync().ConfigureAwait(false);

            // Drivers
            h["drivers.audit"] = async p => await DriverAuditAsync(forceRefresh: true, Arg<bool?>(p, "queryWindowsUpdate") ?? true).ConfigureAwait(false);
            h["drivers.scanWindowsUpdate"] = async p => await _drivers.ScanWuaDriverUpdatesAsync().ConfigureAwait(false);
            h["drivers.backup"] = async p => await _drivers.ExportDriverBackupAsync().ConfigureAwait(false);
            h["drivers.deleteOldPackages"] = async p => await _drivers.DeleteOldDriverPackagesAsync(Required<List<string>>(p, "publishedNames")).ConfigureAwait(false);
            h["drivers.installSelected"] = async p => await _drivers.InstallSelectedWuaDriversAsync(Required<List<string>>(p, "selectedUpdateIds"),
                progress => Emit("drivers.progress", progress)).ConfigureAwait(false);
            h["drivers.openOptionalUpdates"] = p => Done(DriverManagerService.OpenWindowsOptionalDriverUpdates());
            h["drivers.openVendorPortal"] = p => Done(_drivers.LaunchVerifiedVendorPortal(RequiredStr(p, "vendorName")));

            // Registry, diagnostics and system file health
            h["registry.scan"] = async p => await _registry.ScanAsync().ConfigureAwait(false);
            h["registry.repair"] = async p => await _registry.RepairIssuesAsync(Required<List<string>>(p, "issueIds")).ConfigureAwait(false);
            h["registry.restoreBackup"] = async p => await _registry.RestoreFromBackupAsync(RequiredStr(p, "backupPath")).ConfigureAwait(false);
            h["diagnostics.timeline"] = async p => await TimelineAsync().ConfigureAwait(false);
            h["fshealth.integrityCheck"] = async p => await _fileSystemHealth.RunIntegrityCheckAsync(RequiredStr(p, "mode")).ConfigureAwait(false);

            // Recovery
            h["recovery.history"] = async p => await _log.GetHistoryAsync(Arg<int?>(p, "limit") ?? 200).ConfigureAwait(false);
            h["recovery.listBackups"] = p => Done(_reports.ListLocalBackups());
            h["recovery.createRestorePoint"] = async p =>
                await _restorePoints.CreateRestorePointAsync(Str(p, "description") ?? "Telsavo restore point").ConfigureAwait(false);

            // Automation (Premium)
            h["automation.state"] = p => Done(_automation.GetDashboardState());
            h["automation.updateTask"] = p => Done(_automation.UpdateTask(RequiredStr(p, "taskId"), Arg<bool?>(p, "enabled"), Str(p, "frequency")));
            h["automation.updateGlobal"] = p => Done(_automation.UpdateGlobalOptions(Arg<bool?>(p, "globalPaused"), Arg<bool?>(p, "smartLowActivity"),
                Arg<int?>(p, "minIdleMinutes"), Arg<int?>(p, "storageAlertThresholdPercent"), Str(p, "duplicateWatchFolder")));
            h["automation.applyProfile"] = p => Done(_automation.ApplyProfile(RequiredStr(p, "profileId")));
            h["automation.saveCustomProfile"] = p => Done(_automation.SaveCustomProfile(RequiredStr(p, "name"), Str(p, "description") ?? string.Empty));
            h["automation.deleteCustomProfile"] = p => Done(_automation.DeleteCustomProfile(RequiredStr(p, "profileId")));
            h["automation.runTaskNow"] = async p => await _automation.RunTaskNowAsync(RequiredStr(p, "taskId")).ConfigureAwait(false);
            h["automation.runAllEnabled"] = async p => await _automation.RunAllEnabledNowAsync().ConfigureAwait(false);
            h["automation.cancel"] = p => Run(_automation.CancelActiveRun);
            h["automation.clearHistory"] = p => Done(_automation.ClearHistory());

            // AI Port: the local MCP server for outside agents
            h["ai.state"] = p => Done(_aiPort.GetDashboardState());
            // A missing enabled value turns the AI port off. A missing port is passed on as null.
            h["ai.setEnabled"] = p => Done(_aiPort.SetEnabledAndPort(Arg<bool?>(p, "enabled") ?? false, Arg<int?>(p, "port")));
            h["ai.createAgent"] = p => Done(_aiPort.CreateAgent(RequiredStr(p, "name"), Str(p, "providerHint") ?? string.Empty,
                Arg<List<string>>(p, "permissions") ?? new List<string>()));
            h["ai.updateAgent"] = p => Done(_aiPort.UpdateAgent(RequiredStr(p, "agentId"), Arg<bool?>(p, "enabled"), Arg<List<string>>(p, "permissions")));
            h["ai.revokeAgent"] = p => Done(_aiPort.RevokeAgent(RequiredStr(p, "agentId")));
            // A missing approved value counts as a denial.
            h["ai.resolveApproval"] = p => Done(_aiPort.ResolveApproval(RequiredStr(p, "approvalId"), Arg<bool?>(p, "approved") ?? false));
            h["ai.clearAudit"] = p => Done(_aiPort.ClearAuditLog());

            // AI assistant
            h["ai.assistant.status"] = p => Done(_assistant.GetStatus());
            h["ai.assistant.providers"] = p => Done(_assistant.GetProviders());
            h["ai.assistant.configure"] = p => Done(_assistant.Configure(RequiredStr(p, "providerId"), Str(p, "baseUrl"), Str(p, "model"),
                Str(p, "apiKey"), Arg<bool?>(p, "acceptCloudNotice")));
            h["ai.assistant.testProvider"] = async p => await _assistant.TestProviderAsync(Str(p, "providerId"), Str(p, "baseUrl"), Str(p, "model")).ConfigureAwait(false);
            h["ai.assistant.startOllama"] = async p => await _assistant.StartOllamaAsync().ConfigureAwait(false);
            h["ai.assistant.pullModel"] = async p => await _assistant.PullOllamaModelAsync(RequiredStr(p, "model")).ConfigureAwait(false);
            h["ai.assistant.chat"] = async p => await _assistant.ChatAsync(RequiredStr(p, "message"), Str(p, "contextScope")).ConfigureAwait(false);
            h["ai.assistant.cancel"] = p => Done(_assistant.Cancel());
            h["ai.assistant.clear"] = p => Done(_assistant.ClearConversation());
            h["ai.assistant.forgetKey"] = p => Done(_assistant.ForgetKey(Str(p, "providerId")));

            return h;
        }

        private Task<SystemHealthSnapshot> HealthSnapshotAsync(bool forceRefresh) =>
            _scanCache.GetOrRunAsync("health", ScanCacheTtl, () => _health.CaptureSnapshotAsync(), forceRefresh);

        private Task<List<StartupItemInfo>> StartupItemsAsync(bool forceRefresh) =>
            _scanCache.GetOrRunAsync("startup", ScanCacheTtl, () => _startup.GetStartupItemsAsync(), forceRefresh);

        private Task<AppUpdatesScanResult> AppUpdatesAsync(bool forceRefresh) =>
            _scanCache.GetOrRunAsync("appUpdates", ScanCacheTtl, () => _winget.CheckForUpdatesAsync(), forceRefresh);

        private Task<DriverAuditResult> DriverAuditAsync(bool forceRefresh, bool queryWindowsUpdate = true) =>
            _scanCache.GetOrRunAsync("drivers", ScanCacheTtl, () => _drivers.AuditDriversAsync(queryWindowsUpdate), forceRefresh);

        /// <summary>The event log needs an administrator; otherwise the helper reads it.</summary>
        private async Task<DiagnosticsTimelineResult?> TimelineAsync()
        {
            // Run in-process when already elevated; otherwise the isolated helper reads the
            // timeline and returns it as JSON.
            if (ElevationHelper.IsAdministrator()) return await _diagnostics.LoadTimelineAsync().ConfigureAwait(false);

            var response = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest { Action = ElevatedActions.ReadBootTimeline }).ConfigureAwait(false);
            // A failed call or empty data throws. The helper's message is used when it has one,
            // otherwise a fixed message.
            if (!response.Success || string.IsNullOrWhiteSpace(response.DataJson))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Message) ? "The boot timeline could not be read." : response.Message);
            return JsonSerializer.Deserialize<DiagnosticsTimelineResult>(response.DataJson, JsonOptions);
        }

        private object OpenCrashEmail(string id)
        {
            // An unknown id throws, which the page receives as an error.
            var report = _crashReports.Get(id) ?? throw new ArgumentException("Crash report not found.");
            var email = CrashReportService.BuildEmail(report);
            var uri = CrashReportService.BuildMailtoUri(report);
            bool opened = false;
            // The mail client is launched only for a mailto that passes the fixed-recipient check.
            // The email text is returned either way, so the page can show it when opened is false.
            if (CrashReportService.IsFixedRecipientMailto(uri))
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = uri, UseShellExecute = true });
                    opened = true;
                }
                catch (Exception ex)
                {
                    _log.LogError("BridgeRouter.CrashEmail", ex);
                }
            }
            return new { email, opened };
        }

        /// <summary>
        /// The assistant's context: the latest results of the scans, taken from the cache while they
        /// are fresh. A scan that fails is left out.
        /// </summary>
        private async Task<AiContextData> BuildAssistantContextAsync(CancellationToken ct)
        {
            // All five reads start at once. Each is wrapped by Try, so none of them faults and the
            // wait below cannot fail for that reason.
            var health = Try(HealthSnapshotAsync(false));
            // Uses the cleanup scan without a progress callback, through the cache.
            var cleanup = Try(_scanCache.GetOrRunAsync("cleanup", ScanCacheTtl, () => _cleanup.ScanAsync()));
            var updates = Try(AppUpdatesAsync(false));
            var drivers = Try(DriverAuditAsync(false));
            var startup = Try(StartupItemsAsync(false));
            // WaitAsync stops waiting when ct is cancelled but does not stop the scans, which
            // finish in the background. Once the wait completes, every Result below is read from a
            // finished task.
            await Task.WhenAll(health, cleanup, updates, drivers, startup).WaitAsync(ct).ConfigureAwait(false);
            return new AiContextData
            {
                Health = health.Result,
                Cleanup = cleanup.Result,
                AppUpdates = updates.Result,
                Drivers = drivers.Result,
                Startup = startup.Result
            };
        }

        /// <summary>
        /// Turns a failed scan into null after logging it, so the assistant gets the other results
        /// instead of nothing.
        /// </summary>
        private async Task<T?> Try<T>(Task<T> scan) where T : class
        {
            try
            {
                return await scan.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _log.LogError("BridgeRouter.AssistantContext", ex);
                return null;
            }
        }

        /// <summary>
        /// Runs only if the auth call returned. An auth call that throws leaves the profile folders
        /// as they were.
        /// </summary>
        private AuthActionResult FollowProfile(AuthActionResult result)
        {
            FollowActiveProfile();
            return result;
        }

        /// <summary>Preferences and automation settings live in the active profile folder.</summary>
        private void FollowActiveProfile()
        {
            string profileDir = _auth.GetActiveProfileDirectory();
            // Both services are moved to the same folder, so preferences and automation settings
            // never come from different profiles.
            _preferences.SwitchProfileDirectory(profileDir);
            _automation.SwitchProfileDirectory(profileDir);
        }

        private void Emit(string eventName, object? payload)
        {
            try
            {
                // A null payload is passed through as it is. Any exception from the window
                // callback is logged here, so a failing event never breaks the service that raised
                // it.
                _emitEvent(eventName, payload!);
            }
            catch (Exception ex)
            {
                _log.LogError("BridgeRouter.Emit:" + eventName, ex);
            }
        }

        private static Task<object?> Done(object? value) => Task.FromResult(value);

        private static Task<object?> Run(Action action)
        {
            // Runs synchronously on the calling thread. An exception propagates out of the handler
            // call itself rather than through the task.
            action();
            return Task.FromResult<object?>(null);
        }

        private static T? Arg<T>(JsonElement? payload, string name)
        {
            // A missing or non-object payload yields default: null for the reference and nullable
            // types used here.
            if (payload is not JsonElement e || e.ValueKind != JsonValueKind.Object) return default;
            foreach (var prop in e.EnumerateObject())
            {
                // Names match case-insensitively and the first match wins; for example "Enabled":
                // true satisfies Arg<bool?>(p, "enabled"). A JSON null yields default, and a value
                // of the wrong type throws a JsonException, which HandleAsync reports.
                if (string.Equals(prop.Name, name, StringComparison.OrdinalIgnoreCase))
                    return prop.Value.ValueKind == JsonValueKind.Null ? default : prop.Value.Deserialize<T>(JsonOptions);
            }
            return default;
        }

        private static string? Str(JsonElement? payload, string name) => Arg<string>(payload, name);

        /// <summary>
        /// Only null is rejected; an empty list or object passes.
        /// </summary>
        private static T Required<T>(JsonElement? payload, string name) =>
            Arg<T>(payload, name) ?? throw new ArgumentException($"'{name}' is required.");

        private static string RequiredStr(JsonElement? payload, string name)
        {
            var value = Str(payload, name);
            // Blank text is rejected too: "   " throws just as a missing value does.
            return string.IsNullOrWhiteSpace(value) ? throw new ArgumentException($"'{name}' is required.") : value;
        }
    }
}
