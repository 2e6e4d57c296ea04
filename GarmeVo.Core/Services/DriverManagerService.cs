/*
 * Inspects and manages Windows device drivers. An audit reads the computer system, faulty devices
 * and signed drivers through WMI, lists DriverStore packages by running pnputil and parsing its
 * text, optionally asks the Windows Update Agent COM API for pending driver updates, and builds
 * vendor support portals from the detected manufacturers. Actions that change the system require
 * administrator rights, and successful runs are recorded in the action log; deletion and direct
 * installation also pass the safety policy first. The audit stores its portal list under a lock,
 * and LaunchVerifiedVendorPortal only finds vendors from the most recent audit, so an audit must
 * run before a portal launch can succeed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services
{
    /// <summary>
    /// Keeps no state between calls except the portal catalog from the last audit. Each scan opens
    /// its own WMI searcher, COM session or pnputil process, so the only call order that matters is
    /// an audit before portal launches.
    /// </summary>
    public sealed class DriverManagerService
    {
        // Explicit time bounds for PnP enumeration/export. PnPUtil can hang
        // on broken devices or misbehaving vendor packages.
        public static readonly TimeSpan PnpUtilTimeout = TimeSpan.FromMinutes(2);
        /// <summary>
        /// Used for the export alone; enumeration and deletion of packages use the shorter
        /// PnpUtilTimeout.
        /// </summary>
        public static readonly TimeSpan PnpUtilExportTimeout = TimeSpan.FromMinutes(3);

        /// <summary>
        /// Receives error and info lines from the scans and the action records of successful
        /// exports, deletions and installs; its BaseDirectory and BackupDirectory also decide where
        /// backups are written.
        /// </summary>
        private readonly ActionLogService _log;
        /// <summary>
        /// Gates the two destructive operations, DriverStore deletion and direct Windows Update
        /// installs.
        /// </summary>
        private readonly ISafetyPolicyProvider _policy;
        /// <summary>
        /// Guards _verifiedPortals, which the audit replaces from a thread-pool thread while
        /// LaunchVerifiedVendorPortal may read it from another thread.
        /// </summary>
        private readonly object _portalLock = new();
        /// <summary>
        /// Portal catalog keyed by vendor name, case-insensitively. It stays empty until the first
        /// audit finishes, so a launch before then is refused. The audit swaps in a whole new
        /// dictionary rather than editing this one.
        /// </summary>
        private Dictionary<string, OfficialVendorPortal> _verifiedPortals = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The log is stored as given; a missing policy is replaced by a new SafetyPolicyProvider.
        /// </summary>
        public DriverManagerService(ActionLogService log, ISafetyPolicyProvider? policy = null)
        {
            _log = log;
            _policy = policy ?? new SafetyPolicyProvider();
        }

        /// <summary>
        /// Runs a read-only diagnostic audit: ConfigManager error codes, Win32_PnPSignedDriver,
        /// DriverStore snapshot, optional WUA query, and vendor portals scoped to real hardware.
        /// </summary>
        public Task<DriverAuditResult> AuditDriversAsync(bool queryWindowsUpdate = true) =>
            Task.Run(() =>
            {
                // The manufacturer and model only feed the portal builder and the result. On a WMI
                // failure the generic fallback strings match no manufacturer branch, so no
                // manufacturer portal is added.
                var (sysManufacturer, sysModel) = GetComputerSystem();
                var faulty = ScanFaultyDevices();
                // The driver rows drive the component portals and KeyDrivers, and the set of all
                // InfNames seen is passed to the DriverStore listing to mark packages in use.
                var (signed, activeInfNames) = ScanSignedDrivers();
                var portals = BuildVerifiedVendorPortals(sysManufacturer, sysModel, signed);
                // The list is built before the lock, so only the assignment happens inside it.
                // ToDictionary cannot meet a duplicate key because AddPortal already rejects
                // repeated vendor names with the same case-insensitive comparer.
                lock (_portalLock)
                {
                    _verifiedPortals = portals.ToDictionary(p => p.VendorName, StringComparer.OrdinalIgnoreCase);
                }

                // Runs pnputil synchronously on this worker thread. A timeout or failure yields an
                // empty list rather than failing the audit.
                var storePackages = EnumerateDriverStorePackages(activeInfNames);

                // The defaults describe a skipped search, so the result always carries a note,
                // even when queryWindowsUpdate is false.
                var wua = new List<WuaDriverUpdateInfo>();
                var wuaNote = "Windows Update driver search was skipped.";
                if (queryWindowsUpdate)
                {
                    var wuaResult = QueryWindowsUpdateDrivers();
                    wua = wuaResult.updates;
                    wuaNote = wuaResult.note;
                }

                // KeyDrivers is capped at the first 80 rows of the sorted list, while the portals
                // were built from the full list.
                return new DriverAuditResult
                {
                    ScannedAtUtc = DateTime.UtcNow,
                    SystemManufacturer = sysManufacturer,
                    SystemModel = sysModel,
                    FaultyDevices = faulty,
                    KeyDrivers = signed.Take(80).ToList(),
                    WuaUpdates = wua,
                    WuaScanNote = wuaNote,
                    OfficialPortals = portals,
                    DriverStorePackages = storePackages
                };
            });

        /// <summary>
        /// Runs only the Windows Update part of the audit, so the update list can be refreshed
        /// without rescanning WMI or pnputil. COM failures come back as an empty or partial list
        /// with an explanatory note, not as an exception.
        /// </summary>
        public Task<WuaDriversScanResult> ScanWuaDriverUpdatesAsync() =>
            Task.Run(() =>
            {
                var (updates, note) = QueryWindowsUpdateDrivers();
                return new WuaDriversScanResult
                {
                    ScannedAtUtc = DateTime.UtcNow,
                    Updates = updates,
                    Note = note
                };
            });

        /// <summary>
        /// Backs up all third-party driver packages safely to a local folder using pnputil /export-driver.
        /// Never modifies or deletes active drivers or files.
        /// </summary>
        public async Task<SafetyActionResult> ExportDriverBackupAsync()
        {
            // Without administrator rights, the work is handed to the elevated helper process. The
            // helper gets the log's base directory so it writes to the same data location, and the
            // call waits up to five minutes.
            if (!ElevationHelper.IsAdministrator())
            {
                var helperRes = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest
                {
                    Action = ElevatedActions.ExportDriverBackup,
                    Parameters =
                    {
                        [ActionLogService.ElevatedDataDirParameter] = _log.BaseDirectory
                    }
                }, TimeSpan.FromMinutes(5));

                // RequiresElevation is set only when the user cancelled the UAC prompt, and UndoId
                // carries whatever the helper placed in DataJson.
                return new SafetyActionResult
                {
                    Success = helperRes.Success,
                    RequiresElevation = helperRes.UserCancelledUac,
                    ItemsAffected = helperRes.ItemsAffected,
                    UndoId = helperRes.DataJson,
                    Message = helperRes.Message
                };
            }

            // Already elevated, so the export runs in this process.
            return await ExportDriverBackupLocalElevatedAsync();
        }

        /// <summary>
        /// Performs the export in the current process. Without administrator rights it refuses with
        /// RequiresElevation set, rather than starting the helper.
        /// </summary>
        public async Task<SafetyActionResult> ExportDriverBackupLocalElevatedAsync()
        {
            if (!ElevationHelper.IsAdministrator())
            {
                return new SafetyActionResult { Success = false, RequiresElevation = true, Message = "Exporting a full backup of your installed third-party drivers via pnputil requires Administrator privileges." };
            }

            // The folder name has second resolution, for example "drivers-yyyyMMdd-HHmmss", so a
            // second export never reuses an earlier one's folder.
            var targetDir = Path.Combine(_log.BackupDirectory, $"drivers-{DateTime.Now:yyyyMMdd-HHmmss}");
            // Created before pnputil runs so the target exists. The folder is left in place even
            // when the export fails.
            Directory.CreateDirectory(targetDir);
            bool ok;
            int count;
            string output;
            try
            {
                // The '*' argument asks pnputil to export every third-party package into the
                // target folder.
                var result = await ProcessRunner.RunAsync("pnputil.exe", new[] { "/export-driver", "*", targetDir }, PnpUtilExportTimeout);
                // The number of subfolders in the target is taken as the package count. It is read
                // even after a timeout, so partial output can be reported.
                count = Directory.Exists(targetDir) ? Directory.GetDirectories(targetDir).Length : 0;
                if (!result.Completed)
                {
                    ok = false;
                    // On a timeout the message appends the partial count, e.g. four existing
                    // folders add ' Only 4 package(s) were exported; the backup is incomplete.'
                    output = result.FailureDescription("pnputil") + (count > 0 ? $" Only {count} package(s) were exported; the backup is incomplete." : string.Empty);
                }
                else
                {
                    // A nonzero exit code still counts as success when at least one package folder
                    // appeared, e.g. exit code 1 with 12 subfolders gives ok = true and count =
                    // 12. Standard output is preferred for the message, and standard error is used
                    // when it is blank.
                    ok = result.ExitCode == 0 || count > 0;
                    output = string.IsNullOrWhiteSpace(result.StandardOutput) ? result.StandardError : result.StandardOutput;
                }
            }
            catch (Exception ex)
            {
                // Any exception from starting or awaiting pnputil reports zero packages, even if
                // some folders were written before it.
                output = ex.Message;
                count = 0;
                ok = false;
            }

            // Only successful exports are logged. The record is marked reversible, with the folder
            // path as its undo data, the same path returned as UndoId.
            if (ok)
            {
                await _log.RecordAsync(new ActionLogEntry
                {
                    Category = "Drivers",
                    ActionType = "ExportDriverBackup",
                    Summary = $"Exported backup of {count} third-party driver package(s) to {Path.GetFileName(targetDir)}",
                    ItemsCount = count,
                    Reversible = true,
                    UndoData = targetDir
                });
            }

            return new SafetyActionResult
            {
                Success = ok,
                ItemsAffected = count,
                UndoId = targetDir,
                Message = ok ? $"Backed up {count} third-party driver package(s) safely to: {targetDir}" : "Driver export did not complete: " + output
            };
        }

        /// <summary>
        /// Removes DriverStore packages by published name. Checks run in a fixed order: policy
        /// gate, administrator rights, then empty selection. A disabled policy is therefore
        /// reported even to non-admin callers who selected nothing.
        /// </summary>
        public async Task<SafetyActionResult> DeleteOldDriverPackagesAsync(List<string> publishedNames)
        {
            if (!_policy.AllowDriverStoreDeletion)
            {
                return new SafetyActionResult
                {
                    Success = false,
                    Message = "DriverStore package removal is disabled in this release (Safety Gate P0-22) to protect hardware and boot stability. Read-only DriverStore diagnostics and Driver Export Backup remain available."
                };
            }

            if (!ElevationHelper.IsAdministrator())
            {
                return new SafetyActionResult { Success = false, RequiresElevation = true, Message = "Removing superseded packages from the Windows DriverStore requires Administrator privileges." };
            }
            if (publishedNames.Count == 0)
            {
                return new SafetyActionResult { Success = false, Message = "No old driver packages selected." };
            }

            // Active INF names are rescanned here instead of reusing the audit's set, so a package
            // bound to a device since the audit is still protected.
            var (_, activeInfNames) = await Task.Run(() => ScanSignedDrivers());

            var removed = 0;
            var warnings = new List<string>();
            // Names differing only in case are collapsed, so the same package is not passed to
            // pnputil twice.
            foreach (var inf in publishedNames.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Only names of the form oemN.inf reach pnputil; for example 'oem42.inf' passes,
                // while 'oem.inf' or a full path is skipped with a warning.
                if (!Regex.IsMatch(inf, @"^oem\d+\.inf$", RegexOptions.IgnoreCase))
                {
                    warnings.Add($"Skipped invalid package name: {inf}");
                    continue;
                }

                // The lookup is case-insensitive because the set was built with OrdinalIgnoreCase.
                if (activeInfNames.Contains(inf))
                {
                    warnings.Add($"Safety Guard blocked '{inf}' because it is currently bound to an active device.");
                    continue;
                }

                try
                {
                    // The command carries only /delete-driver and the name. A run that completes
                    // without success falls into the 'Windows kept this package' branch rather
                    // than being retried.
                    var result = await ProcessRunner.RunAsync("pnputil.exe", new[] { "/delete-driver", inf }, PnpUtilTimeout);
                    if (result.Succeeded)
                    {
                        removed++;
                    }
                    else if (!result.Completed)
                    {
                        warnings.Add($"{inf}: {result.FailureDescription("pnputil")}");
                    }
                    else
                    {
                        warnings.Add($"{inf}: Windows kept this package (likely still referenced by a device).");
                    }
                }
                catch (Exception ex)
                {
                    warnings.Add($"{inf}: {ex.Message}");
                }
            }

            // Logged as irreversible, since no copy of the removed packages is made here.
            if (removed > 0)
            {
                await _log.RecordAsync(new ActionLogEntry
                {
                    Category = "Drivers",
                    ActionType = "CleanOldDriverStore",
                    Summary = $"Safely purged {removed} superseded old driver package(s) from Windows DriverStore",
                    ItemsCount = removed,
                    Reversible = false
                });
            }

            // Success is true when anything was removed or when nothing produced a warning. With a
            // non-empty selection, every name either counts as removed or adds a warning, so
            // success means at least one removal.
            return new SafetyActionResult
            {
                Success = removed > 0 || warnings.Count == 0,
                ItemsAffected = removed,
                Warnings = warnings,
                Message = removed > 0
                    ? $"Safely removed {removed} superseded old driver package(s) from DriverStore!"
                    : "No driver packages were removed (active packages are protected by Windows)."
            };
        }

        /// <summary>
        /// Only opens the Settings page for optional updates through the ms-settings URI. No driver
        /// is touched, so there is no elevation or policy check.
        /// </summary>
        public static SafetyActionResult OpenWindowsOptionalDriverUpdates()
        {
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:windowsupdate-optionalupdates") { UseShellExecute = true });
                return new SafetyActionResult { Success = true, Message = "Opened Windows Update → Optional Driver Updates." };
            }
            catch (Exception ex)
            {
                return new SafetyActionResult { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Installs chosen pending driver updates through the Windows Update Agent, one at a time.
        /// onProgress receives anonymous objects with id, name, index, total, stage, percent and
        /// message. The stage moves from queued to downloading to installing, and ends as failed,
        /// succeeded or reboot_required.
        /// </summary>
        public async Task<BatchUpdateSummary> InstallSelectedWuaDriversAsync(List<string> selectedUpdateIds, Action<object>? onProgress = null)
        {
            if (!_policy.AllowDirectWuaDriverInstall)
            {
                return new BatchUpdateSummary
                {
                    Success = false,
                    Message = "Direct driver installation is disabled in this release (Safety Gate P0-22) to protect display, network, and boot stability. Use 'Open Windows Optional Updates' or the verified Official Manufacturer Portals below."
                };
            }

            // Blank ids are dropped, and the rest are trimmed and deduplicated case-insensitively,
            // e.g. [' A1 ', 'a1', ''] becomes one id.
            var idSet = new HashSet<string>(selectedUpdateIds.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()), StringComparer.OrdinalIgnoreCase);
            if (idSet.Count == 0)
            {
                return new BatchUpdateSummary { Success = false, Message = "Select at least one WHQL driver update first." };
            }

            // Elevation is checked after the selection is cleaned, so TotalRequested can report
            // the cleaned count.
            if (!ElevationHelper.IsAdministrator())
            {
                return new BatchUpdateSummary
                {
                    Success = false,
                    RequiresElevation = true,
                    TotalRequested = idSet.Count,
                    Message = "Installing Windows Update drivers directly inside Telsavo requires Administrator privileges. Click 'Run as Admin' in the sidebar, or use 'Open Windows Optional Updates'."
                };
            }

            // The COM work runs on a thread-pool thread. Logging happens afterwards in the async
            // method, once the summary exists.
            var summary = await Task.Run<BatchUpdateSummary>(() =>
            {
                var results = new List<BatchUpdateItemResult>();
                var succeeded = 0;
                var failed = 0;
                var anyReboot = false;

                // Both ProgIDs must resolve. The session drives search, download and install, and
                // the collection type wraps each update for the downloader and installer.
                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                var collType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
                if (sessionType == null || collType == null)
                {
                    return new BatchUpdateSummary { Success = false, TotalRequested = idSet.Count, Message = "Windows Update Agent COM service is unavailable on this PC." };
                }

                dynamic session = Activator.CreateInstance(sessionType)!;
                if (session == null)
                {
                    return new BatchUpdateSummary { Success = false, TotalRequested = idSet.Count, Message = "Could not open Windows Update session." };
                }

                try
                {
                    dynamic searcher = session.CreateUpdateSearcher();
                    // Searches again instead of trusting earlier scan results, so ids that were
                    // installed or withdrawn since then simply find no match.
                    dynamic searchResult = searcher.Search("IsInstalled=0 and Type='Driver'");
                    var matched = new List<(string Id, string Title, dynamic U)>();
                    int count = (int)searchResult.Updates.Count;
                    for (int i = 0; i < count; i++)
                    {
                        dynamic u = searchResult.Updates.Item(i);
                        // Updates whose identity cannot be read get an empty id and are never
                        // matched.
                        var id = TryDynamicString(() => (string?)u.Identity?.UpdateID) ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(id) && idSet.Contains(id))
                        {
                            string title = u.Title?.ToString() ?? "WHQL Driver Update";
                            matched.Add((id, title, u));
                        }
                    }

                    // TotalRequested here is the selected count, whereas after installation it is
                    // the matched count.
                    if (matched.Count == 0)
                    {
                        return new BatchUpdateSummary { Success = false, TotalRequested = idSet.Count, Message = "None of the selected driver updates are currently pending in Windows Update (rescan to refresh)." };
                    }

                    // Every matched update is announced as queued at 0% before any download
                    // starts, so a listener can show the whole batch up front.
                    foreach (var item in matched)
                    {
                        onProgress?.Invoke(new { id = item.Id, name = item.Title, index = matched.IndexOf(item) + 1, total = matched.Count, stage = "queued", percent = 0, message = "Queued for Microsoft Update..." });
                    }

                    for (int i = 0; i < matched.Count; i++)
                    {
                        var item = matched[i];
                        dynamic u = item.U;
                        var id = item.Id;
                        var title = item.Title;

                        try
                        {
                            onProgress?.Invoke(new { id, name = title, index = i + 1, total = matched.Count, stage = "downloading", percent = 30, message = "Downloading verified WHQL package from Microsoft Update..." });

                            // EULA acceptance is best effort; if reading or accepting the flag
                            // throws, the download is still attempted.
                            try
                            {
                                if (!Convert.ToBoolean(u.EulaAccepted))
                                {
                                    u.AcceptEula();
                                }
                            }
                            catch { }

                            // Each update gets its own one-item collection. A failing download or
                            // install therefore affects only that update, and the loop carries on
                            // with the next.
                            dynamic instColl = Activator.CreateInstance(collType)!;
                            instColl.Add(u);
                            dynamic downloader = session.CreateUpdateDownloader();
                            downloader.Updates = instColl;
                            dynamic dlRes = downloader.Download();
                            int dlCode = Convert.ToInt32(dlRes.ResultCode);

                            // Only result codes 2 and 3 let the update go on to installation. Any
                            // other download code records a failure, sends a final progress event
                            // and skips the install.
                            if (dlCode != 2 && dlCode != 3)
                            {
                                failed++;
                                var r = new BatchUpdateItemResult { Id = id, Name = title, Success = false, Status = "failed", Message = $"Microsoft Update download returned code {dlCode}." };
                                results.Add(r);
                                onProgress?.Invoke(new { id, name = title, index = i + 1, total = matched.Count, stage = "failed", percent = 100, message = r.Message });
                                continue;
                            }

                            onProgress?.Invoke(new { id, name = title, index = i + 1, total = matched.Count, stage = "installing", percent = 70, message = "Installing WHQL-certified driver via Windows Update..." });

                            dynamic installer = session.CreateUpdateInstaller();
                            installer.Updates = instColl;
                            dynamic instRes = installer.Install();

                            int instCode = Convert.ToInt32(instRes.ResultCode);
                            // A RebootRequired value that cannot be read counts as no reboot; one
                            // reboot anywhere sets anyReboot for the whole batch.
                            bool reboot = TryDynamicBool(() => Convert.ToBoolean(instRes.RebootRequired));
                            if (reboot) anyReboot = true;

                            // Install success uses the same two result codes as the download
                            // check.
                            bool ok = instCode == 2 || instCode == 3;
                            if (ok) succeeded++; else failed++;

                            // Status is reboot_required or succeeded on success and failed
                            // otherwise, and the same status is sent as the final progress stage.
                            var itemResult = new BatchUpdateItemResult
                            {
                                Id = id,
                                Name = title,
                                Success = ok,
                                RebootRequired = reboot,
                                Status = ok ? (reboot ? "reboot_required" : "succeeded") : "failed",
                                Message = ok ? (reboot ? "Installed safely — restart Windows when convenient to finish activation." : "Installed cleanly via Microsoft Windows Update.") : $"Windows Update installer returned code {instCode}."
                            };
                            results.Add(itemResult);
                            onProgress?.Invoke(new { id, name = title, index = i + 1, total = matched.Count, stage = itemResult.Status, percent = 100, message = itemResult.Message });
                        }
                        catch (Exception ex)
                        {
                            // An exception for one update is logged and counted as a failure
                            // without ending the batch.
                            failed++;
                            _log.LogError("WUA.DriverInstall", ex);
                            var errResult = new BatchUpdateItemResult { Id = id, Name = title, Success = false, Status = "failed", Message = ex.Message };
                            results.Add(errResult);
                            onProgress?.Invoke(new { id, name = title, index = i + 1, total = matched.Count, stage = "failed", percent = 100, message = ex.Message });
                        }
                    }

                    // Success needs at least one install and no failures, e.g. 3 installed and 1
                    // failed gives false, while the message still reports the split.
                    return new BatchUpdateSummary
                    {
                        Success = succeeded > 0 && failed == 0,
                        TotalRequested = matched.Count,
                        SucceededCount = succeeded,
                        FailedCount = failed,
                        AnyRebootRequired = anyReboot,
                        Message = failed == 0
                            ? $"Installed {succeeded} official WHQL driver update(s) cleanly!{(anyReboot ? " A restart is recommended to finish activation." : "")}"
                            : $"Driver batch finished: {succeeded} installed, {failed} could not install.",
                        Results = results
                    };
                }
                catch (Exception ex)
                {
                    // Reached when the search or another batch-level COM call throws. The summary
                    // built here carries no per-item results.
                    _log.LogError("WUA.DriverBatch", ex);
                    return new BatchUpdateSummary { Success = false, TotalRequested = idSet.Count, Message = "Windows Update driver install failed: " + ex.Message };
                }
                finally
                {
                    // Only the session object is released explicitly. Because this is a finally
                    // block, it runs on every exit from the try, including the early returns.
                    if (session != null && Marshal.IsComObject(session))
                    {
                        Marshal.ReleaseComObject(session);
                    }
                }
            });

            // Logged only when something was installed. Details lists each result as 'name:
            // status', failures included.
            if (summary.SucceededCount > 0)
            {
                await _log.RecordAsync(new ActionLogEntry
                {
                    Category = "Drivers",
                    ActionType = "InstallWuaDrivers",
                    Summary = $"Installed {summary.SucceededCount} official WHQL driver update(s) via Microsoft Windows Update",
                    ItemsCount = summary.SucceededCount,
                    Reversible = false,
                    Details = summary.Results.Select(r => $"{r.Name}: {r.Status}").ToList()
                });
            }

            return summary;
        }

        /// <summary>
        /// Maps a ConfigManagerErrorCode to display text. Codes without a case, e.g. 19, fall
        /// through to the generic 'Code 19: Device reported a driver or hardware issue'.
        /// </summary>
        public static string DescribeConfigErrorCode(uint code)
        {
            return code switch
            {
                0 => "Working properly",
                1 => "Code 1: Device is not configured correctly",
                10 => "Code 10: Device cannot start",
                12 => "Code 12: Not enough free hardware resources",
                14 => "Code 14: Restart required to finish driver setup",
                22 => "Code 22: Device is disabled in Device Manager",
                28 => "Code 28: Drivers for this device are not installed",
                31 => "Code 31: Windows cannot load the required driver",
                43 => "Code 43: Windows stopped this device because it reported problems",
                52 => "Code 52: Driver digital signature could not be verified",
                _ => $"Code {code}: Device reported a driver or hardware issue"
            };
        }

        public static List<DriverStorePackageInfo> ParsePnpUtilEnumOutput(string rawOutput, HashSet<string> activeInfNames)
        {
            var packages = new List<DriverStorePackageInfo>();
            // Empty or whitespace output gives an empty list without touching activeInfNames.
            if (string.IsNullOrWhiteSpace(rawOutput))
            {
                return packages;
            }

            // The separator pattern has a capture group, so Regex.Split also returns the captured
            // line breaks as separate entries. Those entries contain no colon, yield no values and
            // are dropped by the values.Count < 3 check below.
            var blocks = Regex.Split(rawOutput.Trim(), @"(\r?\n){2,}");
            foreach (var block in blocks)
            {
                var values = new List<string>();
                // Splitting on '\n' leaves any '\r' at line ends, which the Trim below removes.
                foreach (var line in block.Split('\n'))
                {
                    int colonIndex = line.IndexOf(':');
                    // colonIndex > 0 skips lines with no colon or a leading colon. Only text after
                    // the first colon is kept, so values that themselves contain colons stay
                    // whole.
                    if (colonIndex > 0)
                    {
                        var valStr = line.Substring(colonIndex + 1).Trim();
                        if (!string.IsNullOrWhiteSpace(valStr))
                        {
                            values.Add(valStr);
                        }
                    }
                }

                // Blocks with fewer than three values, such as a lone header line, cannot hold the
                // fields and are skipped.
                if (values.Count < 3) continue;

                // The first value shaped like oemN.inf marks the package; blocks without one are
                // skipped.
                var publishedInf = values.FirstOrDefault(v => Regex.IsMatch(v, @"^oem\d+\.inf$", RegexOptions.IgnoreCase));
                if (string.IsNullOrWhiteSpace(publishedInf)) continue;

                int infIdx = values.IndexOf(publishedInf);
                // The original INF is the next .inf value after the published name. When there is
                // none, nameIdx falls back to the published name's index, so provider and class
                // are still read from the positions that follow.
                var origInf = values.Skip(infIdx + 1).FirstOrDefault(v => v.EndsWith(".inf", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                int nameIdx = string.IsNullOrEmpty(origInf) ? infIdx : values.IndexOf(origInf);

                // Short blocks use fallbacks: with nameIdx 1 and only three values, provider is
                // values[2] and the class becomes 'Hardware'.
                string provider = nameIdx + 1 < values.Count ? values[nameIdx + 1] : "Unknown Provider";
                string driverClass = nameIdx + 2 < values.Count ? values[nameIdx + 2] : "Hardware";

                // The version line is the first value, from the class position onward, that
                // contains three dot-separated numbers.
                var versionLine = values.Skip(nameIdx + 2).FirstOrDefault(v => Regex.IsMatch(v, @"\d+\.\d+\.\d+")) ?? string.Empty;

                DateTime? driverDate = null;
                string driverVer = versionLine;
                var verParts = versionLine.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (verParts.Length >= 2)
                {
                    if (DateTime.TryParseExact(verParts[0], new[] { "MM/dd/yyyy", "dd/MM/yyyy", "yyyy-MM-dd", "yyyy/MM/dd" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDt))
                    {
                        driverDate = parsedDt;
                    }
                    driverVer = verParts[^1];
                }

                // In use means the published name appears among the InfNames that WMI reported for
                // installed devices.
                bool inUse = activeInfNames.Contains(publishedInf);

                packages.Add(new DriverStorePackageInfo
                {
                    PublishedName = publishedInf,
                    OriginalName = origInf,
                    ProviderName = provider,
                    ClassName = driverClass,
                    Version = driverVer,
                    DriverDate = driverDate,
                    IsInUse = inUse,
                    SafetyNote = inUse ? "Active — currently bound to hardware (locked)" : "Not bound to an active device (read-only diagnostic)"
                });
            }

            // Packages sharing original name, provider and class, compared case-insensitively, are
            // treated as versions of one driver; single-member groups are left alone.
            var grouped = packages.GroupBy(p => $"{p.OriginalName}|{p.ProviderName}|{p.ClassName}", StringComparer.OrdinalIgnoreCase);
            foreach (var g in grouped)
            {
                var list = g.ToList();
                if (list.Count < 2) continue;

                // Sorted newest first by parsed version, with ties broken by date. An unparseable
                // version counts as 0.0 and a missing date as DateTime.MinValue.
                var ordered = list
                    .OrderByDescending(m => ParseComparableVersion(m.Version))
                    .ThenByDescending(m => m.DriverDate ?? DateTime.MinValue)
                    .ToList();

                for (int i = 1; i < ordered.Count; i++)
                {
                    if (!ordered[i].IsInUse)
                    {
                        ordered[i].IsSupersededOld = true;
                        ordered[i].SafetyNote = $"Superseded by newer version {ordered[0].Version} ({ordered[0].PublishedName}) — safe to reclaim.";
                    }
                }
            }

            // The output puts superseded packages first, then unused before in-use, then sorts by
            // provider name.
            return packages.OrderByDescending(p => p.IsSupersededOld).ThenBy(p => p.IsInUse).ThenBy(p => p.ProviderName, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Builds the portal list. At most one manufacturer portal is added, chosen by the first
        /// matching branch of the else-if chain on the system manufacturer. Then each component
        /// vendor whose keyword appears in the scanned drivers' manufacturer or device names gets
        /// one portal.
        /// </summary>
        public static List<OfficialVendorPortal> BuildVerifiedVendorPortals(string? sysManufacturer, string? sysModel, List<DeviceDriverInfo> drivers)
        {
            var portals = new List<OfficialVendorPortal>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Keeps the first portal for each vendor name, case-insensitively, which keeps the
            // audit's ToDictionary from meeting a duplicate key.
            void AddPortal(string vendor, string cat, string hw, string url, string note, (bool IsInstalled, string AppName, string Launch, string Args) localApp)
            {
                if (added.Add(vendor))
                {
                    portals.Add(new OfficialVendorPortal
                    {
                        VendorName = vendor,
                        Category = cat,
                        DetectedHardware = hw,
                        OfficialUrl = url,
                        RecommendedToolNote = note,
                        IsAppInstalled = localApp.IsInstalled,
                        InstalledAppName = localApp.AppName,
                        LaunchCommand = localApp.Launch,
                        LaunchArgs = localApp.Args
                    });
                }
            }

            // A null manufacturer becomes empty and matches no branch. The tests are
            // case-insensitive substring checks, so the first branch whose keyword appears
            // anywhere in the string decides.
            var s = sysManufacturer ?? string.Empty;

            // Scoped to real hardware vendors only — no reckless third-party aggregators.
            if (s.Contains("Dell", StringComparison.OrdinalIgnoreCase))
                AddPortal("Dell Support", "PC Manufacturer (OEM)", $"{sysManufacturer} {sysModel}", "https://www.dell.com/support/home/en-us", "Official Dell Support & Dell Command | Update.", DetectVendorApp("Dell"));
            else if (s.Contains("Lenovo", StringComparison.OrdinalIgnoreCase))
                AddPortal("Lenovo Support", "PC Manufacturer (OEM)", $"{sysManufacturer} {sysModel}", "https://pcsupport.lenovo.com/", "Official Lenovo Vantage / Commercial Vantage & BIOS updates.", DetectVendorApp("Lenovo"));
            else if (s.Contains("HP", StringComparison.OrdinalIgnoreCase) || s.Contains("Hewlett", StringComparison.OrdinalIgnoreCase))
                AddPortal("HP Support", "PC Manufacturer (OEM)", $"{sysManufacturer} {sysModel}", "https://support.hp.com/drivers", "Official HP Support Assistant & verified driver downloads.", DetectVendorApp("HP"));
            else if (s.Contains("ASUS", StringComparison.OrdinalIgnoreCase) || s.Contains("ASUSTeK", StringComparison.OrdinalIgnoreCase))
                AddPortal("ASUS Support", "PC / Motherboard OEM", $"{sysManufacturer} {sysModel}", "https://www.asus.com/support/download-center/", "Official ASUS Download Center for BIOS, chipset, and audio.", DetectVendorApp("ASUS"));
            else if (s.Contains("MSI", StringComparison.OrdinalIgnoreCase) || s.Contains("Micro-Star", StringComparison.OrdinalIgnoreCase))
                AddPortal("MSI Support", "PC / Motherboard OEM", $"{sysManufacturer} {sysModel}", "https://www.msi.com/support/download", "Official MSI Driver & BIOS portal.", DetectVendorApp("MSI"));
            else if (s.Contains("Acer", StringComparison.OrdinalIgnoreCase))
                AddPortal("Acer Support", "PC Manufacturer (OEM)", $"{sysManufacturer} {sysModel}", "https://www.acer.com/support/drivers-and-manuals", "Official Acer Drivers and Manuals.", DetectVendorApp("Acer"));
            else if (s.Contains("Gigabyte", StringComparison.OrdinalIgnoreCase))
                AddPortal("GIGABYTE Support", "Motherboard OEM", $"{sysManufacturer} {sysModel}", "https://www.gigabyte.com/Support", "Official GIGABYTE Support & BIOS portal.", DetectVendorApp("Gigabyte"));
            else if (s.Contains("Microsoft", StringComparison.OrdinalIgnoreCase))
                AddPortal("Microsoft Surface Support", "PC Manufacturer (OEM)", $"{sysManufacturer} {sysModel}", "https://support.microsoft.com/surface", "Official Microsoft Surface driver & firmware packs.", DetectVendorApp("Surface"));

            // Discrete components — scoped strictly to manufacturers actually present in the scanned drivers.
            var combinedHw = string.Join(" ", drivers.Select(d => d.Manufacturer + " " + d.DeviceName));
            // All manufacturer and device names are joined into one string and searched per
            // keyword. These checks are independent ifs, so several component portals can be added
            // in one call.
            if (combinedHw.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                AddPortal("NVIDIA Official Drivers", "Graphics (GPU)", "NVIDIA GPU Detected", "https://www.nvidia.com/en-us/drivers/", "Use NVIDIA App or official Game Ready / Studio WHQL downloads.", DetectVendorApp("NVIDIA"));
            if (combinedHw.Contains("AMD", StringComparison.OrdinalIgnoreCase) || combinedHw.Contains("Radeon", StringComparison.OrdinalIgnoreCase))
                AddPortal("AMD Official Drivers", "Graphics / Chipset", "AMD Hardware Detected", "https://www.amd.com/en/support/download/drivers.html", "Use AMD Software: Adrenalin Edition & official chipset drivers.", DetectVendorApp("AMD"));
            if (combinedHw.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                AddPortal("Intel Driver & Support Assistant", "Chipset / Wi-Fi / Graphics", "Intel Hardware Detected", "https://www.intel.com/content/www/us/en/support/detect.html", "Official Intel DSA for verified Wi-Fi, Bluetooth, and graphics drivers.", DetectVendorApp("Intel"));
            if (combinedHw.Contains("Realtek", StringComparison.OrdinalIgnoreCase))
                AddPortal("Realtek Official Downloads", "Audio / Network", "Realtek Hardware Detected", "https://www.realtek.com/Download/Index?cate_id=193", "Prefer your PC/motherboard OEM audio driver first, or official Realtek Ethernet drivers.", DetectVendorApp("Realtek"));

            return portals;
        }

        /// <summary>
        /// Looks for an installed vendor tool, trying fixed install paths per key first and Start
        /// Menu shortcuts second. The key is upper-cased, so its letter case does not matter. A key
        /// with no case and no shortcut patterns yields (false, '', '', ''), and Args is empty in
        /// every result.
        /// </summary>
        public static (bool IsInstalled, string AppName, string Path, string Args) DetectVendorApp(string vendorKey)
        {
            var key = vendorKey.ToUpperInvariant();
            var candidates = key switch
            {
                "NVIDIA" => new[]
                {
                    (Name: "NVIDIA App", Paths: new[] { @"C:\Program Files\NVIDIA Corporation\NVIDIA App\CEF\NVIDIA App.exe", @"C:\Program Files\NVIDIA Corporation\NVIDIA app\CEF\NVIDIA app.exe" }, Uri: (string?)null),
                    (Name: "NVIDIA GeForce Experience", Paths: new[] { @"C:\Program Files\NVIDIA Corporation\NVIDIA GeForce Experience\NVIDIA GeForce Experience.exe" }, Uri: (string?)null),
                    (Name: "NVIDIA Control Panel", Paths: new[] { @"C:\Program Files\NVIDIA Corporation\Control Panel Client\nvcplui.exe" }, Uri: (string?)null)
                },
                "AMD" => new[]
                {
                    (Name: "AMD Software: Adrenalin Edition", Paths: new[] { @"C:\Program Files\AMD\CNext\CNext\RadeonSoftware.exe" }, Uri: (string?)null)
                },
                "INTEL" => new[]
                {
                    (Name: "Intel Driver & Support Assistant", Paths: new[] { @"C:\Program Files (x86)\Intel\Driver and Support Assistant\DSATray.exe", @"C:\Program Files (x86)\Intel\Driver and Support Assistant\DSAService.exe" }, Uri: (string?)"https://www.intel.com/content/www/us/en/support/intel-driver-support-assistant.html"),
                    (Name: "Intel Graphics Command Center", Paths: new[] { @"C:\Windows\System32\igfxEM.exe" }, Uri: (string?)null)
                },
                "REALTEK" => new[]
                {
                    (Name: "Realtek Audio Console", Paths: new[] { @"C:\Program Files\Realtek\Audio\HDA\RtkNGUI64.exe", @"C:\Program Files\Realtek\Audio\HDA\RAVCpl64.exe" }, Uri: (string?)null)
                },
                "DELL" => new[]
                {
                    (Name: "Dell Command | Update", Paths: new[] { @"C:\Program Files\Dell\CommandUpdate\DellCommandUpdate.exe", @"C:\Program Files (x86)\Dell\CommandUpdate\DellCommandUpdate.exe" }, Uri: (string?)null),
                    (Name: "Dell SupportAssist", Paths: new[] { @"C:\Program Files\Dell\SupportAssistAgent\bin\SupportAssist.exe" }, Uri: (string?)null)
                },
                "LENOVO" => new[]
                {
                    (Name: "Lenovo Vantage", Paths: new[] { @"C:\Program Files (x86)\Lenovo\VantageService\LenovoVantageService.exe" }, Uri: (string?)"lenovo-vantage3:")
                },
                "HP" => new[]
                {
                    (Name: "HP Support Assistant", Paths: new[] { @"C:\Program Files (x86)\HP\HP Support Framework\HPSF.exe", @"C:\Program Files (x86)\Hewlett-Packard\HP Support Framework\HPSF.exe" }, Uri: (string?)null)
                },
                "ASUS" => new[]
                {
                    (Name: "ASUS Armoury Crate", Paths: new[] { @"C:\Program Files\ASUS\ARMOURY CRATE Service\ArmouryCrate.UserSessionHelper.exe" }, Uri: (string?)null)
                },
                "MSI" => new[]
                {
                    (Name: "MSI Center", Paths: new[] { @"C:\Program Files (x86)\MSI\MSI Center\MSI Center.exe" }, Uri: (string?)null)
                },
                _ => Array.Empty<(string Name, string[] Paths, string? Uri)>()
            };

            foreach (var c in candidates)
            {
                foreach (var p in c.Paths)
                {
                    if (File.Exists(p))
                    {
                        // Candidates and paths are tried in order, and the first existing file
                        // wins. When only a vendor's service executable is present (Intel DSA,
                        // Lenovo Vantage), the candidate's address is returned in place of it.
                        if (!string.IsNullOrWhiteSpace(c.Uri) && p.EndsWith("Service.exe", StringComparison.OrdinalIgnoreCase))
                            return (true, c.Name, c.Uri!, string.Empty);
                        // Otherwise the executable path itself becomes the launch command.
                        return (true, c.Name, p, string.Empty);
                    }
                }
            }

            // Reached only when no fixed path exists. The shortcut's full path is returned as the
            // launch target, and its file name without extension as the app name.
            var fileNameMatch = FindVendorStartMenuShortcut(vendorKey);
            if (fileNameMatch is not null)
            {
                return (true, fileNameMatch.Value.AppName, fileNameMatch.Value.Path, string.Empty);
            }

            return (false, string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Searches the all-users Start Menu before the current user's, recursively, with wildcard
        /// patterns per vendor key; the first file found wins.
        /// </summary>
        private static (string AppName, string Path)? FindVendorStartMenuShortcut(string vendorKey)
        {
            var searchRoots = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu),
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu)
            }.Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r));

            // Explicit allowlist of known vendor application shortcut names.
            var appNameGlobs = vendorKey.ToUpperInvariant() switch
            {
                "NVIDIA" => new[] { "NVIDIA App.lnk", "GeForce Experience.lnk", "NVIDIA Control Panel.lnk" },
                "INTEL" => new[] { "Intel*Driver*Support*.lnk", "Intel*Graphics*.lnk" },
                "REALTEK" => new[] { "Realtek*Audio*.lnk" },
                "AMD" => new[] { "AMD Software*.lnk" },
                "DELL" => new[] { "Dell Command*.lnk", "SupportAssist*.lnk" },
                "LENOVO" => new[] { "Lenovo Vantage*.lnk" },
                "HP" => new[] { "HP Support Assistant*.lnk" },
                "ASUS" => new[] { "Armoury Crate*.lnk", "MyASUS*.lnk" },
                "MSI" => new[] { "MSI Center*.lnk" },
                _ => Array.Empty<string>()
            };

            // Keys with no patterns return at once without touching the file system.
            if (appNameGlobs.Length == 0) return null;
            foreach (var root in searchRoots)
            {
                foreach (var glob in appNameGlobs)
                {
                    try
                    {
                        // Enumeration is lazy, so an access error during the recursive walk
                        // surfaces in FirstOrDefault. The empty catch then moves on to the next
                        // pattern.
                        var files = Directory.EnumerateFiles(root, glob, SearchOption.AllDirectories);
                        var match = files.FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(match))
                        {
                            return (Path.GetFileNameWithoutExtension(match), match);
                        }
                    }
                    catch { }
                }
            }

            return null;
        }

        /// <summary>
        /// Launches only vendors present in the catalog from the last audit, matched
        /// case-insensitively. The launch command and URL come from the stored entry, not from the
        /// caller.
        /// </summary>
        public SafetyActionResult LaunchVerifiedVendorPortal(string vendorName)
        {
            OfficialVendorPortal? portal;
            lock (_portalLock)
            {
                // A null name is looked up as empty, which finds nothing.
                _verifiedPortals.TryGetValue(vendorName ?? string.Empty, out portal);
            }

            if (portal is null)
            {
                return new SafetyActionResult { Success = false, Message = $"Blocked: '{vendorName}' was not found in Telsavo's verified manufacturer portal catalog. Refresh Driver Manager and retry." };
            }

            return LaunchVendorPortal(portal.LaunchCommand, portal.OfficialUrl, portal.VendorName);
        }

        /// <summary>
        /// Tries the installed tool first, then the portal URL. The launch command is used only
        /// when it is an existing file, an https address, or starts with the one URI scheme prefix
        /// checked below; otherwise the URL is opened instead.
        /// </summary>
        public static SafetyActionResult LaunchVendorPortal(string launchCommand, string officialUrl, string vendorName)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(launchCommand) && (File.Exists(launchCommand) || launchCommand.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || launchCommand.StartsWith("lenovo-vantage", StringComparison.OrdinalIgnoreCase)))
                {
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = launchCommand,
                        UseShellExecute = true
                    };

                    Process.Start(startInfo);
                    return new SafetyActionResult { Success = true, Message = $"Launched installed {vendorName} application." };
                }

                // The fallback accepts only https URLs; an empty URL or one with another scheme
                // returns a failure without starting anything.
                if (string.IsNullOrWhiteSpace(officialUrl) || !officialUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return new SafetyActionResult { Success = false, Message = "Official vendor URL is missing or invalid." };

                Process.Start(new ProcessStartInfo(officialUrl) { UseShellExecute = true });
                return new SafetyActionResult { Success = true, Message = $"Opened verified official {vendorName} website." };
            }
            catch (Exception ex)
            {
                // Shell-execute failures, such as a missing handler for a scheme, come back as an
                // unsuccessful result rather than an exception.
                return new SafetyActionResult { Success = false, Message = $"Could not open {vendorName}: {ex.Message}" };
            }
        }

        /// <summary>
        /// Returns the first Win32_ComputerSystem instance. A null property gets its own fallback,
        /// and any WMI error or an empty result gives the generic pair.
        /// </summary>
        private (string manufacturer, string model) GetComputerSystem()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
                foreach (ManagementObject obj in searcher.Get())
                {
                    return (
                        obj["Manufacturer"]?.ToString()?.Trim() ?? "PC Manufacturer",
                        obj["Model"]?.ToString()?.Trim() ?? "Windows PC"
                    );
                }
            }
            catch (Exception ex)
            {
                _log.LogError("DriverManagerService", ex);
            }
            return ("PC Manufacturer", "Windows PC");
        }

        /// <summary>
        /// Lists devices with a nonzero ConfigManagerErrorCode, each tagged VerifiedProblem with
        /// its description; WMI errors are logged and return the rows read so far.
        /// </summary>
        private List<DeviceDriverInfo> ScanFaultyDevices()
        {
            var faultyList = new List<DeviceDriverInfo>();
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, PNPClass, Manufacturer, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
                foreach (ManagementObject obj in searcher.Get())
                {
                    // A missing value becomes 0, although the WHERE clause already excludes that
                    // code.
                    uint errCode = Convert.ToUInt32(obj["ConfigManagerErrorCode"] ?? 0);
                    // Code 22, a device disabled in Device Manager according to
                    // DescribeConfigErrorCode, is skipped, so disabled devices are not reported as
                    // faults.
                    if (errCode == 22) continue;

                    faultyList.Add(new DeviceDriverInfo
                    {
                        DeviceName = obj["Name"]?.ToString()?.Trim() ?? "Unknown Hardware Device",
                        DeviceClass = obj["PNPClass"]?.ToString()?.Trim() ?? "Hardware",
                        Manufacturer = obj["Manufacturer"]?.ToString()?.Trim() ?? "Unknown",
                        ConfigErrorCode = errCode,
                        StatusSummary = DescribeConfigErrorCode(errCode),
                        Severity = SeverityTier.VerifiedProblem
                    });
                }
            }
            catch (Exception ex)
            {
                _log.LogError("DriverManagerService", ex);
            }
            return faultyList;
        }

        /// <summary>
        /// Reads every Win32_PnPSignedDriver row with a 30-second WMI timeout. It returns the rows
        /// worth showing, plus the set of all InfNames seen, which the DriverStore listing and the
        /// deletion guard rely on.
        /// </summary>
        private (List<DeviceDriverInfo> tracked, HashSet<string> activeInfNames) ScanSignedDrivers()
        {
            var driverList = new List<DeviceDriverInfo>();
            var activeInfNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var keyDriverClasses = new[] { "DISPLAY", "NET", "MEDIA", "BLUETOOTH", "SCSIADAPTER", "USB", "SYSTEM", "BIOMETRIC" };

            try
            {
                using var searcher = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\cimv2"), new ObjectQuery("SELECT DeviceName, DeviceClass, Manufacturer, DriverVersion, DriverDate, InfName, IsSigned, Signer FROM Win32_PnPSignedDriver"), WmiQuery.CreateOptions(TimeSpan.FromSeconds(30)));
                using var coll = searcher.Get();
                foreach (ManagementBaseObject obj in coll)
                {
                    // Each row is disposed after use, along with the collection.
                    using var o = obj;
                    // The INF is recorded before the name and class filters, so packages bound to
                    // nameless or non-key devices are still counted as active.
                    var inf = o["InfName"]?.ToString()?.Trim() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(inf))
                    {
                        activeInfNames.Add(inf);
                    }

                    var devName = o["DeviceName"]?.ToString()?.Trim();
                    var devClass = o["DeviceClass"]?.ToString()?.Trim() ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(devName)) continue;

                    // A missing IsSigned value is treated as signed.
                    bool isSigned = Convert.ToBoolean(o["IsSigned"] ?? true);
                    // A row is kept when its class, upper-cased, is one of the key classes, or
                    // when the driver is unsigned, whatever its class.
                    bool isKey = keyDriverClasses.Contains(devClass.ToUpperInvariant()) || !isSigned;
                    if (!isKey) continue;

                    DateTime? drvDate = null;
                    var rawDate = o["DriverDate"]?.ToString();
                    if (!string.IsNullOrEmpty(rawDate))
                    {
                        // DriverDate is a CIM datetime string; a malformed value leaves the date
                        // null.
                        try { drvDate = ManagementDateTimeConverter.ToDateTime(rawDate); } catch { }
                    }

                    driverList.Add(new DeviceDriverInfo
                    {
                        DeviceName = devName,
                        DeviceClass = devClass,
                        Manufacturer = o["Manufacturer"]?.ToString()?.Trim() ?? "Unknown",
                        DriverVersion = o["DriverVersion"]?.ToString()?.Trim() ?? string.Empty,
                        DriverDate = drvDate,
                        // InfName is Windows' own binding metadata for installed devices — the most trustworthy
                        // signal that a driver is bound to real hardware.
                        InfName = inf,
                        IsSigned = isSigned,
                        Signer = o["Signer"]?.ToString()?.Trim() ?? (isSigned ? "Verified Signer" : "Unsigned"),
                        StatusSummary = isSigned ? "WHQL / Digitally Signed" : "Unsigned driver — verify source",
                        Severity = isSigned ? SeverityTier.Healthy : SeverityTier.PotentialIssue
                    });
                }
            }
            catch (Exception ex)
            {
                _log.LogError("DriverManagerService", ex);
            }

            // Collapse duplicate rows of the same device name and driver version
            // so the list shows each real device/version once.
            var ordered = driverList
                .GroupBy(d => $"{d.DeviceName}|{d.DriverVersion}", StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderByDescending(d => d.Severity)
                .ThenBy(d => d.DeviceClass)
                .ThenBy(d => d.DeviceName)
                .ToList();

            // Rows come out by descending Severity value, then class, then name, keeping the first
            // row of each name/version group. If the query throws partway, the rows read before
            // the error are still returned with every InfName gathered so far.
            return (ordered, activeInfNames);
        }

        /// <summary>
        /// Lists pending driver updates from the Windows Update Agent. Every failure path returns
        /// an empty or partial list with a note instead of throwing.
        /// </summary>
        private (List<WuaDriverUpdateInfo> updates, string note) QueryWindowsUpdateDrivers()
        {
            var list = new List<WuaDriverUpdateInfo>();
            try
            {
                var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (sessionType == null)
                {
                    return (list, "Windows Update Agent COM interface is not registered on this PC.");
                }

                dynamic session = Activator.CreateInstance(sessionType)!;
                if (session == null)
                {
                    return (list, "Could not create Windows Update session.");
                }

                try
                {
                    dynamic searcher = session.CreateUpdateSearcher();
                    // Uses the same search criteria as the install path, so an update listed here
                    // with a real id can be matched there.
                    dynamic searchResult = searcher.Search("IsInstalled=0 and Type='Driver'");
                    int count = (int)searchResult.Updates.Count;
                    for (int i = 0; i < count; i++)
                    {
                        dynamic u = searchResult.Updates.Item(i);
                        list.Add(new WuaDriverUpdateInfo
                        {
                            UpdateId = TryDynamicString(() => (string?)u.Identity?.UpdateID) ?? $"wua_{i}",
                            Title = u.Title?.ToString() ?? "Official Driver Update",
                            DriverClass = TryDynamicString(() => (string?)u.DriverClass) ?? "Hardware",
                            DriverManufacturer = TryDynamicString(() => (string?)u.DriverManufacturer) ?? "Microsoft / OEM",
                            DriverModel = TryDynamicString(() => (string?)u.DriverModel) ?? string.Empty,
                            DriverVerDate = TryDynamicString(() => (string?)u.DriverVerDate) ?? string.Empty,
                            MaxDownloadSizeBytes = TryDynamicLong(() => Convert.ToInt64(u.MaxDownloadSize)),
                            IsMandatory = TryDynamicBool(() => Convert.ToBoolean(u.IsMandatory))
                        });
                    }

                    var note = list.Count == 0
                        ? "Microsoft Windows Update reports no pending WHQL driver updates for your hardware."
                        : $"Microsoft Windows Update found {list.Count} official WHQL-certified driver update(s).";

                    return (list, note);
                }
                finally
                {
                    // Released in the inner finally, so the session is freed even when the loop
                    // throws and control passes to the outer catch.
                    if (session != null && Marshal.IsComObject(session))
                    {
                        Marshal.ReleaseComObject(session);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogError("WUA.DriverSearch", ex);
                // Any exception, including one thrown inside the loop, returns the updates read so
                // far together with the offline note.
                return (list, "Could not reach Windows Update online right now (offline or service busy). Official manufacturer links below remain available.");
            }
        }

        /// <summary>
        /// Runs pnputil /enum-drivers, parses the output, then adds on-disk sizes for superseded
        /// packages only. The synchronous wait blocks the calling thread, which in the audit is
        /// already a thread-pool thread.
        /// </summary>
        private List<DriverStorePackageInfo> EnumerateDriverStorePackages(HashSet<string> activeInfNames)
        {
            try
            {
                // pnputil /enum-drivers can block; use the same bounded runner as export/delete.
                var result = ProcessRunner.RunAsync("pnputil.exe", new[] { "/enum-drivers" }, PnpUtilTimeout).GetAwaiter().GetResult();
                // A timeout or start failure is logged as info rather than error and yields an
                // empty list.
                if (!result.Completed)
                {
                    _log.LogInfo("DriverManagerService", result.FailureDescription("pnputil /enum-drivers"));
                    return new List<DriverStorePackageInfo>();
                }
                var packages = ParsePnpUtilEnumOutput(result.StandardOutput, activeInfNames);

                // Enrich with physical file sizes by querying the file repository if available
                if (Directory.Exists(@"C:\Windows\System32\DriverStore\FileRepository"))
                {
                    try
                    {
                        // Repository folders are matched to packages by the original INF name
                        // followed by an underscore.
                        var baseDirs = Directory.GetDirectories(@"C:\Windows\System32\DriverStore\FileRepository");
                        foreach (var pkg in packages.Where(p => p.IsSupersededOld))
                        {
                            var prefix = pkg.OriginalName + "_";
                            // Only the first matching folder is measured, e.g. for original name
                            // net1.inf any folder whose name starts with 'net1.inf_' qualifies.
                            var matches = baseDirs.Where(d => Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
                            if (matches.Count > 0)
                            {
                                long size = 0;
                                try
                                {
                                    // Files are summed recursively; if enumeration fails partway,
                                    // the partial total is still stored.
                                    foreach (var file in Directory.EnumerateFiles(matches[0], "*", SearchOption.AllDirectories))
                                    {
                                        size += new FileInfo(file).Length;
                                    }
                                }
                                catch { }
                                // Packages with no matching folder keep their default size, and an
                                // error listing the repository leaves every size unset.
                                pkg.EstimatedSizeBytes = size;
                            }
                        }
                    }
                    catch { }
                }

                return packages;
            }
            catch (Exception ex)
            {
                _log.LogError("DriverManagerService", ex);
                return new List<DriverStorePackageInfo>();
            }
        }

        private static string ExtractField(string block, string label)
        {
            var m = Regex.Match(block, Regex.Escape(label) + @"\s*:\s*(.+)", RegexOptions.IgnoreCase);
            if (!m.Success)
            {
                return string.Empty;
            }
            return m.Groups[1].Value.Trim();
        }

        /// <summary>
        /// Version.TryParse needs two to four numeric parts, so text such as '' or 'v2' becomes 0.0
        /// and sorts below any real version.
        /// </summary>
        private static Version ParseComparableVersion(string raw)
        {
            if (!Version.TryParse(raw, out Version? v))
            {
                return new Version(0, 0);
            }
            return v;
        }

        /// <summary>
        /// Wraps a dynamic COM property read. Any exception, including a missing member, becomes
        /// null, so one odd update does not abort the listing.
        /// </summary>
        private static string? TryDynamicString(Func<string?> fn)
        {
            try { return fn(); } catch { return null; }
        }

        /// <summary>
        /// Same pattern as TryDynamicString, returning 0 on failure.
        /// </summary>
        private static long TryDynamicLong(Func<long> fn)
        {
            try { return fn(); } catch { return 0; }
        }

        /// <summary>
        /// Same pattern, returning false on failure, so an unreadable flag counts as not set.
        /// </summary>
        private static bool TryDynamicBool(Func<bool> fn)
        {
            try { return fn(); } catch { return false; }
        }
    }
}
