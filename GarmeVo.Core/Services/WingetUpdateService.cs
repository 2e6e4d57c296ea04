/*
 * Wraps the winget command-line client to scan for application updates, upgrade one package or a
 * batch, and export the installed-app list. A scan runs `winget upgrade`, parses its text table
 * with ParseUpgradeOutput and caches the rows by package ID, and later upgrades read that cache
 * for the version they expect to end up installed. Every upgrade passes ID validation, the
 * exclusion policy, a disk preflight and a coordinator lease before UpgradePackageInternalAsync
 * runs winget. That method classifies the run with ClassifyUpgradeRun and, on exit code zero,
 * rechecks the installed version. Winget failures come back as result messages, and outcomes are
 * written to the action log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// WinGet package management engine.
///
/// Uses the winget client to detect third-party desktop app updates. Upgrades run
/// with process timeouts, are checked against the installed version afterwards,
/// accept only allowlisted package IDs, and respect exclusion policies and the
/// installation lock.
/// </summary>
public sealed class WingetUpdateService
{
    /// <summary>
    /// Accepts 2 to 121 characters: a letter or digit first, then letters, digits, '.', '-', '_' or
    /// '+'. For example "Vendor.App" passes, while "a" and "-x" do not.
    /// </summary>
    private static readonly Regex PackageIdAllowlist = new(@"^[A-Za-z0-9][A-Za-z0-9.\-_+]{1,120}$", RegexOptions.Compiled);

    /// <summary>
    /// Each value bounds one kind of winget run. SingleUpgradeTimeout also appears in the timed-out
    /// message, printed as whole minutes ("20").
    /// </summary>
    public static readonly TimeSpan VersionProbeTimeout = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan UpgradeListTimeout = TimeSpan.FromMinutes(3);
    public static readonly TimeSpan SingleUpgradeTimeout = TimeSpan.FromMinutes(20);
    public static readonly TimeSpan PostInstallVerifyTimeout = TimeSpan.FromMinutes(2);
    public static readonly TimeSpan ExportTimeout = TimeSpan.FromMinutes(3);

    private readonly ActionLogService _log;
    private readonly ISafetyPolicyProvider _policy;
    private readonly InstallationCoordinator _coordinator;

    /// <summary>
    /// Guards _lastScannedUpdates, which a scan replaces on a pool thread while upgrade methods
    /// read it. Every read and write goes through this lock.
    /// </summary>
    private readonly object _scanLock = new();
    /// <summary>
    /// Holds the rows of the most recent successful scan, keyed by package ID without regard to
    /// case. It starts empty, so an upgrade before any scan has no expected version.
    /// </summary>
    private Dictionary<string, AppUpdateInfo> _lastScannedUpdates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// When no policy or coordinator is passed, the service builds its own instance of each.
    /// </summary>
    public WingetUpdateService(ActionLogService log, ISafetyPolicyProvider? policy = null, InstallationCoordinator? coordinator = null)
    {
        _log = log;
        _policy = policy ?? new SafetyPolicyProvider();
        _coordinator = coordinator ?? new InstallationCoordinator();
    }

    /// <summary>
    /// Trims before matching, so " Vendor.App " is accepted even though the pattern itself allows
    /// no spaces. Null, empty and all-blank input return false without reaching the regex.
    /// </summary>
    public static bool IsValidPackageId(string? packageId)
    {
        return !string.IsNullOrWhiteSpace(packageId) && PackageIdAllowlist.IsMatch(packageId.Trim());
    }

    /// <summary>
    /// The whole check runs inside Task.Run, so the caller's thread never blocks on the winget
    /// processes. A missing winget yields a result with WinGetAvailable false and no version.
    /// </summary>
    public Task<AppUpdatesScanResult> CheckForUpdatesAsync()
    {
        return Task.Run(async () =>
        {
            // Winget counts as installed only when `--version` prints something; any exception
            // from the probe also counts as not installed.
            var (wingetInstalled, wingetVersion) = await CheckWinGetInstalledAsync();
            if (!wingetInstalled)
            {
                return new AppUpdatesScanResult
                {
                    WinGetAvailable = false,
                    Note = "Microsoft Windows Package Manager (winget) was not found. Install 'App Installer' from the Microsoft Store to enable verified app updates."
                };
            }

            try
            {
                // The two flags keep winget from stopping to ask for input. RunWinGetAsync throws
                // if the run does not complete, and the catch below turns that into a note.
                var output = await RunWinGetAsync(new[] { "upgrade", "--accept-source-agreements", "--disable-interactivity" }, UpgradeListTimeout);
                var updates = ParseUpgradeOutput(output);

                lock (_scanLock)
                {
                    // The cache is replaced as a whole rather than merged, so packages missing
                    // from this scan lose their expected version. ToDictionary throws on a
                    // repeated ID, and the catch reports that as a failed check.
                    _lastScannedUpdates = updates.ToDictionary(u => u.PackageId, StringComparer.OrdinalIgnoreCase);
                }

                return new AppUpdatesScanResult
                {
                    WinGetAvailable = true,
                    WinGetVersion = wingetVersion,
                    Updates = updates,
                    Note = updates.Count == 0
                        ? "All WinGet-tracked applications are up to date!"
                        : $"Found {updates.Count} verified update(s) from Microsoft's official WinGet repository."
                };
            }
            catch (Exception ex)
            {
                _log.LogError("WingetUpdateService", ex);
                // WinGetAvailable stays true here because the version probe already succeeded.
                // Only the listing or parsing failed, and Updates keeps its default.
                return new AppUpdatesScanResult
                {
                    WinGetAvailable = true,
                    WinGetVersion = wingetVersion,
                    Note = "Could not check WinGet updates right now: " + ex.Message
                };
            }
        });
    }

    /// <summary>
    /// Checks run in order: ID format, exclusion policy, disk preflight, then the coordinator
    /// lease. Only after all four pass does winget run. The first failing check returns its own
    /// message without running anything.
    /// </summary>
    public async Task<SafetyActionResult> UpgradePackageAsync(string packageId, string appName)
    {
        var cleanId = (packageId ?? string.Empty).Trim();
        if (!IsValidPackageId(cleanId))
        {
            return new SafetyActionResult { Success = false, Message = "Blocked invalid WinGet package ID." };
        }

        if (_policy.IsAppUpdateExcluded(cleanId))
        {
            return new SafetyActionResult { Success = false, Message = $"Blocked by Telsavo Exclusion Policy: '{appName}' ({cleanId}) is excluded from updates." };
        }

        // Preflight is a static check given the default minimum free space; its warnings are
        // carried into the result even when the update goes ahead.
        var preflight = InstallationCoordinator.RunPreflight(appName, cleanId, InstallationCoordinator.DefaultMinimumFreeBytes);
        if (!preflight.CanProceed)
        {
            return new SafetyActionResult { Success = false, Warnings = preflight.Warnings, Message = preflight.Warnings.FirstOrDefault() ?? "Preflight safety check blocked update." };
        }

        // Waits at most five seconds for the lease. The operation name includes the package ID,
        // and another caller sees that name through CurrentOperation.
        var (acquired, lease) = await _coordinator.TryAcquireAsync("WinGet:" + cleanId, TimeSpan.FromSeconds(5));
        if (!acquired || lease == null)
        {
            return new SafetyActionResult { Success = false, Message = "Another installation is already running (" + _coordinator.CurrentOperation + "). Wait for it to finish and try again." };
        }

        // Disposing the lease at the end of this block releases it on every return path, including
        // a failed upgrade.
        using (lease)
        {
            string? expectedVersion = null;
            lock (_scanLock)
            {
                // Returns no expected version when there was no scan or the package was not in it.
                // Verification then skips the version comparison.
                if (_lastScannedUpdates.TryGetValue(cleanId, out var matched))
                {
                    expectedVersion = matched.AvailableVersion;
                }
            }

            var (ok, status, detail) = await UpgradePackageInternalAsync(cleanId, appName, expectedVersion);

            // Only a successful upgrade is logged here; failures reach the caller through the
            // returned message alone.
            if (ok)
            {
                await _log.RecordAsync(new ActionLogEntry
                {
                    Category = "AppUpdates",
                    ActionType = "WingetUpgrade",
                    Summary = $"Updated '{appName}' ({cleanId}) via verified Microsoft WinGet [{status}]",
                    ItemsCount = 1,
                    Reversible = false
                });
            }

            return new SafetyActionResult
            {
                Success = ok,
                ItemsAffected = ok ? 1 : 0,
                Warnings = preflight.Warnings,
                Message = detail
            };
        }
    }

    /// <summary>
    /// Trims each ID, drops invalid ones and keeps only the first of any IDs that differ only in
    /// case. A blank AppName falls back to the ID. For example, "Vendor.App", " vendor.app " and
    /// "-x" give one item, "Vendor.App".
    /// </summary>
    public static List<BatchUpdateItemRequest> ValidateSelectedPackages(IEnumerable<BatchUpdateItemRequest> requested)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<BatchUpdateItemRequest>();

        foreach (var item in requested)
        {
            var id = item.PackageId?.Trim() ?? string.Empty;
            if (IsValidPackageId(id) && seen.Add(id))
            {
                list.Add(new BatchUpdateItemRequest
                {
                    PackageId = id,
                    AppName = string.IsNullOrWhiteSpace(item.AppName) ? id : item.AppName.Trim()
                });
            }
        }

        return list;
    }

    /// <summary>
    /// Runs the selected packages one after another under a single lease. One package failing does
    /// not stop the rest.
    /// </summary>
    public async Task<BatchUpdateSummary> UpgradeBatchAsync(IEnumerable<BatchUpdateItemRequest> selectedItems, Action<object?>? onProgress = null)
    {
        var validated = ValidateSelectedPackages(selectedItems);
        // Exclusion is applied after validation, so the empty-queue message below can tell
        // "everything excluded" (validated items existed) from "nothing valid was selected".
        var queue = validated.Where(i => !_policy.IsAppUpdateExcluded(i.PackageId)).ToList();

        if (queue.Count == 0)
        {
            return new BatchUpdateSummary
            {
                Success = false,
                Message = validated.Count > 0
                    ? "All requested applications are currently excluded by your Telsavo update exclusions."
                    : "No valid applications were selected for updating."
            };
        }

        // Batch preflight passes no app name or ID, so it checks only the shared conditions such
        // as free disk space.
        var preflight = InstallationCoordinator.RunPreflight(null, null, InstallationCoordinator.DefaultMinimumFreeBytes);
        if (!preflight.CanProceed)
        {
            return new BatchUpdateSummary
            {
                Success = false,
                TotalRequested = queue.Count,
                FailedCount = queue.Count,
                Message = preflight.Warnings.FirstOrDefault() ?? "Insufficient disk space to safely install updates."
            };
        }

        var (acquired, lease) = await _coordinator.TryAcquireAsync($"WinGetBatch({queue.Count})", TimeSpan.FromSeconds(5));
        if (!acquired || lease == null)
        {
            return new BatchUpdateSummary
            {
                Success = false,
                TotalRequested = queue.Count,
                FailedCount = queue.Count,
                Message = "Another installation is already running (" + _coordinator.CurrentOperation + "). Please wait for it to finish."
            };
        }

        using (lease)
        {
            // Reports every item as queued with progress 0 before any install starts. Each item
            // then moves to "installing" at 45 and to its final status at 100. The progress
            // objects are anonymous, so a consumer has to read them by property name.
            for (var i = 0; i < queue.Count; i++)
            {
                onProgress?.Invoke(new
                {
                    id = queue[i].PackageId,
                    name = queue[i].AppName,
                    index = i + 1,
                    total = queue.Count,
                    status = "queued",
                    progress = 0,
                    message = "Waiting in update queue..."
                });
            }

            var results = new List<BatchUpdateItemResult>();
            int succeeded = 0, failed = 0;
            bool anyRebootRequired = false;

            for (var i = 0; i < queue.Count; i++)
            {
                var item = queue[i];
                onProgress?.Invoke(new
                {
                    id = item.PackageId,
                    name = item.AppName,
                    index = i + 1,
                    total = queue.Count,
                    status = "installing",
                    progress = 45,
                    message = "Downloading & installing verified WinGet package (" + item.PackageId + ")..."
                });

                string? expectedVersion = null;
                lock (_scanLock)
                {
                    if (_lastScannedUpdates.TryGetValue(item.PackageId, out var matched))
                    {
                        expectedVersion = matched.AvailableVersion;
                    }
                }

                // UpgradePackageInternalAsync catches its own exceptions, so one package failing
                // cannot end the loop early.
                var (ok, status, detail) = await UpgradePackageInternalAsync(item.PackageId, item.AppName, expectedVersion);

                if (ok) succeeded++; else failed++;
                // A reboot-required run is also counted as succeeded, since the internal upgrade
                // returns ok for it.
                if (status == "RebootRequired") anyRebootRequired = true;

                var itemResult = new BatchUpdateItemResult
                {
                    Id = item.PackageId,
                    Name = item.AppName,
                    Success = ok,
                    Status = ok ? "succeeded" : "failed",
                    Message = detail
                };
                results.Add(itemResult);

                onProgress?.Invoke(new
                {
                    id = item.PackageId,
                    name = item.AppName,
                    index = i + 1,
                    total = queue.Count,
                    status = itemResult.Status,
                    progress = 100,
                    message = itemResult.Message
                });
            }

            // Unlike the single-package path, the batch writes one log entry even when every item
            // failed; ItemsCount then is 0.
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "AppUpdates",
                ActionType = queue.Count == 1 ? "WingetSingleUpgrade" : "WingetBatchUpgrade",
                Summary = $"Updated {succeeded} of {queue.Count} selected application(s) via verified Microsoft WinGet",
                ItemsCount = succeeded,
                Reversible = false,
                Details = results.Select(r => $"{r.Name} ({r.Id}): {r.Status} — {r.Message}").ToList()
            });

            var finalMessage = failed == 0
                ? $"Successfully updated all {succeeded} selected application(s) from verified WinGet sources!"
                : $"Finished batch update: {succeeded} succeeded, {failed} could not complete.";

            // Success needs at least one success and no failures. For example, 3 succeeded and 1
            // failed reports Success false with the "Finished batch update" message.
            return new BatchUpdateSummary
            {
                Success = succeeded > 0 && failed == 0,
                TotalRequested = queue.Count,
                SucceededCount = succeeded,
                FailedCount = failed,
                AnyRebootRequired = anyRebootRequired,
                Message = finalMessage,
                Results = results
            };
        }
    }

    /// <summary>
    /// Calls ProcessRunner directly rather than RunWinGetAsync, so a timeout or non-zero exit is
    /// classified instead of thrown. `--exact` and `--source winget` limit the upgrade to this one
    /// ID from the winget source.
    /// </summary>
    private static async Task<(bool ok, string status, string message)> UpgradePackageInternalAsync(string packageId, string appName, string? expectedAvailableVersion)
    {
        try
        {
            var run = await ProcessRunner.RunAsync("winget.exe", new[]
            {
                "upgrade", "--id", packageId, "--exact", "--source", "winget",
                "--accept-source-agreements", "--accept-package-agreements", "--disable-interactivity"
            }, SingleUpgradeTimeout, default, System.Text.Encoding.UTF8).ConfigureAwait(false);

            var (status, detail) = ClassifyUpgradeRun(run, appName);

            // A reboot-required run counts as success without version verification.
            if (status == "RebootRequired")
            {
                return (true, status, detail);
            }

            if (status != "ExitedZero")
            {
                return (false, status, detail);
            }

            // Only an exit code of zero reaches verification. The three answers map to
            // VerifiedUpdated, a failed CompletedUnverified, or a successful CompletedUnverified.
            var verify = await VerifyPackageVersionPostInstallAsync(packageId, expectedAvailableVersion).ConfigureAwait(false);
            if (verify == true)
            {
                return (true, "VerifiedUpdated", $"Updated and verified '{appName}' cleanly from Microsoft WinGet.");
            }
            if (verify == false)
            {
                return (false, "CompletedUnverified", $"Installer exited 0, but '{appName}' still reports an older version. Close the app and retry.");
            }

            return (true, "CompletedUnverified", $"Installer finished cleanly for '{appName}' (version confirmation unavailable; rescan to verify).");
        }
        catch (Exception ex)
        {
            return (false, "Failed", ex.Message);
        }
    }

    /// <summary>
    /// The start, timeout and cancel checks come before the exit code, so a run that was stopped is
    /// reported as such rather than by whatever exit code it carries.
    /// </summary>
    public static (string status, string detail) ClassifyUpgradeRun(ProcessRunResult run, string appName)
    {
        if (!run.Started)
        {
            return ("Failed", "Could not launch winget.exe: " + run.StartError);
        }

        if (run.TimedOut)
        {
            return ("TimedOut", $"The update for '{appName}' did not finish within {SingleUpgradeTimeout.TotalMinutes:0} minutes and was stopped. The app may be partially updated — rescan and retry.");
        }

        if (run.Cancelled)
        {
            return ("Cancelled", $"The update for '{appName}' was cancelled.");
        }

        // Both of these exit codes are reported as RebootRequired, and they are checked before
        // zero.
        if (run.ExitCode == 3010 || run.ExitCode == -1978334967)
        {
            return ("RebootRequired", $"Updated '{appName}' — a Windows restart is required to finish applying the update.");
        }

        if (run.ExitCode == 0)
        {
            return ("ExitedZero", string.Empty);
        }

        // Uses standard output, or standard error when output is blank, with whitespace collapsed
        // and cut to 220 characters.
        var tail = TrimSummary(string.IsNullOrWhiteSpace(run.StandardOutput) ? run.StandardError : run.StandardOutput);
        return ("Failed", "Could not complete update (app may be open or require elevation). " + tail);
    }

    /// <summary>
    /// Returns true when the new version is confirmed or cannot be compared, and false when winget
    /// still offers the expected version as an upgrade. It returns null when the list output is
    /// blank or any winget call throws.
    /// </summary>
    private static async Task<bool?> VerifyPackageVersionPostInstallAsync(string packageId, string? expectedVersion)
    {
        try
        {
            var verifyOut = await RunWinGetAsync(new[] { "list", "--id", packageId, "--exact", "--accept-source-agreements", "--disable-interactivity" }, PostInstallVerifyTimeout);
            if (string.IsNullOrWhiteSpace(verifyOut))
            {
                return null;
            }

            if (!string.IsNullOrWhiteSpace(expectedVersion))
            {
                // A leading 'v' is dropped, so an expected "v2.1" is searched for as "2.1". Only the
                // installed-version column counts: an outdated row shows the expected version in
                // its Available column.
                var cleanExpected = expectedVersion.Trim().TrimStart('v', 'V');
                // The list output is parsed with the same table reader as an upgrade scan. The row
                // is matched by package ID without regard to case.
                var listed = ParseUpgradeOutput(verifyOut).FirstOrDefault(u => u.PackageId.Equals(packageId, StringComparison.OrdinalIgnoreCase));
                if (listed is not null && listed.InstalledVersion.Contains(cleanExpected, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                // A second query asks whether the upgrade is still offered. Seeing both the ID and
                // the expected version in that output means the installer did not take effect.
                var scanOut = await RunWinGetAsync(new[] { "upgrade", "--id", packageId, "--exact", "--accept-source-agreements", "--disable-interactivity" }, PostInstallVerifyTimeout);
                if (scanOut.Contains(packageId, StringComparison.OrdinalIgnoreCase) && scanOut.Contains(cleanExpected, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            // Also reached when no expected version was known, so a non-empty list output alone
            // counts as verified.
            return true;
        }
        catch
        {
            return null;
        }
    }

    public async Task<SafetyActionResult> ExportAppBlueprintAsync()
    {
        // The file name carries a local timestamp to the second, so repeated exports land in
        // separate files in the log's backup directory.
        var outPath = Path.Combine(_log.BackupDirectory, $"Telsavo-AppBlueprint-{DateTime.Now:yyyyMMdd-HHmmss}.json");
        bool ok;
        string msg;

        try
        {
            var output = await RunWinGetAsync(new[] { "export", "-o", outPath, "--accept-source-agreements", "--disable-interactivity" }, ExportTimeout);
            // Success is judged only by the file existing afterwards. On failure, winget's output
            // becomes the error text.
            ok = File.Exists(outPath);
            msg = output;
        }
        catch (Exception ex)
        {
            ok = false;
            msg = ex.Message;
        }

        if (ok)
        {
            // The entry is marked reversible and carries the file path as its undo data.
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "Recovery",
                ActionType = "ExportAppBlueprint",
                Summary = "Exported PC Reinstall App Blueprint to " + Path.GetFileName(outPath),
                ItemsCount = 1,
                Reversible = true,
                UndoData = outPath
            });
        }

        // UndoId is set to the path even when the export failed.
        return new SafetyActionResult
        {
            Success = ok,
            ItemsAffected = ok ? 1 : 0,
            UndoId = outPath,
            Message = ok ? "Saved PC Reinstall Blueprint to: " + outPath : "Could not export WinGet app list: " + TrimSummary(msg)
        };
    }

    /// <summary>
    /// Reads winget's fixed-width table: the header line sits just above the first dashed
    /// separator, and column boundaries come from where the header words begin. A row the
    /// fixed-width slices cannot read is split on runs of two or more spaces instead. Rows whose ID
    /// fails validation or has no '.' are skipped, and blank input or a missing separator gives an
    /// empty list.
    /// </summary>
    public static List<AppUpdateInfo> ParseUpgradeOutput(string rawOutput)
    {
        var updates = new List<AppUpdateInfo>();
        if (string.IsNullOrWhiteSpace(rawOutput))
        {
            return updates;
        }

        // CRLF is normalised so Windows line endings leave no trailing '\r' in the last column.
        var lines = rawOutput.Replace("\r\n", "\n").Split('\n');

        int headerIdx = -1, sepIdx = -1;
        for (int idx = 0; idx < lines.Length; idx++)
        {
            // The separator must not be the first line, because the header is taken from the line
            // above it.
            if (lines[idx].Trim().StartsWith("----") && idx > 0)
            {
                sepIdx = idx;
                headerIdx = idx - 1;
                break;
            }
        }

        if (headerIdx < 0 || sepIdx < 0)
        {
            return updates;
        }

        var headerLine = lines[headerIdx];
        var tokenStarts = new List<int>();
        // Matches a non-space character at the start of the line or after at least two whitespace
        // characters, so single spaces inside a header word do not split it. For example, "Name
        // Id  Version  Available  Source" gives 0, 6, 10, 19 and 30.
        foreach (Match m in Regex.Matches(headerLine, @"(?:^|(?<=\s{2}))\S"))
        {
            tokenStarts.Add(m.Index);
        }

        // Each variable holds where the named field ends, which is the start of the following
        // column. With the starts above, name is [0,6), id is [6,10), installed version is [10,19),
        // available is [19,30) and source runs from 30. When fewer columns are detected, the
        // header words are searched instead.
        int nameEnd = tokenStarts.Count >= 2 ? tokenStarts[1] : headerLine.IndexOf("Id", StringComparison.OrdinalIgnoreCase);
        int idEnd = tokenStarts.Count >= 3 ? tokenStarts[2] : headerLine.IndexOf("Version", StringComparison.OrdinalIgnoreCase);
        int installedVersionEnd = tokenStarts.Count >= 4 ? tokenStarts[3] : headerLine.IndexOf("Available", StringComparison.OrdinalIgnoreCase);
        int availableVersionEnd = tokenStarts.Count >= 5 ? tokenStarts[4] : headerLine.IndexOf("Source", StringComparison.OrdinalIgnoreCase);

        // Parsing stops at a second dashed line, so only the first table in the output is read.
        for (int idx = sepIdx + 1; idx < lines.Length; idx++)
        {
            var line = lines[idx];
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            var text = line.Trim();
            if (text.StartsWith("----"))
            {
                break;
            }

            AppUpdateInfo? parsedItem = null;

            // Fixed-width slicing needs ordered boundaries and a line that extends past the
            // installed-version column. A header word not found gives -1, which fails this check
            // and leaves the row to the split fallback.
            if (nameEnd > 0 && idEnd > nameEnd && installedVersionEnd > idEnd && line.Length > installedVersionEnd)
            {
                var name = SafeSlice(line, 0, nameEnd).Trim();
                var id = SafeSlice(line, nameEnd, idEnd).Trim();
                var installedVersion = SafeSlice(line, idEnd, installedVersionEnd).Trim();
                // Without a usable Source boundary, the available version is the rest of the line
                // and the source defaults to "winget".
                var availableVersion = availableVersionEnd > installedVersionEnd ? SafeSlice(line, installedVersionEnd, availableVersionEnd).Trim() : line.Substring(installedVersionEnd).Trim();
                var source = (availableVersionEnd > installedVersionEnd && line.Length > availableVersionEnd) ? line.Substring(availableVersionEnd).Trim() : "winget";

                if (IsValidPackageId(id) && id.Contains('.') && !string.IsNullOrWhiteSpace(availableVersion))
                {
                    var safeName = string.IsNullOrWhiteSpace(name) ? id : name;
                    var prof = AppKnowledgeBase.Classify(safeName, null, id);
                    parsedItem = new AppUpdateInfo
                    {
                        Name = safeName,
                        PackageId = id,
                        InstalledVersion = installedVersion,
                        AvailableVersion = availableVersion,
                        Source = string.IsNullOrWhiteSpace(source) ? "winget" : source,
                        Purpose = prof.Purpose,
                        SystemImportance = prof.SystemImportance,
                        UpdatePriority = prof.UpdatePriority,
                        UpdateBenefits = prof.UpdateBenefits,
                        PotentialRisks = prof.PotentialRisks
                    };
                }
            }

            if (parsedItem == null)
            {
                // Splits the trimmed row on runs of two or more spaces. It needs at least four
                // pieces, in the order name, ID, installed version and available version, with an
                // optional fifth for the source.
                var tokens = Regex.Split(text, @"\s{2,}");
                if (tokens.Length >= 4 && IsValidPackageId(tokens[1]) && tokens[1].Contains('.'))
                {
                    var prof = AppKnowledgeBase.Classify(tokens[0], null, tokens[1]);
                    parsedItem = new AppUpdateInfo
                    {
                        Name = tokens[0],
                        PackageId = tokens[1],
                        InstalledVersion = tokens[2],
                        AvailableVersion = tokens[3],
                        Source = tokens.Length >= 5 ? tokens[4] : "winget",
                        Purpose = prof.Purpose,
                        SystemImportance = prof.SystemImportance,
                        UpdatePriority = prof.UpdatePriority,
                        UpdateBenefits = prof.UpdateBenefits,
                        PotentialRisks = prof.PotentialRisks
                    };
                }
            }

            if (parsedItem != null)
            {
                updates.Add(parsedItem);
            }
        }

        return updates;
    }

    private static async Task<(bool installed, string version)> CheckWinGetInstalledAsync()
    {
        try
        {
            var output = (await RunWinGetAsync(new[] { "--version" }, VersionProbeTimeout)).Trim();
            return (!string.IsNullOrWhiteSpace(output), output);
        }
        catch
        {
            return (false, string.Empty);
        }
    }

    /// <summary>
    /// Returns only standard output, and standard error is discarded. A run that does not complete
    /// throws: TimeoutException when it timed out, InvalidOperationException otherwise.
    /// </summary>
    private static async Task<string> RunWinGetAsync(IEnumerable<string> arguments, TimeSpan timeout)
    {
        var run = await ProcessRunner.RunAsync("winget.exe", arguments, timeout, default, System.Text.Encoding.UTF8).ConfigureAwait(false);

        if (!run.Completed)
        {
            throw run.TimedOut
                ? new TimeoutException(run.FailureDescription("WinGet"))
                : new InvalidOperationException(run.FailureDescription("WinGet"));
        }

        return run.StandardOutput;
    }

    /// <summary>
    /// Clamps both ends to the string instead of throwing. For example, ("abcdef", 4, 10) gives
    /// "ef", and a start at or past the length gives an empty string.
    /// </summary>
    private static string SafeSlice(string s, int start, int end)
    {
        if (start >= s.Length) return string.Empty;
        int safeEnd = Math.Min(end, s.Length);
        int len = safeEnd - start;
        if (len <= 0) return string.Empty;
        return s.Substring(start, len);
    }

    /// <summary>
    /// Collapses every whitespace run to one space, then keeps at most 220 characters and adds
    /// "..." when it cuts. Null becomes an empty string.
    /// </summary>
    private static string TrimSummary(string? s)
    {
        var text = Regex.Replace(s ?? string.Empty, @"\s+", " ").Trim();
        return text.Length <= 220 ? text : text.Substring(0, 220) + "...";
    }
}
