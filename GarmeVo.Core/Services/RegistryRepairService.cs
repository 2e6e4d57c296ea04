/*
 * Finds registry configuration entries whose command or path points at a local executable that the
 * resolver reports as stale, records them as issues, and later deletes a chosen subset after
 * writing a .reg backup that can be imported again. ScanAsync runs four scanners: App Paths (in
 * both hives), per-user open-command keys, the per-user Run key and the MuiCache. Each scanner
 * passes its raw strings through ExtractExecutablePath, and the sorted result becomes the only set
 * that RepairIssuesAsync will act on. Repair re-checks every item with IsWhitelistedRepairSubKey,
 * builds the backup through BuildRegBackupDocument and FormatRegValueLine, then deletes HKCU items
 * directly and HKLM items either directly or through the elevated helper. RestoreFromBackupAsync
 * hands a file to reg.exe only when it sits inside the backup directory and passes
 * ValidateRegBackupDocument, which applies the same whitelist to every section header.
 */
using System.Globalization;
using System.IO;
using System.Text;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;
using Microsoft.Win32;

namespace GarmeVo.Core.Services;

/// <summary>
/// Conservative Windows Registry broken-reference detection and safe remediation.
///
/// SAFETY GUARANTEES:
/// - Scans configuration locations only: App Paths, HKCU Run values, per-user file
///   associations (HKCU\Software\Classes), and HKCU MuiCache friendly-name cache.
/// - Never scans/modifies CLSID trees, COM registrations, AppModel, ActiveSetup,
///   Uninstall, Winlogon, BHO/ShellExecuteHooks, or any security/credential/system
///   management-critical branch.
/// - Every repair saves a reversible .reg backup FIRST and refuses execution if the
///   backup cannot be created. Imports of previously generated backups are strictly
///   validated before reg.exe import.
/// </summary>
public sealed class RegistryRepairService
{
    /// <summary>
    /// Supplies the backup and base directories and the action log; scanner and repair errors are
    /// written here.
    /// </summary>
    private readonly ActionLogService _log;
    /// <summary>
    /// Guards every read and replacement of _lastScannedIssues, since ScanAsync fills it from a
    /// pool thread while repairs may read it.
    /// </summary>
    private readonly object _scanLock = new();
    /// <summary>
    /// Maps issue Id to issue from the most recent scan, ignoring case; repairs act only on Ids
    /// found here, so an Id no scan produced is ignored.
    /// </summary>
    private Dictionary<string, RegistryIssueInfo> _lastScannedIssues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Upper bound passed to ProcessRunner for each reg.exe import.
    /// </summary>
    public static readonly TimeSpan RegToolTimeout = TimeSpan.FromMinutes(1);

    public RegistryRepairService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Entirely strictly read-only scan returning genuine broken references only.
    /// </summary>
    public Task<RegistryScanResult> ScanAsync()
    {
        // Task.Run moves the blocking registry reads and file checks onto a pool thread.
        return Task.Run(() =>
        {
            var issues = new List<RegistryIssueInfo>();
            var totalChecked = 0;

            // One try covers all scanners, so an exception escaping one of them skips the scanners
            // after it, but issues already collected are still sorted, stored and reported. Each
            // scanner returns its own count of inspected references, and these counts are summed
            // into TotalChecked.
            try
            {
                totalChecked += ScanAppPaths(Registry.CurrentUser, "HKCU", requiresAdmin: false, issues);
                totalChecked += ScanAppPaths(Registry.LocalMachine, "HKLM", requiresAdmin: true, issues);
                totalChecked += ScanBrokenUserFileAssociations(issues);
                totalChecked += ScanBrokenUserStartupEntries(issues);
                totalChecked += ScanStaleMuiCache(issues, maxIssues: 50);
            }
            catch (Exception ex)
            {
                _log.LogError("RegistryRepairService", ex);
            }

            // Orders by the Severity enum value descending, then by category and title ignoring
            // case.
            var sorted = issues
                .OrderByDescending(i => i.Severity)
                .ThenBy(i => i.Category, StringComparer.OrdinalIgnoreCase)
                .ThenBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Replaces the whole map in one assignment under the lock, so a repair never sees a
            // half-built set. ToDictionary throws on a repeated Id; each scanner's Id joins a kind
            // prefix, the hive label and the subkey or value name.
            lock (_scanLock)
            {
                _lastScannedIssues = sorted.ToDictionary(
                    i => i.Id,
                    i => i,
                    StringComparer.OrdinalIgnoreCase);
            }

            var isAdmin = ElevationHelper.IsAdministrator();
            // Only ScanAppPaths on HKLM sets RequiresAdmin, so this counts machine-wide App Paths
            // issues; the notice stays empty when there are none or the process is already
            // elevated.
            var hklmIssues = sorted.Count(i => i.RequiresAdmin);
            var adminNotice = hklmIssues > 0 && !isAdmin
                ? $"{hklmIssues} machine-wide (HKLM) issue(s) require Administrator mode to repair. Current-user (HKCU) issues can be repaired immediately."
                : string.Empty;

            var summary = sorted.Count == 0
                ? $"Checked {totalChecked} Windows registry configuration references — no genuine broken entries found."
                : $"Checked {totalChecked} references and found {sorted.Count} genuine broken configuration entry(ies). All repairs automatically save a reversible .reg backup first.";

            return new RegistryScanResult
            {
                ScannedAtUtc = DateTime.UtcNow,
                TotalChecked = totalChecked,
                Issues = sorted,
                Summary = summary,
                AdminNotice = adminNotice
            };
        });
    }

