/*
 * Builds an inventory of installed programs and helps remove them and what they leave behind.
 * Registry Uninstall keys and per-user Store package keys are read into tuples keyed by a
 * composite Id. Those tuples are enriched with measured folder sizes, last-use evidence matched
 * from UserAssist, BAM and Prefetch, and a knowledge-base profile. Each registry read stores a
 * fresh snapshot of uninstall commands, and each leftover scan adds to a set of scanned folder
 * paths. Both are guarded by one lock, and uninstall launches and folder removals act only on
 * entries in those snapshots. Leftover discovery runs only after the app's registration has
 * disappeared, and it matches folder names exactly against tokens built from the app name and
 * publisher.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Helpers;

namespace GarmeVo.Core.Services;

/// <summary>
/// Analyzes installed applications combining three evidence types:
/// 1. Registered installed catalog (Windows Uninstall Registry and Microsoft Store packages).
/// 2. Estimated footprint (bounded local enumeration of install folders).
/// 3. Usage analysis (UserAssist ROT13 GUI telemetry, BAM, Prefetch).
/// </summary>
public sealed class AppInventoryAndUnusedService
{
    // Names too generic to ever be an app's own leftover footprint — matching
    // these would flag well-known shared folders as "safe to delete".
    private static readonly HashSet<string> LeftoverDenyList = new(StringComparer.OrdinalIgnoreCase)
    {
        "microsoft", "microsoftcorporation", "windows", "windowsapps", "packages", "packagecache",
        "temp", "tmp", "programs", "programdata", "commonfiles", "common", "shared", "users",
        "desktop", "documents", "downloads", "google", "apple", "applecomputer", "intel",
        "intelcorporation", "nvidia", "nvidiacorporation", "amd", "ati", "realtek", "adobe",
        "adobesystems", "oracle", "java", "dell", "hp", "hewlettpackard", "lenovo", "asus",
        "acer", "msi", "samsung", "logitech", "qualcomm", "broadcom", "synaptics", "elantech",
        "garmevo", "telsavo", "crashdumps", "crashreports", "virtualstore", "connecteddevicesplatform",
        "d3dscache", "comms", "history", "publisher", "publishers", "softwaredistribution",
        "usoshared", "usoprivate", "ssh", "regid", "cache", "caches", "logs", "log", "data", "config",
        "settings", "update", "updates", "updater", "installer", "installers", "setup", "plugins",
        "fonts", "nuget", "npm", "pip", "python", "node", "dotnet", "packagemanagement", "chocolatey",
        "scoop", "winget", "steam", "vulkan", "openal", "directx", "physx", "redistributables",
        "runtime", "runtimes"
    };

    // Version markers we strip out only when generating a niche name for leftover correlation scanning.
    private static readonly HashSet<string> NameNoiseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "x64", "x86", "amd64", "arm64", "64bit", "32bit", "win64", "win32", "version", "edition",
        "setup", "installer"
    };

    // Corporate suffix words omitted in name-token construction to prevent matching generic folders.
    private static readonly HashSet<string> CompanySuffixWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "inc", "incorporated", "llc", "ltd", "limited", "corp", "corporation", "co", "company", "gmbh",
        "ag", "sa", "srl", "sro", "bv", "plc", "pty", "ab", "oy", "as", "kk", "the"
    };

    /// <summary>
    /// The action log is used for both error reports and the user-visible history of launched
    /// uninstallers and removed folders.
    /// </summary>
    public AppInventoryAndUnusedService(ActionLogService log) => _log = log;

    private readonly ActionLogService _log;
    /// <summary>
    /// Guards both snapshot fields below; readers copy them under this lock and then work on the
    /// copy, so a concurrent refresh cannot change a dictionary or set while it is being
    /// enumerated.
    /// </summary>
    private readonly object _scanLock = new();
    /// <summary>
    /// Composite app Id mapped to display name and uninstall command. The whole dictionary is
    /// replaced on every registry read, so it only holds entries that were registered at that read
    /// and had a non-blank UninstallString.
    /// </summary>
    private Dictionary<string, (string AppName, string Command)> _verifiedUninstallers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Normalized full paths returned by leftover scans. Entries are added by each scan and removed
    /// only when a folder is actually recycled, so paths from earlier scans stay accepted.
    /// </summary>
    private HashSet<string> _verifiedLeftoverFolders = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Streams standard Uninstall entries and cross-references with execution evidence.
    /// </summary>
    public Task<List<InstalledAppInfo>> GetInstalledAppsAsync(bool measureInstallFolders = true, Action<object>? onProgress = null)
    {
        // All registry and disk work runs on a pool thread. Progress is reported as anonymous
        // objects with Stage, Percent and Detail, at 15, 35, 60 and 100 percent.
        return Task.Run(() =>
        {
            onProgress?.Invoke(new { Stage = "apps", Percent = 15, Detail = "Reading Windows execution history (BAM, UserAssist, Prefetch)..." });
            // Collect live execution telemetry
            var signals = CollectExecutionSignals();

            // Execution signals are collected before the catalog so one list can be matched
            // against every entry inside the parallel loop without rereading.
            onProgress?.Invoke(new { Stage = "apps", Percent = 35, Detail = "Reading installed application registry catalog..." });
            var rawEntries = ReadRegisteredEntries();
            lock (_scanLock)
            {
                // Same projection as RefreshVerifiedUninstallers: keys are the composite Ids,
                // which are unique per hive, bitness and subkey. ToDictionary would throw on a
                // duplicate Id, and only entries with an uninstall command are kept, so Store
                // packages never appear here.
                _verifiedUninstallers = rawEntries
                    .Where(e => !string.IsNullOrWhiteSpace(e.UninstallString))
                    .ToDictionary(e => e.Id, e => (e.Name, e.UninstallString), StringComparer.OrdinalIgnoreCase);
            }

            onProgress?.Invoke(new { Stage = "apps", Percent = 60, Detail = $"Measuring storage & correlating launch history for {rawEntries.Count} apps..." });
            // A ConcurrentBag is needed because up to four workers add at once; it has no order,
            // so the final sort below gives the list its order.
            var appsBag = new System.Collections.Concurrent.ConcurrentBag<InstalledAppInfo>();
            // The parallelism is capped at four because each entry may walk up to 2000 files on
            // disk.
            Parallel.ForEach(rawEntries, new ParallelOptions { MaxDegreeOfParallelism = 4 }, entry =>
            {
                // SizeBytes is zero when EstimatedSize was missing or non-positive. Only in that
                // case is the folder measured, and only if the location is not one of the shared
                // roots rejected by IsSafeDedicatedAppFolder.
                var size = entry.SizeBytes;
                var sizeSrc = entry.SizeSource;

                // 1. Measure Folder Bounded (Fallback when Uninstall registry value is missing)
                if (measureInstallFolders && size == 0 && IsSafeDedicatedAppFolder(entry.InstallLocation) && Directory.Exists(entry.InstallLocation))
                {
                    // A bounded walk, so a large install is undercounted rather than scanned
                    // fully; a measured size of zero leaves the source as "Not Reported".
                    var computed = MeasureFolderBounded(entry.InstallLocation, maxFiles: 2000);
                    if (computed > 0)
                    {
                        size = computed;
                        sizeSrc = "Measured Folder";
                    }
                }

                // 2. Correlate Execution Evidence
                var (lastUsed, confidence, source, runCount) = MatchExecutionSignal(entry.Name, entry.InstallLocation, entry.DisplayIcon, signals);

                // 3. Knowledge Base Profile
                var profile = AppKnowledgeBase.Classify(entry.Name, entry.Publisher);

                // Lifts the raw tuple into the public model, combining registry fields with the
                // possibly measured size, the matched usage evidence and the classification
                // profile.
                appsBag.Add(new InstalledAppInfo
                {
                    Id = entry.Id,
                    Name = entry.Name,
                    Publisher = entry.Publisher,
                    Version = entry.Version,
                    InstallDate = entry.InstallDate,
                    InstallLocation = entry.InstallLocation,
                    SizeBytes = size,
                    SizeSource = sizeSrc,
                    UninstallString = entry.UninstallString,
                    HelpLink = entry.HelpLink,
                    LastUsedUtc = lastUsed,
                    LastUsedConfidence = confidence,
                    LastUsedSource = source,
                    RunCount = runCount,
                    AppCategory = profile.Category,
                    PurposeSummary = profile.Purpose,
                    UninstallSafety = profile.UninstallSafety,
                    UninstallConsequences = profile.UninstallConsequences
                });
            });

            onProgress?.Invoke(new { Stage = "apps", Percent = 100, Detail = "Finished analyzing installed applications." });

            // Largest apps first; ties, such as all unmeasured zero-size entries, fall back to a
            // case-insensitive name order, so the list is stable between runs.
            return appsBag.OrderByDescending(a => a.SizeBytes).ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        });
    }

    /// <summary>
    /// Reads all non-system, non-update uninstall entries, deduped: HKLM 64-bit + 32-bit,
    /// then HKCU. A per-user install can legitimately exist in both hives
    /// as two distinct installations, so the first registry path encountered wins and
    /// only exact duplicates (same name + version + hive + bitness) are collapsed.
    /// The individual registry scope and bitness is preserved in the app's composite Id.
    /// </summary>
    private List<(string Id, string Name, string Publisher, string Version, DateTime? InstallDate, string InstallLocation, string DisplayIcon, string UninstallString, string HelpLink, long SizeBytes, string SizeSource)> ReadRegisteredEntries()
    {
        // Each tuple carries the composite Id, display fields, the unparsed icon and uninstall
        // strings, and the size with a label saying where it came from.
        var rawEntries = new List<(string Id, string Name, string Publisher, string Version, DateTime? InstallDate, string InstallLocation, string DisplayIcon, string UninstallString, string HelpLink, long SizeBytes, string SizeSource)>();
        // Keys are name|version|hive|bitness, so the same name and version in another hive or view
        // still produces a separate row; Store packages use a key with a fixed MSIX suffix in the
        // same set.
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The second path is the 32-bit registry view; its entries are tagged x86 and the first
        // path's are tagged x64.
        string[] unInstallPaths = new[]
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

        // Local machine is read before current user, and within each hive the 64-bit path comes
        // first; this order decides which entry survives when keys collide.
        foreach (var hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
        {
            foreach (var rootPath in unInstallPaths)
            {
                try
                {
                    // A missing Uninstall root in a hive is normal and simply skipped.
                    using var root = hive.OpenSubKey(rootPath);
                    if (root is null) continue;

                    foreach (var subName in root.GetSubKeyNames())
                    {
                        // Each subkey gets its own try, so a single malformed entry cannot stop
                        // the rest of the root from being read.
                        try
                        {
                            using var sub = root.OpenSubKey(subName);
                            if (sub is null) continue;

                            // Entries without a DisplayName are not shown in the Windows app list
                            // either, so they are treated as hidden components.
                            var name = sub.GetValue("DisplayName")?.ToString()?.Trim();
                            if (string.IsNullOrWhiteSpace(name)) continue;

                            // Filtering system components and updates
                            int isSystemInt = Convert.ToInt32(sub.GetValue("SystemComponent") ?? 0);
                            // SystemComponent=1 marks an entry hidden from the installed-programs
                            // list; a value Convert.ToInt32 cannot read throws and is logged by
                            // the catch below.
                            if (isSystemInt == 1) continue;

                            // A ParentKeyName marks a child entry such as a patch or update under
                            // another product, so only top-level products are listed.
                            var parent = sub.GetValue("ParentKeyName")?.ToString();
                            if (!string.IsNullOrWhiteSpace(parent)) continue;

                            // Name-prefix filter for Windows update entries.
                            if (name.StartsWith("Update for ", StringComparison.OrdinalIgnoreCase) ||
                                name.StartsWith("Security Update ", StringComparison.OrdinalIgnoreCase))
                                continue;

                            // A missing publisher becomes "Unknown Publisher", which
                            // BuildPublisherToken later refuses as a leftover token.
                            var publisher = sub.GetValue("Publisher")?.ToString()?.Trim() ?? "Unknown Publisher";
                            var version = sub.GetValue("DisplayVersion")?.ToString()?.Trim() ?? string.Empty;
                            // The hive tag and bitness feed both the dedupe key and the composite
                            // Id, for example "LM:x86:{subkey name}" for a 32-bit machine-wide
                            // install.
                            var hiveTag = hive == Registry.LocalMachine ? "LM" : "CU";
                            var bitness = rootPath.Contains("WOW6432Node", StringComparison.OrdinalIgnoreCase) ? "x86" : "x64";

                            // Cross-hive duplicate prevention: one row per (name + version + hive + bitness).
                            if (!seenKeys.Add($"{name}|{version}|{hiveTag}|{bitness}")) continue;

                            // Surrounding quotes are removed because some installers store the
                            // location quoted, which would defeat Directory.Exists and the path
                            // comparisons later.
                            var loc = sub.GetValue("InstallLocation")?.ToString()?.Trim().Trim('"') ?? string.Empty;
                            var icon = sub.GetValue("DisplayIcon")?.ToString()?.Trim() ?? string.Empty;
                            var uninst = sub.GetValue("UninstallString")?.ToString()?.Trim() ?? string.Empty;
                            // URLInfoAbout is preferred, and HelpLink is read only when
                            // URLInfoAbout is absent.
                            var help = sub.GetValue("URLInfoAbout")?.ToString()?.Trim() ?? sub.GetValue("HelpLink")?.ToString()?.Trim() ?? string.Empty;
                            var installDate = ParseInstallDate(sub.GetValue("InstallDate")?.ToString());

                            // Get bytes from EstimatedSize (KB)
                            long regSize = 0;
                            // A value that cannot be converted to a number leaves the size at zero
                            // instead of dropping the entry.
                            try { regSize = Convert.ToInt64(sub.GetValue("EstimatedSize") ?? 0); } catch { }
                            // EstimatedSize is in kilobytes: a value of 2048 gives 2,097,152 bytes
                            // and the "Registry Estimate" label.
                            var sizeBytes = regSize > 0 ? regSize * 1024 : 0;
                            var sizeSrc = sizeBytes > 0 ? "Registry Estimate" : "Not Reported";

                            // Resolve missing install location from DisplayIcon
                            if (string.IsNullOrWhiteSpace(loc) && !string.IsNullOrWhiteSpace(icon))
                            {
                                // DisplayIcon is often "path,index", so the part after the first
                                // comma is removed before the executable path is taken.
                                var exeFromIcon = SignatureVerifier.ExtractExecutablePath(icon.Split(',')[0]);
                                if (File.Exists(exeFromIcon))
                                {
                                    // The icon's folder is accepted as the install location only
                                    // when it exists on disk and is not a shared root such as
                                    // Program Files, so an icon inside a system folder never
                                    // widens later size or path matching to that whole folder.
                                    var parentDir = Path.GetDirectoryName(exeFromIcon);
                                    if (IsSafeDedicatedAppFolder(parentDir))
                                    {
                                        loc = parentDir;
                                    }
                                }
                            }

                            // The Id embeds hive, bitness and the registry subkey name, which is
                            // what LooksLikeAppId recognises and what uninstall and leftover
                            // lookups match exactly.
                            rawEntries.Add(($"{hiveTag}:{bitness}:{subName}", name, publisher, version, installDate, loc, icon, uninst, help, sizeBytes, sizeSrc));
                        }
                        catch (Exception ex)
                        {
                            // An entry that cannot be read is logged and skipped, and the rest of the
                            // root is still read.
                            _log.LogError("AppInventoryAndUnusedService", ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A hive or root that cannot be opened or listed is logged, and the remaining
                    // roots are still read.
                    _log.LogError("AppInventoryAndUnusedService", ex);
                }
            }
        }

        // Store packages are appended last and share seenKeys, although their keys can never
        // collide with the registry keys.
        CollectMsixStorePackages(rawEntries, seenKeys);
        return rawEntries;
    }

    /// <summary>
    /// Replaces the uninstaller snapshot after a fresh registry read, using the same rules as the
    /// initial scan.
    /// </summary>
    private void RefreshVerifiedUninstallers(List<(string Id, string Name, string Publisher, string Version, DateTime? InstallDate, string InstallLocation, string DisplayIcon, string UninstallString, string HelpLink, long SizeBytes, string SizeSource)> rawEntries)
    {
        lock (_scanLock)
        {
            _verifiedUninstallers = rawEntries
                .Where(e => !string.IsNullOrWhiteSpace(e.UninstallString))
                .ToDictionary(e => e.Id, e => (e.Name, e.UninstallString), StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Accepts "LM:" or "CU:" followed by "x64:" or "x86:" and a non-empty rest, or "MSIX:" and a
    /// rest, case-insensitively. "CU:x64:App" matches, while a plain display name such as "App"
    /// does not, so it is resolved by name instead.
    /// </summary>
    public static bool LooksLikeAppId(string? value) => !string.IsNullOrWhiteSpace(value) &&
        System.Text.RegularExpressions.Regex.IsMatch(value, @"^(?:(?:LM|CU):(?:x64|x86):.+|MSIX:.+)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// Returns either an app name and command, a block message, or all nulls when nothing matched;
    /// the caller treats all nulls as a reason to refresh the snapshot and retry.
    /// </summary>
    public static (string? AppName, string? Command, string? Block) ResolveVerifiedUninstaller(
        IReadOnlyDictionary<string, (string AppName, string Command)> verified,
        string? appIdOrName)
    {
        // A blank identifier can never match.
        if (string.IsNullOrWhiteSpace(appIdOrName)) return (null, null, null);
        // Trimmed so stray whitespace from the caller does not turn an Id into a name lookup or
        // break the exact key match.
        var key = appIdOrName.Trim();
        // An Id is looked up exactly and never falls back to name matching, so a missing Id
        // resolves to nothing.
        if (LooksLikeAppId(key))
        {
            // Stable composite identity matching: exactly one registration for this identity.
            if (!verified.TryGetValue(key, out var exact) || string.IsNullOrWhiteSpace(exact.Command))
                return (null, null, null);
            return (exact.AppName, exact.Command, null);
        }

        // Name lookup compares the whole display name case-insensitively and only keeps
        // registrations that still carry a command.
        var matches = verified.Values
            .Where(v => v.AppName.Equals(key, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(v.Command))
            .ToList();
        // No name match gives all nulls, which lets the caller refresh and retry.
        if (matches.Count == 0) return (null, null, null);

        // Name-only commands are ambiguous when several distinct uninstallers share the
        // same display name. Refuse rather than pick one arbitrarily.
        var distinctCommands = matches.Select(m => m.Command.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        // Several matches are blocked only when their trimmed commands differ. For example, three
        // registrations named "App" with two distinct commands return a block message, while two
        // registrations sharing one command fall through and the first is used.
        if (distinctCommands > 1)
            return (null, null, $"Blocked: {matches.Count} installed apps are named '{key}'. Refresh the app list and try again so Telsavo can launch the exact uninstaller.");

        // Every match here has an equivalent command, so which one is taken does not change what
        // gets launched.
        return (matches[0].AppName, matches[0].Command, null);
    }

    /// <summary>
    /// Launches an official uninstaller. Only Telsavo's last snapshot is used; command lines
    /// are never accepted from renderer input. Ambiguous name matches are blocked.
    /// </summary>
    public async Task<SafetyActionResult> LaunchOfficialUninstallerAsync(string appIdOrName, string? legacyUninstallString = null)
    {
        // The snapshot is copied under the lock so resolution and the refresh below work on a
        // stable dictionary.
        Dictionary<string, (string AppName, string Command)> verified;
        lock (_scanLock) verified = new(_verifiedUninstallers, StringComparer.OrdinalIgnoreCase);

        var (appName, command, block) = ResolveVerifiedUninstaller(verified, appIdOrName);
        // Only the all-nulls result triggers a retry; a block message is returned as is, because a
        // fresh read would still contain the same duplicate names.
        if (command is null && block is null)
        {
            // The user may uninstall apps outside Telsavo; refresh once before failing closed.
            var refreshed = await Task.Run(ReadRegisteredEntries);
            // The registry is read off the calling thread, and the stored snapshot is replaced
            // before it is copied again for the second lookup.
            RefreshVerifiedUninstallers(refreshed);
            lock (_scanLock) verified = new(_verifiedUninstallers, StringComparer.OrdinalIgnoreCase);
            (appName, command, block) = ResolveVerifiedUninstaller(verified, appIdOrName);
        }

        // Both failure paths return an unsuccessful result without starting a process.
        if (block is not null) return new SafetyActionResult { Success = false, Message = block };
        if (string.IsNullOrWhiteSpace(command) || appName is null)
            return new SafetyActionResult { Success = false, Message = $"Blocked: no verified registered Windows uninstaller matched '{appIdOrName}'. It may already be uninstalled (refresh the list). For Microsoft Store apps, uninstall via Windows Settings → Installed Apps." };

        // Only the command from the verified snapshot is parsed and launched.
        try
        {
            var trimmed = command.Trim();
            ProcessStartInfo startInfo;

            // MSI commands are rebuilt as msiexec.exe with only the argument tail kept, whatever
            // path prefix or casing the registry value used.
            if (trimmed.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase))
            {
                // "msiexec" is seven characters, so for "MsiExec.exe /X{code}" the tail is ".exe
                // /X{code}", which becomes "/X{code}" after the next line.
                var argsPart = trimmed.Length > 7 ? trimmed.Substring(7).Trim() : string.Empty;
                // The usual "MsiExec.exe /X{product}" form leaves the extension in front of the
                // arguments, so it is dropped.
                if (argsPart.StartsWith(".exe", StringComparison.OrdinalIgnoreCase)) argsPart = argsPart.Substring(4).Trim();
                // Some products register their uninstall as an /I repair or maintenance call;
                // switching it to /X asks msiexec to remove the product. Commands that already
                // contain /X are left alone.
                if (argsPart.Contains("/I", StringComparison.OrdinalIgnoreCase) && !argsPart.Contains("/X", StringComparison.OrdinalIgnoreCase))
                {
                    argsPart = argsPart.Replace("/I", "/X", StringComparison.OrdinalIgnoreCase);
                }
                // UseShellExecute lets Windows handle elevation prompts that the uninstaller's
                // manifest requests.
                startInfo = new ProcessStartInfo("msiexec.exe", argsPart) { UseShellExecute = true };
            }
            else
            {
                // The executable is separated from its arguments so that quoted paths containing
                // spaces start the right file. The path found is then located in the command to
                // work out where the arguments begin.
                var exePath = SignatureVerifier.ExtractExecutablePath(trimmed);
                string args = string.Empty;

                if (!string.IsNullOrEmpty(exePath))
                {
                    var exePos = trimmed.IndexOf(exePath, StringComparison.OrdinalIgnoreCase);
                    if (exePos >= 0)
                    {
                        var afterExe = exePos + exePath.Length;
                        if (afterExe < trimmed.Length && trimmed[afterExe] == '"') afterExe++;
                        if (afterExe < trimmed.Length) args = trimmed.Substring(afterExe).Trim();
                    }
                }

                // If no executable path was found, the empty path makes ProcessStartInfo or
                // Process.Start throw, and the catch below turns that into a failed result.
                startInfo = new ProcessStartInfo(exePath, args) { UseShellExecute = true };
            }

            // The handle is released right away: the uninstaller is started but not waited for, so
            // success here means only that it launched.
            Process.Start(startInfo)?.Dispose();

            // Logged as not reversible because this service has no way to undo an uninstall.
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "Applications",
                ActionType = "LaunchOfficialUninstaller",
                Summary = $"Launched official uninstaller for '{appName}'",
                ItemsCount = 1,
                Reversible = false
            });

            return new SafetyActionResult
            {
                Success = true,
                ItemsAffected = 1,
                Message = $"Launched the official uninstaller for '{appName}'. Follow its prompts, then optionally preview leftover folders."
            };
        }
        catch (Exception ex)
        {
            // Any launch error, such as a declined elevation prompt or a missing file, is logged
            // and returned as a failed result carrying the exception message.
            _log.LogError("AppInventoryAndUnusedService", ex);
            return new SafetyActionResult { Success = false, Message = $"Could not launch uninstaller: {ex.Message}" };
        }
    }

    // ---------------------------------------------------------------
    // Leftover folder discovery — scans for folders an app DID write
    // but whose Uninstall registration no longer exists.
    // ---------------------------------------------------------------

    /// <summary>
    /// Normalizes a folder/app name for matching: lowercase ASCII alphanumerics only.
    /// "WinRAR 7.01 (x64)" -> "winrar701x64".
    /// </summary>
    public static string NormalizeLeftoverName(string? value)
    {
        // Keeps every character char.IsLetterOrDigit accepts, lowercased with the invariant
        // culture, and drops spaces, punctuation and symbols; null or blank input returns an empty
        // string.
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        var sb = new System.Text.StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }

        return sb.ToString();
    }

    public static bool IsDeniedLeftoverFolderName(string folderName)
    {
        // Names shorter than four normalized characters are too generic to trust, so "App 1"
        // ("app1") passes the length check while "HP" is rejected.
        var n = NormalizeLeftoverName(folderName);
        // Besides exact deny-list hits, any name starting with regid, microsoft or windows is
        // rejected, so "Microsoft Edge" ("microsoftedge") is never a candidate.
        return n.Length < 4
               || LeftoverDenyList.Contains(n)
               || n.StartsWith("regid", StringComparison.Ordinal)
               || n.StartsWith("microsoft", StringComparison.Ordinal)
               || n.StartsWith("windows", StringComparison.Ordinal);
    }

    /// <summary>
    /// "Wind Labs Ltd" -> "windlabs". Returns null when too short/generic to trust alone.
    /// </summary>
    public static string? BuildPublisherToken(string? publisher)
    {
        if (string.IsNullOrWhiteSpace(publisher)) return null;
        // Splits on runs of whitespace, commas and dots, so "Wind Labs, Inc." gives wind, labs and
        // inc; the empty pieces and the suffix word are dropped, leaving "windlabs".
        var words = System.Text.RegularExpressions.Regex.Split(publisher, @"[\s,\.]+")
            .Select(NormalizeLeftoverName)
            .Where(w => w.Length > 0 && !CompanySuffixWords.Contains(w))
            .ToList();
        var token = string.Concat(words);
        // Tokens shorter than three characters, the default "Unknown Publisher" and Store-style
        // publisher names are refused because they cannot identify one vendor.
        if (token.Length < 3 || token == "unknownpublisher" || token.Contains("microsoftstore", StringComparison.Ordinal)) return null;
        return token;
    }

    /// <summary>
    /// Builds the accepted name tokens for one app: the de-noised, version-stripped core,
    /// and the core with its publisher prefix removed
    /// ("WindLabs iTyphoon" -> core "ityphoon"). Tokens shorter than 4 chars or in
    /// the deny-list are dropped.
    /// </summary>
    public static HashSet<string> BuildLeftoverNameTokens(string? appName, string? publisher)
    {
        // An empty set tells the caller that nothing about this app can be matched safely.
        var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(appName)) return tokens;

        // Parenthesised and bracketed parts are removed first, so "WinRAR 7.01 (64-bit)" becomes
        // "WinRAR 7.01 ".
        var stripped = System.Text.RegularExpressions.Regex.Replace(appName, @"\(.*?\)|\[.*?\]", " ");
        // Dash separators, version-like words such as 7.01, v2 or 12.3b, and architecture or
        // installer words are removed. For example, "Foo Editor 2.1 x64" leaves the words Foo and
        // Editor.
        var words = stripped.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w != "-" && w != "–" && w != "—")
            .Where(w => !System.Text.RegularExpressions.Regex.IsMatch(w, @"^[vV]?\d+(?:[._\-]\d+)*[a-zA-Z]?$"))
            .Where(w => !NameNoiseWords.Contains(NormalizeLeftoverName(w)) && !NameNoiseWords.Contains(w))
            .ToList();
        // The remaining words are joined and normalized, so "Foo Editor" gives "fooeditor"; a core
        // under four characters is not used.
        var core = NormalizeLeftoverName(string.Join(' ', words));
        if (core.Length >= 4) tokens.Add(core);

        var pub = BuildPublisherToken(publisher);
        // The prefix-less form is added only when the publisher is a prefix of the core and at
        // least four characters remain. With publisher "WindLabs", the core "windlabsityphoon"
        // also gives "ityphoon"; with publisher "Wind" and app "Wind Go", "windgo" leaves only
        // "go" and nothing extra is added.
        if (pub != null && core.StartsWith(pub, StringComparison.Ordinal) && core.Length - pub.Length >= 4)
        {
            tokens.Add(core.Substring(pub.Length));
        }

        // Deny-list removal is done last so neither the core nor the prefix-less form can name a
        // shared folder such as "steam".
        tokens.RemoveWhere(t => LeftoverDenyList.Contains(t));
        return tokens;
    }

    /// <summary>
    /// True when the app's Uninstall registration is gone — either by exact identity when
    /// known (multiple installs can share a name) or by exact name otherwise.
    /// </summary>
    public static bool IsUninstallEntryGone(IEnumerable<InstalledAppRef> currentlyInstalled, string? appId, string appName)
    {
        // When an Id is known it is the only test, so a different install that shares the name
        // does not stop the check from reporting the Id as gone.
        if (!string.IsNullOrWhiteSpace(appId))
            return !currentlyInstalled.Any(a => a.Id.Equals(appId.Trim(), StringComparison.OrdinalIgnoreCase));
        // Name-only comparison trims both sides and ignores case.
        return !currentlyInstalled.Any(a => a.Name.Trim().Equals(appName.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pure matching/ownership core of leftover discovery. A folder qualifies only when
    /// its normalized name exactly matches an accepted token, or lives under a
    /// publisher-named folder that contains an exact match. Candidates are never
    /// found by prefix matching.
    /// </summary>
    public static List<LeftoverCandidateInfo> FindLeftoverCandidates(string? appName, string? publisher, IEnumerable<LeftoverSearchRoot> roots, IEnumerable<InstalledAppRef> otherInstalledApps)
    {
        var results = new List<LeftoverCandidateInfo>();
        // With no usable token nothing is scanned, so generic app names never lead to folder
        // matches.
        var accepted = BuildLeftoverNameTokens(appName, publisher);
        if (accepted.Count == 0) return results;

        var publisherToken = BuildPublisherToken(publisher);
        // The publisher token is held to the same four-character and deny-list rule as the app
        // tokens before it may open a publisher folder.
        if (publisherToken is not null && (publisherToken.Length < 4 || LeftoverDenyList.Contains(publisherToken)))
            publisherToken = null;

        // Ownership test: a folder is never orphaned if another still-installed app owns
        // it — by name token, or by living inside another app's install location.
        var others = otherInstalledApps.ToList();
        // Every other installed app contributes its own tokens. In the scan path this catalog can
        // also hold a second install that shares the removed app's name, and its matching tokens
        // then make BelongsToOtherApp reject every candidate.
        var otherTokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var other in others)
            foreach (var t in BuildLeftoverNameTokens(other.Name, other.Publisher))
                otherTokens.Add(t);
        // Locations of three characters or fewer and drive roots are excluded, since either would
        // contain every folder on the drive.
        var otherLocations = others.Select(o => o.InstallLocation)
            .Where(l => !string.IsNullOrWhiteSpace(l) && l.Length > 3)
            .Select(PathGuard.Normalize)
            .Where(l => !string.IsNullOrEmpty(l) && !PathGuard.IsDriveRoot(l))
            .ToList();

        // This test is looser than candidate matching: a folder is treated as owned if its name
        // equals, is a prefix of, or starts with another app's token. For example, a folder
        // "zoomdata" is kept when another app has the token "zoom".
        bool BelongsToOtherApp(string dir)
        {
            var name = NormalizeLeftoverName(Path.GetFileName(dir));
            if (otherTokens.Any(t => t.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith(name, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(t, StringComparison.OrdinalIgnoreCase))) return true;
            var norm = PathGuard.Normalize(dir);
            // Containment is checked in both directions, so a folder inside another app's install
            // location, or one that contains it, is skipped.
            return otherLocations.Any(loc => PathGuard.IsPathWithin(norm, loc) || PathGuard.IsPathWithin(loc, norm));
        }

        void TryAdd(string dir, string label, string reason)
        {
            // Junctions and symlinks are never offered, so a later recursive recycle cannot follow
            // them into another tree.
            if (IsReparsePoint(dir)) return;
            if (BelongsToOtherApp(dir)) return;
            // A path reached both directly and through a publisher folder is listed only once.
            if (results.Any(r => r.FullPath.Equals(dir, StringComparison.OrdinalIgnoreCase))) return;

            results.Add(new LeftoverCandidateInfo
            {
                FullPath = dir,
                LocationLabel = label,
                MatchReason = reason
            });
        }

        // Only the direct children of each root, and one level under a matching publisher folder,
        // are examined; nothing deeper is searched.
        foreach (var root in roots)
        {
            if (string.IsNullOrWhiteSpace(root.Path) || !Directory.Exists(root.Path)) continue;

            IEnumerable<string> children;
            // An unreadable root is skipped instead of failing the whole scan.
            try { children = Directory.EnumerateDirectories(root.Path).ToList(); } catch { continue; }

            foreach (var child in children)
            {
                var childName = Path.GetFileName(child);
                // Denied names are dropped before matching, so even a token that passed the deny
                // list cannot pick up a folder like "cache".
                if (IsDeniedLeftoverFolderName(childName)) continue;
                var normChild = NormalizeLeftoverName(childName);

                // Exact equality of normalized names: for the token "winrar" the folder "WinRAR"
                // matches and "WinRAR Tools" does not.
                if (accepted.Contains(normChild))
                {
                    TryAdd(child, root.Label, $"Folder name exactly matches '{appName}'");
                    continue;
                }

                // Publisher subfolder (e.g. ...\Publisher\App): the publisher folder itself
                // must never be a candidate, but a child folder exactly matching an
                // accepted token under it is safe.
                if (publisherToken is not null && normChild == publisherToken && !IsReparsePoint(child))
                {
                    // Only children of the publisher folder can become candidates, and each must
                    // exactly match an accepted token; the publisher folder itself is never added.
                    IEnumerable<string> grandchildren;
                    // An unreadable publisher folder only skips that folder; the loop moves on to
                    // the next child.
                    try { grandchildren = Directory.EnumerateDirectories(child).ToList(); } catch { continue; }
                    foreach (var grandchild in grandchildren)
                    {
                        var grandchildName = Path.GetFileName(grandchild);
                        if (IsDeniedLeftoverFolderName(grandchildName)) continue;
                        if (!accepted.Contains(NormalizeLeftoverName(grandchildName))) continue;
                        TryAdd(grandchild, $"{root.Label}\\{childName}", $"Publisher folder '{childName}' contains '{grandchildName}' matching '{appName}'");
                    }
                }
            }
        }

        return results;
    }

    private static bool IsReparsePoint(string dir)
    {
        try
        {
            var info = new DirectoryInfo(dir);
            // Junctions and symbolic links both carry the ReparsePoint attribute.
            return (info.Attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch { return true; } // Assume unsafe if unreadable.
    }

    /// <summary>
    /// Re-reads the registry and returns nothing unless the app's registration is gone; otherwise
    /// builds candidates, measures and trims them, and records their paths for
    /// RemoveLeftoverFoldersAsync.
    /// </summary>
    public Task<List<LeftoverCandidateInfo>> ScanLeftoverCandidatesAsync(string appName, string? publisher, string? appId = null)
    {
        return Task.Run(() =>
        {
            var results = new List<LeftoverCandidateInfo>();
            // A blank name returns an empty list before any registry read.
            if (string.IsNullOrWhiteSpace(appName)) return results;

            var registered = ReadRegisteredEntries();
            // The uninstaller snapshot is refreshed as a side effect, so it matches the catalog
            // read for this scan.
            RefreshVerifiedUninstallers(registered);
            // The current registry catalog, which no longer lists the uninstalled app, serves as
            // the set of other apps for ownership checks.
            var catalog = registered.Select(e => new InstalledAppRef(e.Id, e.Name, e.Publisher, e.InstallLocation)).ToList();

            // Verify the uninstall actually happened (by identity or name) before a
            // denied UAC or cancel prompt leads the user to believe cleanup happened.
            if (!IsUninstallEntryGone(catalog, appId, appName)) return results;

            // Only per-user Local and Roaming AppData and machine-wide ProgramData are searched;
            // the third flag marks ProgramData but is not read by FindLeftoverCandidates.
            var roots = new[]
            {
                new LeftoverSearchRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AppData\\Local", false),
                new LeftoverSearchRoot(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AppData\\Roaming", false),
                new LeftoverSearchRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ProgramData", true)
            };

            // The full catalog is passed as the other apps, so any still-registered app sharing a
            // token excludes the matching folder.
            var raw = FindLeftoverCandidates(appName, publisher, roots, catalog);

            // Measure size only after safety filtering, on a small capped result set.
            var ordered = raw.Select(c => new LeftoverCandidateInfo
            {
                FullPath = c.FullPath,
                LocationLabel = c.LocationLabel,
                MatchReason = c.MatchReason,
                SizeBytes = MeasureFolderBounded(c.FullPath, maxFiles: 1_500)
            }).OrderByDescending(r => r.SizeBytes).Take(15).ToList();

            // Baseline snapshot for exact-path delete validation (no re-derivation at delete time).
            lock (_scanLock)
            {
                // Paths are stored in PathGuard's normalized form, which is the same form
                // RemoveLeftoverFoldersAsync looks up, so a caller's casing or trailing separators
                // do not matter.
                foreach (var c in ordered) _verifiedLeftoverFolders.Add(PathGuard.Normalize(c.FullPath));
            }

            return ordered;
        });
    }

    /// <summary>
    /// Moves the given leftover folders to the recycle bin. Each path is only accepted when
    /// it was part of the last verified scan snapshot (same normalized plan/classification
    /// baseline as other cleanup actions) and recursive recycle remains guarded.
    /// </summary>
    public async Task<SafetyActionResult> RemoveLeftoverFoldersAsync(List<string> paths)
    {
        // Counters and warnings are built from what happens to each folder, not from the request
        // count.
        int removed = 0;
        long bytes = 0;
        var warnings = new List<string>();

        HashSet<string> verified;
        // The snapshot is copied under the lock so concurrent scans cannot change it during the
        // loop.
        lock (_scanLock) verified = new(_verifiedLeftoverFolders, StringComparer.OrdinalIgnoreCase);

        // Duplicate requests are collapsed case-insensitively before processing, so one folder is
        // never recycled or counted twice.
        foreach (var raw in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = PathGuard.Normalize(raw);
            // Any path not returned by a previous scan is refused with a warning, whatever its
            // name.
            if (!verified.Contains(path))
            {
                warnings.Add($"{Path.GetFileName(raw)}: Blocked — folder was not in the verified leftover scan snapshot.");
                continue;
            }
            // A verified folder that no longer exists is skipped without a warning.
            if (!Directory.Exists(path)) continue;

            // Size is taken before recycling, capped at 2,500 files, so the reported bytes can be
            // below the real total for large folders.
            var sizeBefore = MeasureFolderBounded(path, maxFiles: 2_500);
            // Recycling goes through the shared helper with recursion on; on failure its reason
            // becomes the warning text.
            var (ok, reason) = RecycleBinService.DeleteSafe(path, recursive: true, isFile: false, protectStartup: false);

            if (ok)
            {
                removed++;
                bytes += sizeBefore;
                // Removed from the snapshot so the same path cannot be acted on again without a
                // new scan.
                lock (_scanLock) _verifiedLeftoverFolders.Remove(path);
            }
            else
            {
                warnings.Add($"{Path.GetFileName(path)}: {reason}");
            }
        }

        if (removed > 0)
        {
            // Logged as reversible because folders go to the Recycle Bin.
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "Applications",
                ActionType = "RemoveLeftoverFolders",
                Summary = $"Moved {removed} leftover app folder(s) to the Recycle Bin",
                BytesAffected = bytes,
                ItemsCount = removed,
                Reversible = true
            });
        }

        // Success is true when something was removed or nothing was refused or failed; an empty
        // request or only already-gone folders give success with "No leftover folders were
        // removed."
        return new SafetyActionResult
        {
            Success = removed > 0 || warnings.Count == 0,
            ItemsAffected = removed,
            BytesReclaimed = bytes,
            CanUndo = removed > 0,
            Warnings = warnings,
            Message = removed > 0 ? $"Moved {removed} leftover folder(s) safely to the Recycle Bin." : "No leftover folders were removed."
        };
    }

    /// <summary>
    /// Gathers last-run evidence from three sources into one list of path-or-exe, UTC time, run
    /// count, source label and confidence. Any error reading a source is swallowed, so missing
    /// rights or keys only mean fewer signals.
    /// </summary>
    private List<ExecutionSignal> CollectExecutionSignals()
    {
        var signals = new List<ExecutionSignal>();

        // 1. UserAssist GUI Execution (HKCU)
        string[] guids = new[] {
            "{CEBFF5CD-ACE2-4F4F-9178-9926F41749EA}",
            "{F4E57C4B-2036-45F0-A9AB-443BCFE33D9F}"
        };

        // Both UserAssist subkeys are read the same way; a missing key is skipped.
        foreach (var guid in guids)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist\{guid}\Count");
                if (key is null) continue;

                foreach (var valName in key.GetValueNames())
                {
                    // Values shorter than 68 bytes cannot hold the timestamp at offset 60, whose
                    // eight bytes end at byte 68, so they are ignored.
                    if (key.GetValue(valName) is not byte[] data || data.Length < 68) continue;

                    // UserAssist value names are ROT13-encoded paths or identifiers, decoded here
                    // for matching.
                    var decodedPath = Rot13Helper.Decode(valName);

                    // Run count (offset 4, 4-byte int in Win7+)
                    int runCount = BitConverter.ToInt32(data, 4);

                    // Last execution timestamp (offset 60, 8-byte Windows FILETIME)
                    long timeVal = BitConverter.ToInt64(data, 60);
                    // A zero or negative FILETIME means the entry has no recorded run.
                    if (timeVal <= 0) continue;

                    try
                    {
                        // FromFileTimeUtc throws on out-of-range values; the inner catch skips
                        // just that value.
                        var dt = DateTime.FromFileTimeUtc(timeVal);
                        // Times before 2010 or more than a day in the future are treated as
                        // invalid data rather than real runs.
                        if (dt.Year < 2010) continue;
                        if (dt > DateTime.UtcNow.AddDays(1)) continue;

                        signals.Add(new ExecutionSignal(
                            decodedPath,
                            dt,
                            Math.Max(0, runCount),
                            "Windows UserAssist (GUI Launch)",
                            ConfidenceLevel.Verified));
                    }
                    catch { }
                }
            }
            catch { }
        }

        // 2. Background Activity Moderator (BAM) per-user activity
        var sid = ElevationHelper.GetCurrentUserSid();
        // BAM data is stored per user under the SID, so without a SID this source is skipped.
        if (!string.IsNullOrWhiteSpace(sid))
        {
            // Two layouts are tried because the BAM key has appeared at both paths; whichever
            // exists is read.
            string[] bamRoots = new[]
            {
                $@"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings\{sid}",
                $@"SYSTEM\CurrentControlSet\Services\bam\UserSettings\{sid}"
            };

            foreach (var root in bamRoots)
            {
                try
                {
                    using var key = Registry.LocalMachine.OpenSubKey(root);
                    if (key is null) continue;

                    foreach (var valName in key.GetValueNames())
                    {
                        // BAM values begin with an eight-byte FILETIME; shorter values and
                        // non-binary values such as version markers are skipped.
                        if (key.GetValue(valName) is not byte[] data || data.Length < 8) continue;

                        long timeVal = BitConverter.ToInt64(data, 0);
                        if (timeVal <= 0) continue;

                        try
                        {
                            var dt = DateTime.FromFileTimeUtc(timeVal);
                            // BAM readings before 2015 or more than a day ahead are discarded as
                            // invalid.
                            if (dt.Year < 2015) continue;
                            if (dt > DateTime.UtcNow.AddDays(1)) continue;

                            signals.Add(new ExecutionSignal(
                                valName,
                                dt,
                                1, // BAM does not have a native run count, 1 execution logged
                                "Windows BAM Activity",
                                ConfidenceLevel.Verified));
                        }
                        catch { }
                    }
                }
                catch { }
            }
        }

        // 3. Prefetch directory enumeration
        var prefetchDir = @"C:\Windows\Prefetch";
        // The Prefetch folder is read directly; without access, the enumeration throws and this
        // source contributes nothing or only what was read before the error.
        if (Directory.Exists(prefetchDir))
        {
            try
            {
                foreach (var file in Directory.EnumerateFiles(prefetchDir, "*.pf"))
                {
                    // Prefetch names look like "APP.EXE-1A2B3C4D"; cutting at the last dash leaves
                    // "APP.EXE", which Match 1 compares with the icon's file name.
                    var name = Path.GetFileNameWithoutExtension(file);

                    // Remove hash suffix (-XXXXXXXX)
                    var lastDash = name.LastIndexOf('-');
                    // A name whose only dash is at the start, or with no dash, is kept whole.
                    var exeNameOnly = lastDash > 0 ? name.Substring(0, lastDash) : name;

                    // Get actual last modified date of the file as proxy for execution
                    var lastWriteUtc = File.GetLastWriteTimeUtc(file);

                    // The file's write time is used as the last run time; each file counts as one
                    // run.
                    signals.Add(new ExecutionSignal(
                        exeNameOnly,
                        lastWriteUtc,
                        1, // Prefetch logs last execution
                        "Windows Prefetch",
                        ConfidenceLevel.Verified));
                }
            }
            catch { }
        }

        // The list may hold several signals for the same program from different sources;
        // MatchExecutionSignal sums them all.
        return signals;
    }

    /// <summary>
    /// Calculates last used date and confidence by cross-referencing execution signals with
    /// the app's name, install location or executable name.
    /// </summary>
    private static (DateTime? LastUsed, ConfidenceLevel Confidence, string Source, int RunCount) MatchExecutionSignal(
        string displayName, string installLoc, string displayIcon, List<ExecutionSignal> signals)
    {
        // From an icon like "\"C:\App\app.exe\",0" this keeps "app.exe", used only when it ends in
        // .exe.
        var cleanIcon = !string.IsNullOrWhiteSpace(displayIcon) ? Path.GetFileName(SignatureVerifier.ExtractExecutablePath(displayIcon.Split(',')[0])) : string.Empty;
        // Trailing backslashes are trimmed first so that "C:\Tools\Foo\" gives the folder name
        // "Foo" rather than an empty string.
        var installFolderName = !string.IsNullOrWhiteSpace(installLoc) ? Path.GetFileName(installLoc.TrimEnd('\\')) : string.Empty;
        var nameTokens = BuildMatchTokens(displayName);

        // Checks every signal, summing run counts of all matches and keeping the most recent one
        // as the source of the date and confidence.
        ExecutionSignal? bestMatch = null;
        int totalRuns = 0;

        foreach (var sig in signals)
        {
            bool isMatch = false;
            var sPath = sig.PathOrExe;

            // Match 1: Executable name equals display icon executable name
            if (!string.IsNullOrWhiteSpace(cleanIcon) && cleanIcon.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && Path.GetFileName(sPath).Equals(cleanIcon, StringComparison.OrdinalIgnoreCase))
            {
                isMatch = true;
            }
            // Match 2: Execution path contains app installation folder
            else if (!string.IsNullOrWhiteSpace(installLoc) && installLoc.Length > 6 && sPath.Contains(installLoc.TrimStart('C', 'D', 'E', ':'), StringComparison.OrdinalIgnoreCase))
            {
                isMatch = true;
            }
            // Match 3: Execution path contains app folder name
            else if (!string.IsNullOrWhiteSpace(installFolderName) && installFolderName.Length >= 5 && sPath.Contains($@"\{installFolderName}\", StringComparison.OrdinalIgnoreCase))
            {
                isMatch = true;
            }
            // Match 4: Execution path references app display name tokens
            else if (nameTokens.Any(t => t.Length >= 6 && sPath.Contains(t, StringComparison.OrdinalIgnoreCase)))
            {
                isMatch = true;
            }

            if (isMatch)
            {
                totalRuns += sig.RunCount;
                // Ties keep the earlier signal in list order.
                if (bestMatch is null || sig.TimestampUtc > bestMatch.TimestampUtc)
                {
                    bestMatch = sig;
                }
            }
        }

        if (bestMatch is not null)
        {
            var daysAgo = (DateTime.UtcNow - bestMatch.TimestampUtc).TotalDays;
            // A last use within 30 days is labelled recent, otherwise infrequent, with the source
            // name attached.
            var label = daysAgo <= 30 ? $"Recently used ({bestMatch.Source})" : $"Infrequently used ({bestMatch.Source})";
            // RunCount is at least 1 when matched, so a match whose only signals had a recorded
            // count of zero still reports one run.
            return (bestMatch.TimestampUtc, bestMatch.Confidence, label, Math.Max(1, totalRuns));
        }

        // No match leaves the date empty with NotRecorded confidence and zero runs.
        return (null, ConfidenceLevel.NotRecorded, "Usage unknown (insufficient evidence)", 0);
    }

    /// <summary>
    /// Bounded scan of Microsoft Store (MSIX/AppX) apps in HKCU\...\AppModel\Repository\Packages.
    /// Filters out common framework packages to prevent clutter. Deduped by (name+version).
    /// </summary>
    private static void CollectMsixStorePackages(List<(string Id, string Name, string Publisher, string Version, DateTime? InstallDate, string InstallLocation, string DisplayIcon, string UninstallString, string HelpLink, long SizeBytes, string SizeSource)> rawEntries, HashSet<string> seenKeys)
    {
        // One outer try covers the whole key; an exception part-way leaves the packages already
        // added and skips the rest.
        try
        {
            using var repoKey = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
            if (repoKey is null) return;

            // Subkey names are package full names, underscore-separated with the name first and
            // the version second.
            foreach (var packageFullName in repoKey.GetSubKeyNames())
            {
                // Filter out standard runtimes/frameworks
                if (packageFullName.StartsWith("Microsoft.VCLibs", StringComparison.OrdinalIgnoreCase) ||
                    packageFullName.StartsWith("Microsoft.UI.Xaml", StringComparison.OrdinalIgnoreCase) ||
                    packageFullName.StartsWith("Microsoft.NET.", StringComparison.OrdinalIgnoreCase) ||
                    packageFullName.StartsWith("Microsoft.Windows.", StringComparison.OrdinalIgnoreCase) ||
                    packageFullName.StartsWith("Windows.", StringComparison.OrdinalIgnoreCase))
                {
                    // Runtime and framework packages are dropped by name prefix before any subkey
                    // is opened.
                    continue;
                }

                using var packageKey = repoKey.OpenSubKey(packageFullName);
                // If the subkey cannot be opened, packageKey is null and the name falls back to
                // the package full name below.
                var displayName = packageKey?.GetValue("DisplayName")?.ToString()?.Trim();

                // Clean up indirect resource strings
                if (string.IsNullOrWhiteSpace(displayName) || displayName.StartsWith("@{", StringComparison.Ordinal))
                {
                    var tokens = packageFullName.Split('_');
                    if (tokens.Length < 2) continue;
                    displayName = tokens[0].Replace("Microsoft.", "").Replace(".", " ").Trim();
                }

                var version = packageFullName.Split('_').Skip(1).FirstOrDefault() ?? string.Empty;
                var rootFolder = packageKey?.GetValue("PackageRootFolder")?.ToString()?.Trim() ?? string.Empty;

                // Single-character or empty names left after cleanup are skipped.
                if (string.IsNullOrWhiteSpace(displayName) || displayName.Length < 2) continue;

                // Dedupe: same app+version as another Store package.
                if (!seenKeys.Add($"{displayName}|{version}|MSIX|Store")) continue;

                // Store entries get an "MSIX:" Id, a fixed publisher, zero size and no uninstall
                // command, so they are listed but never resolve to an uninstaller.
                rawEntries.Add((
                    $"MSIX:{packageFullName}",
                    displayName,
                    "Microsoft Store / MSIX",
                    version,
                    null,
                    rootFolder,
                    string.Empty,
                    string.Empty,
                    string.Empty,
                    0,
                    "MSIX Package"
                ));
            }
        }
        catch { }
    }

    /// <summary>
    /// Builds tokens for Match 4: the name up to the first parenthesis or dash, plus a space-free
    /// copy when different. "Foo Editor - Beta" gives "Foo Editor" and "FooEditor"; parts under
    /// four characters are dropped.
    /// </summary>
    private static List<string> BuildMatchTokens(string appName)
    {
        var clean = appName.Split(new[] { '(', '-', '–' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();
        var tokens = new List<string>();
        if (clean.Length >= 4) tokens.Add(clean);

        var noSpaces = clean.Replace(" ", "");
        if (noSpaces.Length >= 4 && !noSpaces.Equals(clean, StringComparison.OrdinalIgnoreCase)) tokens.Add(noSpaces);
        return tokens;
    }

    private static bool IsSafeDedicatedAppFolder(string? folder)
    {
        // A blank location or a drive root is never treated as a single app's folder.
        if (string.IsNullOrWhiteSpace(folder)) return false;
        var norm = PathGuard.Normalize(folder);
        if (PathGuard.IsDriveRoot(norm)) return false;

        // Only exact equality with these shared roots is refused; any subfolder such as
        // "C:\Program Files\Foo" passes. The AppData entries are compared after PathGuard
        // normalization like the input.
        string[] forbidden = new[]
        {
            @"C:\Program Files", @"C:\Program Files (x86)", @"C:\Windows", @"C:\Windows\System32", @"C:\ProgramData",
            PathGuard.Normalize(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
            PathGuard.Normalize(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
        };
        // Comparison is case-insensitive, so "c:\windows" is refused the same as "C:\Windows".
        return !forbidden.Any(r => norm.Equals(r, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Rapid size measurement of install folder with file-count thresholding and reparse point evasion.
    /// </summary>
    private static long MeasureFolderBounded(string folder, int maxFiles)
    {
        // Depth-first walk using an explicit stack, summing file lengths until maxFiles files are
        // counted. With maxFiles 2000, a folder of 5000 files reports only the bytes of the first
        // 2000 it reaches.
        long total = 0;
        int counted = 0;

        var stack = new Stack<string>();
        stack.Push(folder);

        while (stack.Count > 0 && counted < maxFiles)
        {
            var dir = stack.Pop();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    // The counter passes maxFiles by one at the break, which also ends the outer
                    // loop.
                    if (++counted > maxFiles) break;
                    // A file that cannot be read adds nothing but still counts toward the cap.
                    try { total += new FileInfo(file).Length; } catch { }
                }

                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    var info = new DirectoryInfo(sub);
                    // Linked subdirectories are not followed, so a junction cannot pull another
                    // tree or a loop into the total; the starting folder itself is not checked.
                    if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    stack.Push(sub);
                }
            }
            catch { }
        }

        return total;
    }

    private static DateTime? ParseInstallDate(string? raw)
    {
        // Only eight-character values in yyyyMMdd form are parsed; any other format returns null
        // instead of guessing.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length != 8) return null;
        if (!DateTime.TryParseExact(raw, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt)) return null;
        return dt;
    }

    /// <summary>Minimal catalog entry used for leftover ownership checks.</summary>
    public sealed record InstalledAppRef(string Id, string Name, string Publisher, string InstallLocation);

    /// <param name="Path">Absolute folder path.</param>
    /// <param name="Label">Human-readable location for the UI.</param>
    /// <param name="IsProgramData">True when the root is machine-wide ProgramData.</param>
    public sealed record LeftoverSearchRoot(string Path, string Label, bool IsProgramData);

    /// <summary>
    /// One timestamped execution telemetry trace point.
    /// </summary>
    private sealed record ExecutionSignal(string PathOrExe, DateTime TimestampUtc, int RunCount, string Source, ConfidenceLevel Confidence);
}