    /// <summary>
    /// Backs up selected entries into a reversible .reg document BEFORE applying safe removal.
    /// </summary>
    public async Task<SafetyActionResult> RepairIssuesAsync(List<string> issueIds)
    {
        // Null and empty selections are refused before any state is read.
        if (issueIds == null || issueIds.Count == 0)
        {
            return new SafetyActionResult { Success = false, Message = "No registry issues were selected for repair." };
        }

        Dictionary<string, RegistryIssueInfo> snapshot;
        // Copies the map under the lock, so a later scan that replaces _lastScannedIssues does not
        // change which items this call repairs.
        lock (_scanLock)
        {
            snapshot = new Dictionary<string, RegistryIssueInfo>(_lastScannedIssues, StringComparer.OrdinalIgnoreCase);
        }

        // An empty map triggers one fresh scan, and its result is copied again; if that scan also
        // finds nothing, every selected Id misses below.
        if (snapshot.Count == 0)
        {
            await ScanAsync();
            lock (_scanLock)
            {
                snapshot = new Dictionary<string, RegistryIssueInfo>(_lastScannedIssues, StringComparer.OrdinalIgnoreCase);
            }
        }

        // Duplicate Ids collapse ignoring case and unknown Ids are dropped without a message; only
        // issues taken from the snapshot carry hive, subkey and value details into the repair.
        var targets = issueIds
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(snapshot.ContainsKey)
            .Select(id => snapshot[id])
            .ToList();

        if (targets.Count == 0)
        {
            return new SafetyActionResult { Success = false, Message = "Selected issues are no longer present. Please run a fresh Registry scan." };
        }

        var isAdmin = ElevationHelper.IsAdministrator();
        var errors = new List<string>();
        var eligible = new List<RegistryIssueInfo>();

        foreach (var item in targets)
        {
            // Re-checks the stored hive and subkey against the same whitelist that restores use; a
            // refused item is reported in the warnings and is never backed up or touched.
            if (!IsWhitelistedRepairSubKey(item.Hive, item.SubKey))
            {
                errors.Add($"Blocked '{item.Title}' by Telsavo Registry Safety Guard.");
                continue;
            }
            eligible.Add(item);
        }

        if (eligible.Count == 0)
        {
            return new SafetyActionResult
            {
                Success = false,
                Warnings = errors,
                Message = errors.FirstOrDefault() ?? "No eligible issues could be repaired with current permissions."
            };
        }

        // Automatic reversible backup: MANDATORY first step.
        Directory.CreateDirectory(_log.BackupDirectory);
        // The name uses local time with one-second resolution in yyyyMMdd-HHmmss form.
        var backupFileName = $"reg-backup-{DateTime.Now:yyyyMMdd-HHmmss}.reg";
        var backupPath = Path.Combine(_log.BackupDirectory, backupFileName);

        // The backup is written before any deletion; if building or writing it throws, the method
        // returns with nothing deleted. Encoding.Unicode writes UTF-16 with a byte-order mark, the
        // encoding regedit's version 5.00 format uses.
        try
        {
            var backupDocument = BuildRegBackupDocument(eligible);
            await File.WriteAllTextAsync(backupPath, backupDocument, Encoding.Unicode);
        }
        catch (Exception ex)
        {
            _log.LogError("RegistryRepair.Backup", ex);
            return new SafetyActionResult { Success = false, Message = "Aborted repair because automatic .reg backup could not be created: " + ex.Message };
        }

        var repaired = 0;
        // Items are split on the stored hive label: anything not labelled HKLM is treated as
        // current-user, matching how FullHiveName and the backup pick a hive.
        var hklmNeeded = eligible.Where(i => i.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)).ToList();
        var hkcuList = eligible.Where(i => !i.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)).ToList();

        if (hkcuList.Count > 0)
        {
            // Deletions run one after another on a pool thread, and the caller awaits them before
            // it reads repaired or errors again.
            await Task.Run(() =>
            {
                foreach (var item in hkcuList)
                {
                    try
                    {
                        // Whole-subkey issues (App Paths and open-command keys) remove the tree;
                        // with throwOnMissingSubKey false, a key that is already gone still counts
                        // as repaired.
                        if (item.DeleteEntireSubKey)
                        {
                            Registry.CurrentUser.DeleteSubKeyTree(item.SubKey, throwOnMissingSubKey: false);
                            repaired++;
                        }
                        else
                        {
                            // Value issues (Run and MuiCache) delete a single value, and
                            // "(Default)" is mapped back to the empty name of the unnamed value.
                            // The count rises whenever the key opens, even if the value had
                            // already gone.
                            using var key = Registry.CurrentUser.OpenSubKey(item.SubKey, writable: true);
                            if (key != null)
                            {
                                var valueName = item.ValueName == "(Default)" ? string.Empty : item.ValueName;
                                key.DeleteValue(valueName, throwOnMissingValue: false);
                                repaired++;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one item is recorded and the loop moves on, so one denied
                        // key does not stop the rest.
                        errors.Add($"Could not repair '{item.Title}': {ex.Message}");
                        _log.LogError($"RegistryRepair:{item.Id}", ex);
                    }
                }
            });
        }

        if (hklmNeeded.Count > 0)
        {
            if (isAdmin)
            {
                await Task.Run(() =>
                {
                    foreach (var item in hklmNeeded)
                    {
                        try
                        {
                            // HKLM items are always removed as whole subkey trees; the whitelist
                            // admits only App Paths subkeys for HKLM, and ScanAppPaths sets
                            // DeleteEntireSubKey for those issues.
                            Registry.LocalMachine.DeleteSubKeyTree(item.SubKey, throwOnMissingSubKey: false);
                            repaired++;
                        }
                        catch (Exception ex)
                        {
                            errors.Add($"Could not repair '{item.Title}': {ex.Message}");
                            _log.LogError($"RegistryRepair:{item.Id}", ex);
                        }
                    }
                });
            }
            else
            {
                // Defensive whitelist: only relative App Paths subkeys are ever forwarded.
                var helperResult = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest
                {
                    Action = ElevatedActions.RepairHklmAppPaths,
                    Targets = hklmNeeded.Select(i => i.SubKey).ToList(),
                    Parameters = { [ActionLogService.ElevatedDataDirParameter] = _log.BaseDirectory }
                });

                // Without elevation, the relative subkey paths go to the elevated helper together
                // with the base directory. The helper's reported count is added to the same total,
                // and its failure message and warnings join the errors list.
                repaired += helperResult.ItemsAffected;

                if (!helperResult.Success && !string.IsNullOrWhiteSpace(helperResult.Message))
                {
                    errors.Add(helperResult.Message);
                }

                if (helperResult.Warnings.Count > 0)
                {
                    errors.AddRange(helperResult.Warnings);
                }
            }
        }

        // The log entry is written even when nothing was repaired, and it names the backup file as
        // undo data.
        await _log.RecordAsync(new ActionLogEntry
        {
            Category = "RegistryRepair",
            ActionType = "RepairRegistryIssues",
            Summary = $"Safely repaired {repaired} broken Windows Registry reference(s) with automatic .reg backup ({backupFileName})",
            ItemsCount = repaired,
            Reversible = true,
            UndoData = backupPath
        });

        // Success means at least one item counted as repaired; warnings can be present either way.
        return new SafetyActionResult
        {
            Success = repaired > 0,
            ItemsAffected = repaired,
            UndoId = backupPath,
            Warnings = errors,
            Message = repaired > 0
                ? $"Safely repaired {repaired} broken registry reference(s). Reversible backup saved to {backupFileName}."
                : "No registry entries were modified. See error details."
        };
    }

    // ---------------------------------------------------------------
    // Detection scanners (read only)
    // ---------------------------------------------------------------

    private static int ScanAppPaths(RegistryKey hiveRoot, string hiveLabel, bool requiresAdmin, List<RegistryIssueInfo> issues)
    {
        // Counts every App Paths subkey, readable or not, and adds an issue when the default value
        // parses to a local executable the resolver reports as stale. The same routine serves both
        // hives: hiveLabel feeds the Id, Hive and full path, and requiresAdmin is copied onto each
        // issue.
        var checked_ = 0;
        using var appPaths = hiveRoot.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths");
        if (appPaths == null)
        {
            return 0;
        }

        foreach (var subName in appPaths.GetSubKeyNames())
        {
            checked_++;
            try
            {
                var subKeyPath = @"Software\Microsoft\Windows\CurrentVersion\App Paths\" + subName;
                using var child = hiveRoot.OpenSubKey(subKeyPath);
                // A missing child key or a non-string default value yields null, which
                // ExtractExecutablePath also returns as null, so the subkey is skipped.
                var raw = child?.GetValue(null) as string;
                var exePath = ExtractExecutablePath(raw);
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    continue;
                }

                if (ShortcutResolver.EvaluateTarget(exePath).IsStale)
                {
                    var fullHive = FullHiveName(hiveLabel);
                    // For example, subkey app.exe in HKCU gives Id apppath|HKCU|app.exe and SubKey
                    // ending App Paths\app.exe, which passes the App Paths prefix in
                    // IsWhitelistedRepairSubKey.
                    issues.Add(new RegistryIssueInfo
                    {
                        Id = $"apppath|{hiveLabel}|{subName}",
                        Category = "Broken App Path",
                        Title = $"Broken App Path: {subName}",
                        RegistryPath = $@"{fullHive}\{subKeyPath}",
                        ValueName = "(Default)",
                        BrokenTarget = exePath,
                        Explanation = $"Windows registers '{subName}' under App Paths so Run/Shell commands can launch it, but its executable no longer exists at '{exePath}'. This typically happens after an incomplete uninstall.",
                        RecommendedRepair = "Remove this orphaned App Paths subkey. A reversible .reg backup is saved automatically before removal.",
                        Severity = SeverityTier.PotentialIssue,
                        RequiresAdmin = requiresAdmin,
                        Hive = hiveLabel,
                        SubKey = subKeyPath,
                        DeleteEntireSubKey = true
                    });
                }
            }
            catch
            {
                // One unreadable registry subkey must not abort scanning.
            }
        }

        return checked_;
    }

    /// <summary>
    /// Walks the top-level names under HKCU\Software\Classes and checks only those that have a
    /// shell\open\command key. The count covers only names whose open-command key exists, and an
    /// issue deletes just that command key, not the whole class.
    /// </summary>
    private static int ScanBrokenUserFileAssociations(List<RegistryIssueInfo> issues)
    {
        var checked_ = 0;
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes");
        if (classes == null)
        {
            return 0;
        }

        foreach (var progId in classes.GetSubKeyNames())
        {
            // Only validate handlers that look like actual application associations,
            // never CLSIDs, COM, or system component registrations.
            if (progId.StartsWith("CLSID", StringComparison.OrdinalIgnoreCase)
                || progId.StartsWith("WOW6432Node", StringComparison.OrdinalIgnoreCase)
                || progId.StartsWith("Local Settings", StringComparison.OrdinalIgnoreCase)
                || progId.StartsWith("Interface", StringComparison.OrdinalIgnoreCase)
                || progId.StartsWith("TypeLib", StringComparison.OrdinalIgnoreCase)
                || progId.StartsWith("AppID", StringComparison.OrdinalIgnoreCase)
                || progId.StartsWith("*", StringComparison.OrdinalIgnoreCase))
            {
                // StartsWith matches prefixes, so a name such as TypeLibViewer is skipped as well
                // as TypeLib itself.
                continue;
            }

            try
            {
                var openCommandPath = $@"Software\Classes\{progId}\shell\open\command";
                using var openCmd = Registry.CurrentUser.OpenSubKey(openCommandPath);
                if (openCmd == null)
                {
                    continue;
                }

                checked_++;
                var rawCommand = openCmd.GetValue(null) as string;
                var exePath = ExtractExecutablePath(rawCommand);
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    continue;
                }

                if (ShortcutResolver.EvaluateTarget(exePath).IsStale)
                {
                    // The stored SubKey starts with Software\Classes\ and ends in
                    // \shell\open\command, the shape IsWhitelistedRepairSubKey accepts for HKCU.
                    var fullKey = $@"HKEY_CURRENT_USER\{openCommandPath}";
                    issues.Add(new RegistryIssueInfo
                    {
                        Id = $"fileassoc|HKCU|{progId}",
                        Category = "Broken File Association",
                        Title = $"Broken Open Handler: {progId}",
                        RegistryPath = fullKey,
                        ValueName = "(Default)",
                        BrokenTarget = exePath,
                        Explanation = $"Your user file/protocol handler '{progId}' is configured to open items with '{exePath}', which no longer exists on this drive. Clicking associated files or links can fail with a missing application error.",
                        RecommendedRepair = "Remove the broken user open-command key so Windows can fall back cleanly to valid handlers. A .reg backup is saved first.",
                        Severity = SeverityTier.VerifiedProblem,
                        RequiresAdmin = false,
                        Hive = "HKCU",
                        SubKey = openCommandPath,
                        DeleteEntireSubKey = true
                    });
                }
            }
            catch
            {
            }
        }

        return checked_;
    }

    private static int ScanBrokenUserStartupEntries(List<RegistryIssueInfo> issues)
    {
        // Checks each named value of the HKCU Run key; the unnamed default value is neither
        // checked nor counted. Each issue targets a single value, so repair deletes that value and
        // leaves the Run key in place.
        var checked_ = 0;
        using var runKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (runKey == null)
        {
            return 0;
        }

        foreach (var valueName in runKey.GetValueNames())
        {
            if (string.IsNullOrWhiteSpace(valueName))
            {
                continue;
            }

            checked_++;
            try
            {
                // Non-string values become null and are skipped after being counted.
                var raw = runKey.GetValue(valueName) as string;
                var exePath = ExtractExecutablePath(raw);
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    continue;
                }

                if (ShortcutResolver.EvaluateTarget(exePath).IsStale)
                {
                    issues.Add(new RegistryIssueInfo
                    {
                        Id = $"run|HKCU|{valueName}",
                        Category = "Broken Startup Reference",
                        Title = $"Broken Startup Entry: {valueName}",
                        RegistryPath = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run",
                        ValueName = valueName,
                        BrokenTarget = exePath,
                        Explanation = $"Windows tries to launch '{valueName}' at every sign-in, but its executable '{exePath}' no longer exists. This causes silent startup failures and clutter.",
                        RecommendedRepair = "Remove this broken Run value (with automatic .reg backup).",
                        Severity = SeverityTier.PotentialIssue,
                        RequiresAdmin = false,
                        Hive = "HKCU",
                        SubKey = @"Software\Microsoft\Windows\CurrentVersion\Run",
                        DeleteEntireSubKey = false
                    });
                }
            }
            catch
            {
            }
        }

        return checked_;
    }

    private static int ScanStaleMuiCache(List<RegistryIssueInfo> issues, int maxIssues)
    {
        // total counts every value name except blank ones and LangID, even after the cap is
        // reached, while added stops new issues once it reaches maxIssues (50 from ScanAsync).
        var total = 0;
        var added = 0;
        using var cache = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache");
        if (cache == null)
        {
            return 0;
        }

        foreach (var valueName in cache.GetValueNames())
        {
            if (string.IsNullOrWhiteSpace(valueName) || valueName.Equals("LangID", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            total++;
            if (added >= maxIssues)
            {
                continue;
            }

            // Only names ending in .FriendlyAppName or .ApplicationCompany are treated as paths;
            // for example, C:\Tools\app.exe.FriendlyAppName becomes C:\Tools\app.exe. Other names
            // are counted but never reported.
            var entryPath = valueName;
            if (entryPath.EndsWith(".FriendlyAppName", StringComparison.OrdinalIgnoreCase))
            {
                entryPath = entryPath[..^".FriendlyAppName".Length];
            }
            else if (entryPath.EndsWith(".ApplicationCompany", StringComparison.OrdinalIgnoreCase))
            {
                entryPath = entryPath[..^".ApplicationCompany".Length];
            }
            else
            {
                continue;
            }

            // The stripped name goes through the same parser as commands, so protected and
            // non-local paths are filtered here too.
            var exePath = ExtractExecutablePath(entryPath);
            if (string.IsNullOrWhiteSpace(exePath) || !ShortcutResolver.EvaluateTarget(exePath).IsStale)
            {
                continue;
            }

            var exeName = Path.GetFileName(exePath);
            // ValueName keeps the full suffixed name, so repair deletes exactly this cached entry
            // and leaves its companion suffix alone.
            issues.Add(new RegistryIssueInfo
            {
                Id = $"muicache|HKCU|{valueName}",
                Category = "Stale App Cache Reference",
                Title = $"Stale Shell Name Cache: {exeName}",
                RegistryPath = @"HKEY_CURRENT_USER\Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
                ValueName = valueName,
                BrokenTarget = exePath,
                Explanation = $"Windows Shell MuiCache still stores a display label for '{exeName}' pointing to '{exePath}', which has been removed from this drive.",
                RecommendedRepair = "Optional safe cleanup: removes only this stale cached label with an automatic .reg backup.",
                Severity = SeverityTier.OptionalSuggestion,
                RequiresAdmin = false,
                Hive = "HKCU",
                SubKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache",
                DeleteEntireSubKey = false
            });
            added++;
        }

        return total;
    }

    public static string? ExtractExecutablePath(string? rawCommand)
    {
        // Reduces a command line or path string to the absolute local path of its executable, or
        // returns null when none is found or the path is excluded; callers treat null as nothing
        // to check.
        if (string.IsNullOrWhiteSpace(rawCommand))
        {
            return null;
        }

        // Variables such as %ProgramFiles% are expanded before parsing; an unknown variable stays
        // as written and then normally fails the drive-letter check.
        var expanded = Environment.ExpandEnvironmentVariables(rawCommand.Trim());

        // URLs, shell: targets and UNC paths are never treated as local executables.
        if (expanded.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || expanded.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || expanded.StartsWith("shell:", StringComparison.OrdinalIgnoreCase)
            || expanded.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return null;
        }

        string candidate;
        // The quoted form takes the text up to the next quote: "C:\Program Files\App\app.exe" --x
        // gives C:\Program Files\App\app.exe.
        if (expanded.StartsWith('"'))
        {
            var closingQuote = expanded.IndexOf('"', 1);
            // An index of -1 means there is no closing quote and 1 means the quotes are empty;
            // both return null.
            if (closingQuote <= 1)
            {
                return null;
            }
            candidate = expanded.Substring(1, closingQuote - 1).Trim();
        }
        else
        {
            // Unquoted paths may contain spaces, so the path ends at the earliest executable
            // extension followed by whitespace or the end of the string: C:\Program
            // Files\App\app.exe /min yields C:\Program Files\App\app.exe. Each extension is looked
            // for only at its first occurrence.
            var executableExtensions = new[] { ".exe", ".bat", ".cmd", ".com", ".msc" };
            var earliestIndex = -1;
            var extLength = 0;

            foreach (var ext in executableExtensions)
            {
                var index = expanded.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
                if (index > 0)
                {
                    var after = index + ext.Length;
                    if (after == expanded.Length || char.IsWhiteSpace(expanded[after]))
                    {
                        if (earliestIndex < 0 || index < earliestIndex)
                        {
                            earliestIndex = index;
                            extLength = ext.Length;
                        }
                    }
                }
            }

            // With no match, the first space-separated token is used; for example, C:\Tools\run.pl
            // arg gives C:\Tools\run.pl, which the extension check below then rejects.
            candidate = earliestIndex > 0
                ? expanded.Substring(0, earliestIndex + extLength).Trim()
                : expanded.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        }

        // Conservative validation: absolute local paths only.
        if (candidate.Length < 4 || candidate[1] != ':' || (candidate[2] != '\\' && candidate[2] != '/'))
        {
            // Index 1 must be a colon and index 2 a separator, so relative paths, C:app.exe and
            // bare file names return null.
            return null;
        }

        // .msc can end the candidate in the search above but is absent from this list, so such
        // commands still return null.
        var candidateExtension = Path.GetExtension(candidate);
        if (!candidateExtension.Equals(".exe", StringComparison.OrdinalIgnoreCase)
            && !candidateExtension.Equals(".bat", StringComparison.OrdinalIgnoreCase)
            && !candidateExtension.Equals(".cmd", StringComparison.OrdinalIgnoreCase)
            && !candidateExtension.Equals(".com", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Core Windows / protected locations are protected from cleanup targeting.
        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // The trailing backslash stops a sibling folder from matching: with a Windows directory of
        // C:\Windows, C:\Windows\a.exe is excluded but C:\Windows2\a.exe is not.
        if (!string.IsNullOrEmpty(windowsDir)
            && candidate.StartsWith(windowsDir + @"\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        // Any path containing a WindowsApps folder segment is excluded, and PathGuard's protected
        // list is applied last.
        if (candidate.Contains(@"\WindowsApps\", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        if (PathGuard.IsProtectedSecurityPath(candidate))
        {
            return null;
        }

        return candidate;
    }

    // ---------------------------------------------------------------
    // Safety guard and reversible backup/restore
    // ---------------------------------------------------------------

    public static bool IsWhitelistedRepairSubKey(string hive, string subKey)
    {
        // Decides which hive and subkey pairs repair may delete and a restored backup may write.
        // An empty subkey is refused outright, so a hive root never qualifies.
        if (string.IsNullOrWhiteSpace(subKey))
        {
            return false;
        }

        if (hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase))
        {
            // HKLM admits only subkeys below App Paths; the trailing backslash in the prefix
            // refuses the App Paths key itself.
            return subKey.StartsWith(@"Software\Microsoft\Windows\CurrentVersion\App Paths\", StringComparison.OrdinalIgnoreCase);
        }

        // HKCU whitelist only.
        return hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase)
            && (subKey.StartsWith(@"Software\Microsoft\Windows\CurrentVersion\App Paths\", StringComparison.OrdinalIgnoreCase)
                || subKey.Equals(@"Software\Microsoft\Windows\CurrentVersion\Run", StringComparison.OrdinalIgnoreCase)
                || subKey.Equals(@"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache", StringComparison.OrdinalIgnoreCase)
                || (subKey.StartsWith(@"Software\Classes\", StringComparison.OrdinalIgnoreCase)
                    && subKey.EndsWith(@"\shell\open\command", StringComparison.OrdinalIgnoreCase)));
    }

    public static string BuildRegBackupDocument(IEnumerable<RegistryIssueInfo> issues)
    {
        // Writes regedit 5.00 text: the header, comment lines starting with ';', then one section
        // per exported key. exportedKeys is shared across all issues, so a key reached twice is
        // written once.
        var sb = new StringBuilder();
        sb.AppendLine("Windows Registry Editor Version 5.00");
        sb.AppendLine();
        sb.AppendLine($"; Telsavo Safe Registry Repair Backup — Created {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("; Double-click this file and confirm with Windows Registry Editor to restore the backed-up entries.");
        sb.AppendLine();

        var exportedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var issue in issues)
        {
            // Any hive label other than HKLM reads from the current-user hive, mirroring
            // FullHiveName.
            var hive = issue.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)
                ? Registry.LocalMachine
                : Registry.CurrentUser;
            var fullHive = FullHiveName(issue.Hive);

            if (issue.DeleteEntireSubKey)
            {
                ExportSubKeyTree(hive, fullHive, issue.SubKey, exportedKeys, sb);
            }
            else
            {
                ExportSingleValue(hive, fullHive, issue.SubKey, issue.ValueName, sb);
            }
        }

        return sb.ToString();
    }

    private static void ExportSubKeyTree(RegistryKey hive, string fullHiveName, string subKeyPath, HashSet<string> exportedKeys, StringBuilder sb)
    {
        // Exports a key and all its descendants with the parent section first, so an import
        // recreates them top-down. The set is updated before the key is opened, so a key already
        // written or already tried is skipped along with its subtree.
        var fullKeyLine = $@"{fullHiveName}\{subKeyPath}";
        if (!exportedKeys.Add(fullKeyLine))
        {
            return;
        }

        using var key = hive.OpenSubKey(subKeyPath);
        if (key == null)
        {
            // A key missing at backup time writes nothing, so its later deletion has no section in
            // the file.
            return;
        }

        sb.AppendLine($"[{fullKeyLine}]");
        foreach (var valueName in key.GetValueNames())
        {
            var line = FormatRegValueLine(key, valueName);
            if (line != null)
            {
                sb.AppendLine(line);
            }
        }
        sb.AppendLine();

        foreach (var sub in key.GetSubKeyNames())
        {
            ExportSubKeyTree(hive, fullHiveName, subKeyPath + @"\" + sub, exportedKeys, sb);
        }
    }

    private static void ExportSingleValue(RegistryKey hive, string fullHiveName, string subKeyPath, string displayValueName, StringBuilder sb)
    {
        // Writes one section holding only this value, so importing it restores that value without
        // rewriting the key's other values; nothing is written when the key or value is missing.
        using var key = hive.OpenSubKey(subKeyPath);
        if (key == null)
        {
            return;
        }

        var valueName = displayValueName == "(Default)" ? string.Empty : displayValueName;
        var line = FormatRegValueLine(key, valueName);
        if (line == null)
        {
            return;
        }

        sb.AppendLine($@"[{fullHiveName}\{subKeyPath}]");
        sb.AppendLine(line);
        sb.AppendLine();
    }

    public static string? FormatRegValueLine(RegistryKey key, string valueName)
    {
        // Reads without expanding environment names, so %VAR% text in expandable strings is saved
        // exactly as stored; null means the value is absent. The unnamed value is written as @.
        var value = key.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value == null)
        {
            return null;
        }

        var kind = key.GetValueKind(valueName);
        var decoratedName = string.IsNullOrEmpty(valueName) ? "@" : "\"" + EscapeRegString(valueName) + "\"";

        // DWord uses eight hex digits, so -1 becomes dword:ffffffff. ExpandString is UTF-16 plus a
        // terminating null, so "a" becomes hex(2):61,00,00,00. MultiString joins entries with
        // nulls and ends with two. QWord takes BitConverter's byte order, low byte first on
        // little-endian machines. Other kinds fall back to a quoted string.
        return kind switch
        {
            RegistryValueKind.String => decoratedName + "=\"" + EscapeRegString(value.ToString() ?? string.Empty) + "\"",
            RegistryValueKind.DWord => $"{decoratedName}=dword:{Convert.ToInt32(value, CultureInfo.InvariantCulture):x8}",
            RegistryValueKind.ExpandString => decoratedName + "=hex(2):" + ToRegHex(Encoding.Unicode.GetBytes((value.ToString() ?? string.Empty) + "\0")),
            RegistryValueKind.Binary => decoratedName + "=hex:" + ToRegHex((byte[])value),
            RegistryValueKind.QWord => decoratedName + "=hex(b):" + ToRegHex(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture))),
            RegistryValueKind.MultiString => decoratedName + "=hex(7):" + ToRegHex(Encoding.Unicode.GetBytes(string.Join("\0", (string[])value) + "\0\0")),
            _ => decoratedName + "=\"" + EscapeRegString(value.ToString() ?? string.Empty) + "\""
        };
    }

    private static string EscapeRegString(string s)
    {
        // Backslashes are doubled before quotes are escaped; in the other order, the backslash
        // added for each quote would be doubled too. For example, C:\a"b becomes C:\\a\"b.
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    private static string ToRegHex(byte[] bytes)
    {
        // Writes lower-case two-digit bytes joined by commas on one line, so bytes 0x0A and 0xFF
        // give 0a,ff.
        return string.Join(",", bytes.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
    }

    public async Task<SafetyActionResult> RestoreFromBackupAsync(string backupPath)
    {
        // Restores only after four gates pass: the file exists, its normalized path lies inside
        // the backup directory with a .reg extension, it can be read, and
        // ValidateRegBackupDocument accepts it. reg.exe then imports the normalized path rather
        // than the caller's string.
        if (string.IsNullOrWhiteSpace(backupPath) || !File.Exists(backupPath))
        {
            return new SafetyActionResult { Success = false, Message = "Registry backup file was not found." };
        }

        var normalized = PathGuard.Normalize(backupPath);
        if (!PathGuard.IsPathWithin(normalized, _log.BackupDirectory) || !normalized.EndsWith(".reg", StringComparison.OrdinalIgnoreCase))
        {
            return new SafetyActionResult { Success = false, Message = "Blocked: only verified Telsavo .reg backup files inside your local backup directory can be restored." };
        }

        string fileContent;
        try
        {
            fileContent = await File.ReadAllTextAsync(normalized);
        }
        catch (Exception ex)
        {
            return new SafetyActionResult { Success = false, Message = "Could not read backup file: " + ex.Message };
        }

        // A backup in which no section was exported, because every key was already missing, fails
        // here for lack of key sections.
        var (isAllowed, issueDescription) = ValidateRegBackupDocument(fileContent);
        if (!isAllowed)
        {
            return new SafetyActionResult { Success = false, Message = "Blocked malformed or non-whitelisted .reg backup: " + issueDescription };
        }

        bool ok;
        string output;
        try
        {
            // Runs reg.exe import under RegToolTimeout; a run that did not complete counts as a
            // failure, with the runner's description as the output.
            var runResult = await ProcessRunner.RunAsync(
                "reg.exe",
                new[] { "import", normalized },
                RegToolTimeout);

            if (!runResult.Completed)
            {
                output = runResult.FailureDescription("reg.exe");
                ok = false;
            }
            else
            {
                // Success rests only on exit code zero; standard error is preferred as the message
                // text, with standard output as the fallback.
                ok = runResult.ExitCode == 0;
                output = string.IsNullOrWhiteSpace(runResult.StandardError)
                    ? runResult.StandardOutput
                    : runResult.StandardError;
            }
        }
        catch (Exception ex)
        {
            output = ex.Message;
            ok = false;
        }

        // Only successful imports are logged, and the entry's undo data is the imported file
        // itself.
        if (ok)
        {
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "RegistryRepair",
                ActionType = "RestoreRegistryBackup",
                Summary = "Restored Windows Registry entries from verified backup (" + Path.GetFileName(normalized) + ")",
                ItemsCount = 1,
                Reversible = true,
                UndoData = normalized
            });
        }

        // ItemsAffected counts the backup file as one item, not the values it held.
        return new SafetyActionResult
        {
            Success = ok,
            ItemsAffected = ok ? 1 : 0,
            Message = ok
                ? "Successfully restored registry backup '" + Path.GetFileName(normalized) + "'."
                : "Could not import registry backup (HKLM keys may require Administrator approval via double-clicking the .reg file): " + output.Trim()
        };
    }

    public static (bool IsValid, string Reason) ValidateRegBackupDocument(string content)
    {
        // Requires the exact 5.00 header and checks that every bracketed section line names an
        // allowed key. Only section lines are tested against the whitelist; value lines are left
        // to reg.exe.
        if (string.IsNullOrWhiteSpace(content))
        {
            return (false, "File is empty.");
        }

        var lines = content.Replace("\r\n", "\n").Split('\n');
        // CRLF is folded to LF first, so splitting on '\n' gives clean lines. A leading U+FEFF is
        // trimmed so that a byte-order mark left in the text cannot fail the exact,
        // case-sensitive header match.
        var firstNonEmpty = lines.FirstOrDefault(l => !string.IsNullOrWhiteSpace(l))?.Trim().TrimStart('\uFEFF');
        if (!string.Equals(firstNonEmpty, "Windows Registry Editor Version 5.00", StringComparison.Ordinal))
        {
            return (false, "Missing 'Windows Registry Editor Version 5.00' header.");
        }

        var validKeyBodies = 0;
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // For example, [HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run]
                // gives hive HKCU and subkey Software\Microsoft\Windows\CurrentVersion\Run, which
                // IsWhitelistedRepairSubKey accepts.
                var keyPath = line[1..^1];
                if (keyPath.StartsWith('-'))
                {
                    // A leading '-' makes reg.exe delete the key instead of writing it, so any
                    // such section rejects the whole file.
                    return (false, "Delete directives ([-Key]) are not allowed in restore backups.");
                }

                string hiveToken;
                string subKeyPath;
                if (keyPath.StartsWith(@"HKEY_CURRENT_USER\", StringComparison.OrdinalIgnoreCase))
                {
                    hiveToken = "HKCU";
                    subKeyPath = keyPath[@"HKEY_CURRENT_USER\".Length..];
                }
                else if (keyPath.StartsWith(@"HKEY_LOCAL_MACHINE\", StringComparison.OrdinalIgnoreCase))
                {
                    hiveToken = "HKLM";
                    subKeyPath = keyPath[@"HKEY_LOCAL_MACHINE\".Length..];
                }
                else
                {
                    // Hive names must be spelled out in full; abbreviations such as HKCU and every
                    // other root are refused.
                    return (false, "Disallowed registry hive in header: [" + keyPath + "]");
                }

                if (!IsWhitelistedRepairSubKey(hiveToken, subKeyPath))
                {
                    return (false, $@"Subkey outside Telsavo safe whitelist: {hiveToken}\{subKeyPath}");
                }
                // Counts accepted sections; a file with the header but only comments or values
                // fails below.
                validKeyBodies++;
            }
        }

        if (validKeyBodies <= 0)
        {
            return (false, "No valid registry key sections found.");
        }

        return (true, "Valid");
    }

    public static string FullHiveName(string hive)
    {
        // Any label other than HKLM, including an unexpected one, maps to HKEY_CURRENT_USER.
        return hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase) ? "HKEY_LOCAL_MACHINE" : "HKEY_CURRENT_USER";
    }
}
