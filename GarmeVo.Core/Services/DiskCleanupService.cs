/*
 * Scans Windows for reclaimable temporary, cache, crash-dump and old-installer files by category,
 * then later deletes or recycles them under the same rules it validated during the scan. ScanAsync
 * runs the category jobs in parallel; each job validates its roots, lists qualifying files and
 * records a CategoryPlan, and the results replace two instance dictionaries. CleanCategoriesAsync
 * depends on a prior scan: it reads those stored lists and plans, empties the Recycle Bin first
 * when selected, and re-checks every file with IsSafeToDeleteNow immediately before removing it.
 * DescribeOutcome turns the counts into the user message and log entry, and a busy flag allows one
 * clean at a time. A separate pair of methods analyzes and cleans the Windows component store
 * through DISM, directly when elevated and through an elevated helper otherwise.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Models;

namespace GarmeVo.Core.Services
{
    /// <summary>
    /// Holds the results of the most recent scan between ScanAsync and CleanCategoriesAsync. The
    /// ordering, outcome, validation, parsing and enumeration helpers are static and work only from
    /// their arguments, so they can be called on their own.
    /// </summary>
    public sealed class DiskCleanupService
    {
        /// <summary>
        /// The order in which Clean Selected applies categories: Recycle Bin
        /// first, then the other checked categories in their given order,
        /// without duplicates. The advisory pseudo-category is never acted on.
        /// Pure (no I/O) so the ordering is unit-testable.
        /// </summary>
        public static IReadOnlyList<string> PlanCleanOrder(IEnumerable<string> categoryIds)
        {
            // Keeps ids in first-seen order; the duplicate test ignores case, so "User_Temp" after
            // "user_temp" is dropped.
            var ordered = new List<string>();
            foreach (var id in categoryIds)
            {
                // Blank ids and the advisory id are filtered before the duplicate test, so they
                // never occupy a slot in the result.
                if (!string.IsNullOrWhiteSpace(id) &&
                    !id.Equals("wsl_docker_alert", StringComparison.OrdinalIgnoreCase) &&
                    !ordered.Contains(id, StringComparer.OrdinalIgnoreCase))
                    ordered.Add(id);
            }

            // Example: ["user_temp", "Recycle_Bin", "user_temp", "wsl_docker_alert"] leaves
            // ["user_temp", "Recycle_Bin"] after the loop; binIdx is 1, so the result becomes
            // ["recycle_bin", "user_temp"].
            var binIdx = ordered.FindIndex(id => id.Equals("recycle_bin", StringComparison.OrdinalIgnoreCase));
            // Index 0 needs no move and -1 means the bin was not selected. A moved entry is
            // re-inserted as lowercase "recycle_bin", while one that was already first keeps the
            // casing it was given.
            if (binIdx > 0)
            {
                ordered.RemoveAt(binIdx);
                ordered.Insert(0, "recycle_bin");
            }

            return ordered;
        }

        /// <summary>
        /// The factual outcome message for "Clean Selected", derived from what
        /// the engine actually did. Kept separate so it is unit-testable.
        /// </summary>
        public static (string FinalMsg, bool CanUndo, bool Reversible, string LogSummary) DescribeOutcome(CleanOutcome o)
        {
            // Each nonzero count adds one clause, in the fixed order permanent, recycled, bin; the
            // user message and the log summary are both built from this list.
            var parts = new List<string>();
            if (o.PermanentlyRemovedFiles > 0)
                parts.Add($"{o.PermanentlyRemovedFiles:N0} temp/cache file(s) permanently removed — rebuildable cache, not sent to the Recycle Bin");
            if (o.RecycledFiles > 0)
                parts.Add($"{o.RecycledFiles:N0} old installer(s) moved to the Recycle Bin (restorable)");
            if (o.RecycleBinEmptied)
                parts.Add($"Recycle Bin emptied ({o.RecycleBinItems:N0} item(s) permanently deleted)");

            // The bin item count is a long and is clamped to int.MaxValue before being added.
            // Example: 120 permanently removed, 0 recycled and a bin emptied of 5 items gives 125.
            var itemsAffected = o.PermanentlyRemovedFiles + o.RecycledFiles +
                                (o.RecycleBinEmptied ? (int)Math.Min(int.MaxValue, o.RecycleBinItems) : 0);
            // Empty when nothing happened, so a cancelled run falls back to "Nothing was removed."
            // below.
            var summary = parts.Count > 0 ? string.Join("; ", parts) + "." : string.Empty;

            string finalMsg;
            // A cancelled run still lists whatever was done before it stopped.
            if (o.Cancelled)
            {
                finalMsg = $"Cleanup stopped safely. {(parts.Count > 0 ? summary : "Nothing was removed.")}";
            }
            else
            {
                // The in-use fallback text is used only when every count is zero and the run was
                // not cancelled.
                finalMsg = itemsAffected > 0
                    ? summary
                    : "No removable items were free to clean (in-use files were safely skipped).";
            }

            // Undo is offered whenever something went to the Recycle Bin. Reversible is stricter:
            // nothing was permanently removed and the bin emptying removed no items. Example: 3
            // recycled only gives both true; 3 recycled plus 1 permanent gives CanUndo true and
            // Reversible false.
            var canUndo = o.RecycledFiles > 0;
            var reversible = o.RecycledFiles > 0 &&
                             o.PermanentlyRemovedFiles == 0 &&
                             (!o.RecycleBinEmptied || o.RecycleBinItems <= 0);

            // Same clauses as the message, but without the trailing period and with "nothing
            // removed" as the empty case.
            var logSummary = (o.Cancelled ? "Stopped early: " : string.Empty) +
                             (parts.Count > 0 ? string.Join("; ", parts) : "nothing removed");

            return (finalMsg, canUndo, reversible, logSummary);
        }

        /// <summary>
        /// One candidate cleanup root: its path, the parent it is expected
        /// under, and which validation rules apply to it.
        /// </summary>
        public sealed record CleanupRoot(string Path, string ExpectedParent, bool AllowUnderProgramFiles = false, bool IsUserTemp = false, bool IsKnownUserFolder = false);
        /// <summary>
        /// Returns every existing root that passes ValidateRoot, normalized and de-duplicated,
        /// together with the reasons for each rejected root. Missing folders are skipped without a
        /// warning, except the user temp root.
        /// </summary>
        public static (List<string> Roots, List<string> Warnings) ValidateRoots(IEnumerable<CleanupRoot> roots, PathGuard.KnownFolderSet known)
        {
            var allowed = new List<string>();
            var warns = new List<string>();
            foreach (var r in roots)
            {
                if (string.IsNullOrWhiteSpace(r.Path))
                {
                    // An empty %TEMP% is a real warning; an empty known user
                    // folder (Downloads) is simply skipped, not a warning.
                    if (r.IsUserTemp) warns.Add("The TEMP folder is not set.");
                    continue;
                }

                // Any exception from the existence check is treated as a missing folder.
                bool exists;
                try { exists = Directory.Exists(r.Path); } catch { exists = false; }
                // A missing user temp root still goes through validation so a bad TEMP setting
                // surfaces as a warning, but only roots that exist are ever added to the allowed
                // list.
                if (!exists && !r.IsUserTemp) continue;

                // The first failing rule's reason becomes the warning text shown in the category's
                // description or explanation.
                var (ok, reason) = ValidateRoot(r, known);
                if (!ok) warns.Add(reason);
                else if (exists)
                {
                    // De-duplication runs on the PathGuard.Normalize form and ignores case, so two
                    // spellings of one folder are scanned only once.
                    var nrm = PathGuard.Normalize(r.Path);
                    if (!allowed.Contains(nrm, StringComparer.OrdinalIgnoreCase)) allowed.Add(nrm);
                }
            }
            return (allowed, warns);
        }

        /// <summary>
        /// Picks the rule set from the flags; IsUserTemp is tested first, so a root marked both
        /// ways gets the temp rules. checkReparsePoints is passed through so a caller can skip the
        /// junction test.
        /// </summary>
        public static (bool Ok, string Reason) ValidateRoot(CleanupRoot r, PathGuard.KnownFolderSet known, bool checkReparsePoints = true)
        {
            if (r.IsUserTemp)
                return PathGuard.ValidateUserTempRoot(r.Path, known, checkReparsePoints);

            if (r.IsKnownUserFolder)
            {
                // A known user folder (Downloads) is never a drive root, a
                // protected system location, the user profile or a parent of
                // it, and is never reached through a junction.
                if (string.IsNullOrWhiteSpace(r.Path))
                    return (false, "Folder is not set.");

                // The checks below run on the normalized path in a fixed order and return the
                // first failure.
                var normalized = PathGuard.Normalize(r.Path);
                if (PathGuard.IsDriveRoot(normalized))
                    return (false, normalized + " is a drive root.");

                if (PathGuard.IsProtectedSystemPath(normalized))
                    return (false, normalized + " is a protected system location.");

                // The profile check is skipped when the profile folder is unknown; the drive-root,
                // system-location and junction checks still apply.
                if (!string.IsNullOrWhiteSpace(known.UserProfile))
                {
                    // The profile root itself (or a folder above it) may never
                    // be the target.
                    if (PathGuard.IsPathWithin(known.UserProfile, normalized))
                        return (false, normalized + " is (or contains) your user profile.");
                }

                if (checkReparsePoints && PathGuard.HasUnsafeReparsePoint(normalized))
                    return (false, normalized + " is reached through a junction or symbolic link.");

                // The expected parent is not consulted for known user folders; only these four
                // checks decide.
                return (true, "Allowed");
            }

            // Every other root is checked against its expected parent.
            return PathGuard.ValidateCleanupRoot(r.Path, r.ExpectedParent, known, r.AllowUnderProgramFiles, checkReparsePoints);
        }

        /// <summary>
        /// Scans one category: validates roots, builds the deletion plan from exactly those
        /// validated roots and lists matching files. Returns display info, bare paths for cleaning
        /// and the plan that CleanCategoriesAsync later enforces.
        /// </summary>
        private static (CleanupCategoryInfo Info, List<string> Files, CategoryPlan Plan) ScanFolderJob(
            string id, string name, string group, string risk, bool recommended, bool requiresAdmin,
            string description, string why,
            IEnumerable<CleanupRoot> roots, PathGuard.KnownFolderSet known, TimeSpan minAge,
            // Null = all files; set for categories defined by extension (old installers = .exe/.msi only).
            string[]? allowedExtensions = null, bool recursive = true, bool allowProgramFilesCache = false)
        {
            // The plan and the enumeration use the same validated list, so a file found here can
            // later pass the root check in IsSafeToDeleteNow.
            var (allowedRoots, rootWarnings) = ValidateRoots(roots, known);
            var plan = new CategoryPlan(allowedRoots, minAge, allowProgramFilesCache, allowedExtensions);
            // With no surviving root nothing is enumerated and the category shows zero files.
            var files = allowedRoots.Count > 0
                ? EnumerateSafeFiles(allowedRoots, minAge, allowedExtensions, recursive, allowProgramFilesCache)
                : new List<CleanupFilePreview>();

            // When every root failed, the description is replaced; when some passed, the warning
            // is appended to the explanation so the category still shows its files.
            if (rootWarnings.Count > 0)
            {
                var invalidMsg = $"Skipped for safety — {string.Join(" ", rootWarnings)} Nothing there will be cleaned.";
                if (allowedRoots.Count == 0)
                {
                    description = id.Equals("user_temp", StringComparison.OrdinalIgnoreCase)
                        ? $"Skipped: your TEMP folder does not look like a genuine temp folder, so Telsavo will not clean it. {invalidMsg}"
                        : $"Skipped: {invalidMsg}";
                }
                else why += $" {invalidMsg}";
            }

            // RecommendedChecked is true only for recommended categories that found files.
            // TotalBytes and FileCount cover all files, not just the samples.
            var info = new CleanupCategoryInfo
            {
                Id = id,
                Name = name,
                Group = group,
                RiskLevel = risk,
                RecommendedChecked = recommended && files.Count > 0,
                RequiresAdmin = requiresAdmin,
                TotalBytes = files.Sum(f => f.SizeBytes),
                FileCount = files.Count,
                Description = description,
                WhyItMatters = why,
                SampleFiles = files.OrderByDescending(f => f.SizeBytes).Take(30).ToList() // largest files first keep the preview readable
            };

            // Only paths are kept for cleaning; sizes and ages are read again at deletion time.
            return (info, files.Select(f => f.FullPath).ToList(), plan);
        }

        /// <summary>
        /// Receives the clean and DISM action records and error logs.
        /// </summary>
        private readonly ActionLogService _log;
        /// <summary>
        /// Replaced as a whole by each ScanAsync; holds only categories with at least one file.
        /// CleanCategoriesAsync reads the reference once at its start, so a later scan does not
        /// change a clean already running.
        /// </summary>
        private Dictionary<string, List<string>> _lastScannedFilesByCategory = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The validated plan per scanned category. CleanCategoriesAsync
        /// deletes only through these rules: a file is removed only if it
        /// still lies inside a validated root and passes the plan's age and
        /// extension checks.
        /// </summary>
        private Dictionary<string, CategoryPlan> _lastScanPlans = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rules for deleting one cleanup category: the validated roots, a
        /// minimum modified-age, whether cache roots outside the usual
        /// locations are allowed, and the allowed extensions (null = all files).
        /// </summary>
        public sealed record CategoryPlan(IReadOnlyList<string> ValidatedRoots, TimeSpan MinAge, bool AllowProgramFilesCache, string[]? AllowedExtensions);

        /// <summary>
        /// Collects the files under the given roots that are old enough, match
        /// the allowed extensions and are not protected or reached through a
        /// reparse point.
        /// </summary>
        public static List<CleanupFilePreview> EnumerateSafeFiles(IEnumerable<string> roots, TimeSpan minAge, string[]? allowedExtensions = null, bool recursive = true, bool allowProgramFilesCache = false)
        {
            // Returns files in traversal order, with size and last-write time read during the
            // walk.
            var files = new List<CleanupFilePreview>();
            // Example: minAge of 12 hours at 14:00 UTC gives a 02:00 cutoff, so a file last
            // written at 03:00 is skipped. With minAge zero the age test is skipped entirely.
            var cutoff = DateTime.UtcNow - minAge;

            // An explicit stack instead of recursion, so deep caches cannot
            // overflow the call stack.
            foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r) && Directory.Exists(r)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // A junction/reparse-point cleanup root is never entered.
                try { if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) continue; } catch { continue; }

                // Each root gets its own stack, and pushes follow directory order, so the walk is
                // depth-first.
                var stack = new Stack<DirectoryInfo>();
                stack.Push(new DirectoryInfo(root));
                while (stack.Count > 0)
                {
                    var dir = stack.Pop();

                    // This directory's files and its subdirectories are
                    // enumerated independently, so an access error on one does
                    // not drop what the other already found.
                    IEnumerable<FileInfo> thisDirFiles;
                    // EnumerateFiles is lazy in .NET, so most access errors surface inside the
                    // loop below and are caught there.
                    try { thisDirFiles = dir.EnumerateFiles(); } catch { continue; }

                    try
                    {
                        foreach (var f in thisDirFiles)
                        {
                            try
                            {
                                // A file that is itself a reparse point is never listed.
                                if ((f.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                                var path = f.FullName;
                                // Ordinary roots never reach into protected
                                // system locations.
                                if (!allowProgramFilesCache &&
                                    PathGuard.IsProtectedSystemPath(path)) continue;
                                // Roots allowed outside the usual locations
                                // still stop at protected security paths.
                                if (allowProgramFilesCache &&
                                    PathGuard.IsProtectedSecurityPath(path)) continue;

                                // Both a null and an empty array mean all files.
                                // FileInfo.Extension includes the dot, and case is ignored, so
                                // "Setup.EXE" matches ".exe".
                                if (allowedExtensions is not null && allowedExtensions.Length > 0 &&
                                    !allowedExtensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase)) continue;

                                // Files newer than the cutoff are skipped so files still in use by
                                // running installers or apps are left alone.
                                if (minAge > TimeSpan.Zero && f.LastWriteTimeUtc > cutoff) continue;

                                // The size and time recorded here are for the preview only;
                                // deletion re-reads them.
                                files.Add(new CleanupFilePreview
                                {
                                    FullPath = path,
                                    FileName = f.Name,
                                    SizeBytes = f.Length,
                                    LastModifiedUtc = f.LastWriteTimeUtc
                                });
                            }
                            catch { /* an unreadable individual entry */ }
                        }
                    }
                    catch { }

                    // Non-recursive categories, such as old installers, look only at the root's
                    // top level.
                    if (!recursive) continue;

                    try
                    {
                        foreach (var sub in dir.EnumerateDirectories())
                        {
                            // PathGuard decides which subdirectories are pushed, using both path
                            // and attributes; any rejected folder and its whole subtree are never
                            // visited.
                            if (PathGuard.ShouldDescendIntoDirectory(sub.FullName, sub.Attributes))
                                stack.Push(sub);
                        }
                    }
                    catch { }
                }
            }
            return files;
        }

        /// <summary>
        /// Only restorable cache folders — Cache_Data, Code Cache and GPUCache
        /// of installed Chromium profiles plus Firefox cache2/entries — never
        /// a whole profile, so site storage and sign-ins stay untouched.
        /// </summary>
        private static List<string> CollectBrowserCacheOnlyDirectories(string localApp)
        {
            // Gathers candidate cache folders; most will not exist and are filtered out at the
            // end.
            var dirs = new List<string>();
            foreach (var profileRoot in new[]
            {
                Path.Combine(localApp, "Google", "Chrome", "User Data"),
                Path.Combine(localApp, "Microsoft", "Edge", "User Data"),
                Path.Combine(localApp, "BraveSoftware", "Brave-Browser", "User Data"),
            })
            {
                // Browsers that are not installed have no profile root and are skipped.
                if (!Directory.Exists(profileRoot)) continue;
                try
                {
                    foreach (var profile in Directory.EnumerateDirectories(profileRoot))
                    {
                        var name = Path.GetFileName(profile);
                        // Only "Default" and "Profile N" folders count as profiles; other folders
                        // under the profile root are ignored.
                        if (!name.Equals("Default", StringComparison.OrdinalIgnoreCase) &&
                            !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase)) continue;
                        // Three cache subfolders per profile are added; the profile's other data
                        // is never listed as a root.
                        dirs.Add(Path.Combine(profile, "Cache", "Cache_Data"));
                        dirs.Add(Path.Combine(profile, "Code Cache"));
                        dirs.Add(Path.Combine(profile, "GPUCache"));
                    }
                }
                catch { }
            }
            // Every subfolder of this profile root is treated as a profile and contributes its
            // cache2\entries folder.
            var ffRoot = Path.Combine(localApp, "Mozilla", "Firefox", "Profiles");
            if (Directory.Exists(ffRoot))
            {
                try
                {
                    foreach (var profile in Directory.EnumerateDirectories(ffRoot))
                        dirs.Add(Path.Combine(profile, "cache2", "entries"));
                }
                catch { }
            }
            // Only existing folders are returned, so ScanAsync never builds roots for missing
            // caches.
            return dirs.Where(Directory.Exists).ToList();
        }

        /// <summary>
        /// Finds large virtual disk images at fixed locations for the read-only advisory; nothing
        /// found here is ever deleted.
        /// </summary>
        private static List<CleanupFilePreview> FindVirtualDiskAlerts(string localApp)
        {
            var alerts = new List<CleanupFilePreview>();
            // Each candidate is checked on its own, so one unreadable file does not stop the
            // others.
            void TryAdd(string path)
            {
                try
                {
                    if (!File.Exists(path)) return;
                    var info = new FileInfo(path);
                    // 256 MiB is 268,435,456 bytes; an image of exactly that size is not reported.
                    if (info.Length <= 256L * 1024 * 1024) return;
                    alerts.Add(new CleanupFilePreview { FullPath = path, FileName = info.Name, SizeBytes = info.Length, LastModifiedUtc = info.LastWriteTimeUtc });
                }
                catch { }
            }
            // Checks one ext4.vhdx per subfolder plus one fixed data-disk image under the same
            // folder.
            var wslDir = Path.Combine(localApp, "Docker", "wsl");
            if (Directory.Exists(wslDir))
            {
                try
                {
                    foreach (var d in Directory.EnumerateDirectories(wslDir))
                        TryAdd(Path.Combine(d, "ext4.vhdx"));
                    TryAdd(Path.Combine(wslDir, "disk", "docker_data.vhdx"));
                }
                catch { }
            }
            // Each package folder is checked for an image in its LocalState folder.
            var packagesDir = Path.Combine(localApp, "Packages");
            if (Directory.Exists(packagesDir))
            {
                try
                {
                    foreach (var d in Directory.EnumerateDirectories(packagesDir))
                        TryAdd(Path.Combine(d, "LocalState", "ext4.vhdx"));
                }
                catch { }
            }
            return alerts;
        }

        /// <summary>
        /// The Steam shader cache lives per Steam library at
        /// `<library>\steamapps\shadercache` — discovered from the Steam install
        /// registry keys plus libraryfolders.vdf.
        /// </summary>
        private static List<CleanupRoot> DiscoverSteamShaderCacheRoots()
        {
            // Install folders read from the registry; forward slashes are turned into backslashes.
            var steamDirs = new List<string>();
            void AddFromKey(Microsoft.Win32.RegistryKey hive, string sub, string value)
            {
                try
                {
                    // A missing key or value gives null and is skipped; the key is disposed when
                    // the helper returns.
                    using var k = hive.OpenSubKey(sub);
                    if (k?.GetValue(value) is string s && !string.IsNullOrWhiteSpace(s))
                        steamDirs.Add(s.Replace('/', '\\'));
                }
                catch { }
            }
            // The per-user key and both machine registry views are read; duplicates are removed
            // later with Distinct.
            AddFromKey(Microsoft.Win32.Registry.CurrentUser, @"Software\Valve\Steam", "SteamPath");
            AddFromKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
            AddFromKey(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath");

            // Install folders count as libraries too, before any extra libraries from the library
            // file are added.
            var libraryPaths = new List<string>(steamDirs);
            foreach (var sd in steamDirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var vdf = Path.Combine(sd, "steamapps", "libraryfolders.vdf");
                    // An unreadable or missing library file only loses that file's extra
                    // libraries.
                    if (File.Exists(vdf)) libraryPaths.AddRange(ParseSteamLibraryPaths(File.ReadAllText(vdf)));
                }
                catch { }
            }

            var roots = new List<CleanupRoot>();
            // Duplicates are removed ignoring case, so one library listed by several sources is
            // added once.
            foreach (var lib in libraryPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    var steamapps = Path.Combine(lib, "steamapps");
                    var sc = Path.Combine(steamapps, "shadercache");
                    // The library's steamapps folder is the expected parent, and
                    // AllowUnderProgramFiles is carried into PathGuard.ValidateCleanupRoot through
                    // ValidateRoot.
                    if (Directory.Exists(sc))
                        roots.Add(new CleanupRoot(sc, steamapps, AllowUnderProgramFiles: true));
                }
                catch { }
            }
            return roots;
        }

        /// <summary>
        /// Pure text parsing with no I/O; returns distinct drive-letter paths in the order they
        /// appear.
        /// </summary>
        public static List<string> ParseSteamLibraryPaths(string vdfText)
        {
            var results = new List<string>();
            if (string.IsNullOrWhiteSpace(vdfText)) return results;
            // Matches a quoted key that is "path" or all digits, then spaces or tabs, then a
            // quoted value without quotes or line breaks; group 1 is the value.
            var matches = Regex.Matches(vdfText, @"""(?:path|\d+)""[ \t]+""([^""\r\n]+)""");
            foreach (Match m in matches)
            {
                // Doubled backslashes are collapsed to one. Example: "path" followed by
                // "D:\\Games\\Lib" gives D:\Games\Lib.
                var path = m.Groups[1].Value.Replace("\\\\", @"\").Replace('/', '\\').Trim();
                // Only absolute drive-letter paths are kept: at least 3 characters with ':'
                // second, so "D:" and relative or UNC values are rejected; repeats are dropped
                // ignoring case.
                if (path.Length >= 3 && path[1] == ':' && !results.Contains(path, StringComparer.OrdinalIgnoreCase))
                    results.Add(path);
            }
            return results;
        }

        /// <summary>
        /// Re-checks a scanned file just before deletion: it must still lie
        /// inside one of the plan's validated roots, match the allowed
        /// extensions, be reached only through plain directories, not be a
        /// reparse point and be old enough.
        /// </summary>
        public static bool IsSafeToDeleteNow(string file, CategoryPlan plan, Dictionary<string, bool> dirSafetyCache, DateTime nowUtc, out long size)
        {
            // Every rejected case returns false with size still 0.
            size = 0;
            // The matching validated root is needed for the directory-chain check below.
            if (!PathGuard.IsFileInsideValidatedRoot(file, plan.ValidatedRoots, plan.AllowProgramFilesCache, out var root) || root is null)
                return false;

            // Same extension rule as EnumerateSafeFiles, using Path.GetExtension, which also
            // includes the dot.
            var extensions = plan.AllowedExtensions;
            if (extensions is not null && extensions.Length > 0 &&
                !extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                return false;

            // Every folder from the file's directory up to its root must be a plain directory.
            var dir = Path.GetDirectoryName(PathGuard.Normalize(file));
            if (string.IsNullOrEmpty(dir) || !IsDirectoryChainSafe(dir, root, dirSafetyCache))
                return false;

            // A fresh FileInfo reads existence, attributes and time now, so a file removed or
            // replaced since the scan is rejected.
            var info = new FileInfo(file);
            if (!info.Exists) return false;
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) return false;
            // Uses the caller's nowUtc instead of the scan time; CleanCategoriesAsync passes one
            // value per category.
            if (plan.MinAge > TimeSpan.Zero && info.LastWriteTimeUtc > nowUtc - plan.MinAge) return false;

            // The current length, not the scanned one, is what gets counted as bytes reclaimed.
            size = info.Length;
            return true;
        }

        /// <summary>
        /// Walks from a directory up to its root and answers whether every
        /// step is a plain directory (no junction or symbolic link). Results
        /// are cached for every directory visited.
        /// </summary>
        private static bool IsDirectoryChainSafe(string dir, string root, Dictionary<string, bool> cache)
        {
            // Every folder checked in this call receives the final answer in the cache.
            var visited = new List<string>();
            var current = dir;
            bool safe;
            while (true)
            {
                // A cached folder ends the walk, and its answer is copied to the folders visited
                // below it.
                if (cache.TryGetValue(current, out var cached))
                {
                    safe = cached;
                    break;
                }
                visited.Add(current);

                bool isPlainDirectory;
                try
                {
                    var attrs = File.GetAttributes(current);
                    // Must be a directory and not a reparse point; a missing or unreadable folder
                    // counts as unsafe.
                    isPlainDirectory = (attrs & FileAttributes.Directory) != 0 && (attrs & FileAttributes.ReparsePoint) == 0;
                }
                catch { isPlainDirectory = false; }

                if (!isPlainDirectory) { safe = false; break; }
                // The comparison is plain case-insensitive text, so the root must be in the same
                // normalized form as the path being walked.
                if (current.Equals(root, StringComparison.OrdinalIgnoreCase)) { safe = true; break; }

                var parent = Path.GetDirectoryName(current);
                // Leaving the root's subtree without meeting the root counts as unsafe.
                if (string.IsNullOrEmpty(parent) || !PathGuard.IsPathWithin(parent, root)) { safe = false; break; }
                current = parent;
            }

            // Example: root C:\R and dir C:\R\a\b, all plain, caches C:\R\a\b, C:\R\a and C:\R as
            // true; a later C:\R\a\c checks only c before hitting a. If C:\R\a were a junction, a
            // and b would both be cached as false.
            foreach (var d in visited) cache[d] = safe;
            return safe;
        }

        /// <summary>
        /// The log service is the only dependency; all scan and clean state starts empty.
        /// </summary>
        public DiskCleanupService(ActionLogService log)
        {
            _log = log;
        }

        /// <summary>
        /// The Windows folder from the OS known folder; falls back to the
        /// SystemRoot environment variable only when that is empty.
        /// </summary>
        private static string ResolveWindowsDir()
        {
            // Returns an empty string when both sources are empty, and ScanAsync then leaves the
            // Windows Temp root unset.
            var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrWhiteSpace(windowsDir))
                windowsDir = Environment.GetEnvironmentVariable("SystemRoot") ?? string.Empty;
            return windowsDir;
        }

        /// <summary>
        /// The whole scan runs on a pool thread, and onProgress is called from worker threads,
        /// possibly several at once.
        /// </summary>
        public Task<DiskCleanupScanResult> ScanAsync(Action<object>? onProgress = null)
        {
            return Task.Run(() =>
            {
                // Known folders are read once and shared by every job.
                var known = PathGuard.KnownFolderSet.Current();
                var localApp = known.LocalAppData;
                var roamingApp = known.RoamingAppData;
                var userProfile = known.UserProfile;
                var programData = known.ProgramData;

                var windowsDir = ResolveWindowsDir();
                // When the Windows folder is unknown this is empty, and the root is skipped
                // without a warning because it is not the user temp root.
                var winTemp = string.IsNullOrWhiteSpace(windowsDir) ? string.Empty : Path.Combine(windowsDir, "Temp");
                // Only the restorable cache folders of each browser profile.
                var browserCacheRoots = CollectBrowserCacheOnlyDirectories(localApp);
                // An empty Downloads path is skipped the same way, so the installer category
                // simply shows no files.
                var downloadsDir = string.IsNullOrWhiteSpace(userProfile) ? string.Empty : Path.Combine(userProfile, "Downloads");
                var werProgramData = string.IsNullOrWhiteSpace(programData) ? string.Empty : Path.Combine(programData, "Microsoft", "Windows", "WER");

                // Concurrent because the parallel jobs write their plans at the same time.
                var plans = new ConcurrentDictionary<string, CategoryPlan>(StringComparer.OrdinalIgnoreCase);

                (CleanupCategoryInfo? Info, List<string> Files) RunScanJob(
                    string id, string name, string group, string risk, bool recommended, bool requiresAdmin,
                    string description, string why,
                    IEnumerable<CleanupRoot> roots, TimeSpan minAge,
                    string[]? allowedExtensions = null, bool recursive = true, bool allowProgramFilesCache = false)
                {
                    // Stores a plan for every folder-based category scanned, even one that found
                    // no files.
                    var (info, files, plan) = ScanFolderJob(id, name, group, risk, recommended, requiresAdmin,
                        description, why, roots, known, minAge, allowedExtensions, recursive, allowProgramFilesCache);
                    plans[id] = plan;
                    return (info, files);
                }

                // Index fixes display order regardless of completion order; Label is used only in
                // progress text. Minimum ages: 12 hours for both temp folders, 6 hours for shader
                // caches, 1 hour for crash dumps, none for browser caches, 7 days for package and
                // game caches, 30 days for installers.
                var jobs = new (int Index, Func<(CleanupCategoryInfo? Info, List<string> Files)> Run, string Label)[]
                {
                    (1, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "user_temp", "User Temporary Files", "SafeSystem", "Safe", true, false,
                        "Leftover temporary files in %TEMP% older than 12 hours.",
                        "Installers and apps leave temp files behind; active files under 12 hours old are automatically skipped.",
                        new[] { new CleanupRoot(Path.GetTempPath(), string.Empty, IsUserTemp: true) },
                        TimeSpan.FromHours(12))), "User Temp"),
                    (2, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "win_temp", "Windows Temporary Files", "SafeSystem", "Safe", true, true,
                        "System-wide temp files in the Windows Temp folder older than 12 hours.",
                        "Safe to remove once Windows installers and background tasks finish.",
                        new[] { new CleanupRoot(winTemp, winTemp) },
                        TimeSpan.FromHours(12))), "Windows Temp"),
                    (3, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "shader_cache", "DirectX & GPU Shader Caches", "SafeSystem", "Safe", true, false,
                        "Compiled graphics shaders (DirectX, NVIDIA DXCache/GLCache, AMD DxCache).",
                        "Old shaders accumulate across game updates. Note: clearing shader caches can briefly cause game stutter while shaders recompile automatically.",
                        new[]
                        {
                            new CleanupRoot(Path.Combine(localApp, "D3DSCache"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "NVIDIA", "DXCache"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "NVIDIA", "GLCache"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "AMD", "DxCache"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "AMD", "GLCache"), localApp)
                        },
                        TimeSpan.FromHours(6))), "GPU Shader Caches"),
                    (4, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "crash_dumps", "Crash Dumps & Error Reports", "SafeSystem", "Safe", true, false,
                        "Archived Windows Error Reporting logs and local app crash dumps.",
                        "Diagnostic dump files can grow to hundreds of megabytes after an app crash.",
                        new[]
                        {
                            new CleanupRoot(Path.Combine(localApp, "CrashDumps"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "Microsoft", "Windows", "WER", "ReportArchive"), localApp),
                            new CleanupRoot(string.IsNullOrEmpty(werProgramData) ? string.Empty : Path.Combine(werProgramData, "ReportArchive"), werProgramData)
                        },
                        TimeSpan.FromHours(1))), "Crash Dumps"),
                    (5, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "browser_cache", "Web Browser Caches (Cache Only)", "BrowserCaches", "Safe", true, false,
                        "Temporary cached web images/scripts for Edge, Chrome, Brave & Firefox. Never touches logins, cookies, passwords, or bookmarks.",
                        "Browser caches quietly expand to several gigabytes while keeping your sign-ins completely untouched.",
                        browserCacheRoots.Select(r => new CleanupRoot(r, localApp)),
                        TimeSpan.Zero)), "Browser Caches"),
                    (6, new Func<(CleanupCategoryInfo?, List<string>)>(() => {
                        // The Recycle Bin job reports totals only; it has no file list and no
                        // plan, and CleanCategoriesAsync empties the bin as a whole.
                        var (bytes, items) = RecycleBinService.GetRecycleBinStats();
                        // The long item count is clamped so it fits FileCount.
                        return (new CleanupCategoryInfo
                        {
                            Id = "recycle_bin", Name = "Windows Recycle Bin", Group = "SafeSystem", RiskLevel = "ReviewFirst", RecommendedChecked = false, RequiresAdmin = false,
                            TotalBytes = bytes, FileCount = (int)Math.Min(int.MaxValue, items),
                            Description = "Items you previously deleted that are still occupying disk space.",
                            WhyItMatters = "Unchecked by default so you can verify you don't need anything from the Recycle Bin before emptying it."
                        }, new List<string>());
                    }), "Recycle Bin"),
                    (7, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "dev_caches", "Developer Package Caches (npm, pip, NuGet, Gradle, Cargo)", "DevAndGaming", "ReviewFirst", false, false,
                        "Downloaded package manager caches (npm, pip, NuGet v3-cache, Gradle, Cargo) older than 7 days.",
                        "Note: cleaning package caches frees gigabytes, but your next build will temporarily take longer while re-downloading required packages.",
                        new[]
                        {
                            new CleanupRoot(Path.Combine(roamingApp, "npm-cache"), roamingApp),
                            new CleanupRoot(Path.Combine(localApp, "npm-cache"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "pip", "Cache"), localApp),
                            new CleanupRoot(Path.Combine(localApp, "NuGet", "v3-cache"), localApp),
                            new CleanupRoot(Path.Combine(userProfile, ".gradle", "caches"), Path.Combine(userProfile, ".gradle")),
                            new CleanupRoot(Path.Combine(userProfile, ".cargo", "registry", "cache"), Path.Combine(userProfile, ".cargo"))
                        },
                        TimeSpan.FromDays(7))), "Developer Caches"),
                    (8, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "gaming_caches", "Gaming Shader Caches (Steam)", "DevAndGaming", "ReviewFirst", false, false,
                        "Pre-compiled Steam shader caches that games regenerate automatically when launched.",
                        "Note: games may briefly recompile shaders on next launch after clearing these caches.",
                        DiscoverSteamShaderCacheRoots(), TimeSpan.FromDays(7), null, true, allowProgramFilesCache: true)), "Gaming Caches"),
                    (9, new Func<(CleanupCategoryInfo?, List<string>)>(() => {
                        // The advisory job returns null info when no large image was found, which
                        // drops the category from the results.
                        var alerts = FindVirtualDiskAlerts(localApp);
                        if (alerts.Count == 0) return (null, new List<string>());
                        // Its file list is empty and PlanCleanOrder removes its id, so this
                        // category can never be cleaned.
                        return (new CleanupCategoryInfo
                        {
                            Id = "wsl_docker_alert", Name = "WSL2 & Docker Virtual Disks (Read-Only Advisory)", Group = "DevAndGaming", RiskLevel = "ReadOnlyAlert", RecommendedChecked = false,
                            TotalBytes = alerts.Sum(f => f.SizeBytes), FileCount = alerts.Count,
                            Description = "Linux/Docker ext4.vhdx disk images grow over time and never shrink automatically.",
                            WhyItMatters = "Telsavo never deletes virtual disks automatically. Use 'docker system prune' or 'Optimize-VHD' to safely compact them.",
                            ReadOnlyGuidance = "Run 'docker system prune' in your terminal or compact WSL2 disks after 'wsl --shutdown'.",
                            SampleFiles = alerts.Take(10).ToList()
                        }, new List<string>());
                    }), "WSL2 & Docker Disks"),
                    (10, new Func<(CleanupCategoryInfo?, List<string>)>(() => RunScanJob(
                        "old_installers", "Old Installers in Downloads (30+ Days Old)", "ReviewFirst", "ReviewFirst", false, false,
                        "Old .exe and .msi installer files sitting in your Downloads folder for over 30 days.",
                        "Once software is installed, its setup file is usually no longer needed. Unchecked by default — preview before moving to Recycle Bin.",
                        new[] { new CleanupRoot(downloadsDir, downloadsDir, IsKnownUserFolder: true) },
                        TimeSpan.FromDays(30), new[] { ".exe", ".msi" }, false)), "Old Downloads Installers"),
                };
                // Each result keeps its job index so order can be restored after parallel
                // completion.
                var completedBag = new ConcurrentBag<(int Index, CleanupCategoryInfo? Info, List<string> Files)>();
                int doneCount = 0;
                // At most four category scans run at once.
                Parallel.ForEach(jobs, new ParallelOptions { MaxDegreeOfParallelism = 4 }, job =>
                {
                    var (info, files) = job.Run();
                    // Jobs that returned null info are left out of the results but still count
                    // toward progress.
                    if (info is not null) completedBag.Add((job.Index, info, files));
                    // Each job gets a unique count, e.g. the third to finish of 10 reports 30%.
                    // Callbacks from different threads can interleave, so a lower percentage may
                    // arrive after a higher one.
                    var done = Interlocked.Increment(ref doneCount);
                    onProgress?.Invoke(new { phase = "cleanup", percentage = (int)Math.Round(done * 100.0 / jobs.Length), detail = $"Scanned {job.Label} ({done}/{jobs.Length})..." });
                });
                // Sorting by index restores the fixed job order for display.
                var orderedResults = completedBag.OrderBy(x => x.Index).ToList();
                var categories = orderedResults.Select(x => x.Info!).ToList();
                var filesByCategory = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

                foreach (var res in orderedResults)
                {
                    // Categories with no files get no entry, so CleanCategoriesAsync skips them.
                    if (res.Files.Count > 0) filesByCategory[res.Info!.Id] = res.Files;
                }

                // Both dictionaries are replaced only after every job has finished; the plans are
                // copied into an ordinary dictionary.
                _lastScanPlans = new Dictionary<string, CategoryPlan>(plans, StringComparer.OrdinalIgnoreCase);
                _lastScannedFilesByCategory = filesByCategory;

                // Advisory WSL/Docker disks ("ReadOnlyAlert") are never
                // selected and must not inflate the reclaimable total.
                var totalReclaimable = categories.Where(c => c.RiskLevel != "ReadOnlyAlert").Sum(c => c.TotalBytes);
                // Only "Safe" categories count here; the Recycle Bin is "ReviewFirst", so it
                // counts in the total above but not in this one.
                var safeReclaimable = categories.Where(c => c.RiskLevel == "Safe").Sum(c => c.TotalBytes);

                return new DiskCleanupScanResult
                {
                    ScannedAtUtc = DateTime.UtcNow,
                    TotalReclaimableBytes = totalReclaimable,
                    SafeReclaimableBytes = safeReclaimable,
                    Categories = categories
                };
            });
        }

        /// <summary>
        /// The raw counts from one clean run; DescribeOutcome and the log entry are derived from
        /// it.
        /// </summary>
        public sealed record CleanOutcome(int PermanentlyRemovedFiles, long PermanentlyRemovedBytes, int RecycledFiles, long RecycledBytes, bool RecycleBinEmptied, long RecycleBinItems, long RecycleBinBytes, bool Cancelled);

        /// <summary>
        /// Volatile read of the busy flag, so another thread sees the value set by the running
        /// clean.
        /// </summary>
        public bool IsCleaning => Volatile.Read(ref _isCleaning) == 1;

        /// <summary>
        /// Only signals the token: the loops check it between categories and between files, so a
        /// file being deleted finishes, and neither the bin emptying nor the installer batch
        /// receives the token.
        /// </summary>
        public void CancelActiveCleanup()
        {
            // The finally block in CleanCategoriesAsync clears and disposes this source, so a
            // cancel racing it could throw; the exception is ignored.
            try { _activeCleanupCts?.Cancel(); } catch { }
        }

        /// <summary>Single-slot busy gate — overlapping Clean Selected runs
        /// would race on the same files and the Recycle Bin; the second call
        /// refuses instead of queueing.</summary>
        private int _isCleaning;

        /// <summary>
        /// Set for the duration of one clean run and cleared in its finally block.
        /// </summary>
        private CancellationTokenSource? _activeCleanupCts;

        public async Task<SafetyActionResult> CleanCategoriesAsync(List<string> categoryIds, bool sendToRecycleBin = true, Action<object>? onProgress = null)
        {
            // An empty selection returns before the busy gate, so it never marks the service busy.
            if (categoryIds.Count == 0) return new SafetyActionResult { Success = false, Message = "No cleanup categories selected." };

            // Sets the flag to 1 only if it was 0; a second caller gets the refusal message
            // instead of waiting.
            if (Interlocked.CompareExchange(ref _isCleaning, 1, 0) != 0)
                return new SafetyActionResult { Success = false, Message = "A disk cleanup is already running in the background." };

            // A new source per run, so cancelling one run cannot affect the next.
            var cts = new CancellationTokenSource();
            _activeCleanupCts = cts;
            var ct = cts.Token;
            try
            {
                // Local copies of the references, so a scan that finishes during this clean does
                // not change what it works on.
                var filesByCategory = _lastScannedFilesByCategory;
                var plans = _lastScanPlans;

                // Recycle Bin first, then the remaining checked categories in order.
                var cleanOrder = PlanCleanOrder(categoryIds);
                // PlanCleanOrder always moves the bin to the front, so checking index 0 is enough.
                var emptyRecycleBin = cleanOrder.Count > 0 && cleanOrder[0].Equals("recycle_bin", StringComparison.OrdinalIgnoreCase);
                var fileCategories = cleanOrder.Where(id => !id.Equals("recycle_bin", StringComparison.OrdinalIgnoreCase)).ToList();

                var (outcome, warnings) = await Task.Run(() =>
                {
                    // Counts the scanned files of the selected categories; this total drives the
                    // percentage.
                    int totalFilesPlanned = fileCategories.Sum(id => filesByCategory.TryGetValue(id, out var list) ? list.Count : 0);
                    var processed = 0;
                    var permanentCount = 0;
                    long permanentBytes = 0;
                    var recycledCount = 0;
                    long recycledBytes = 0;
                    var recycleBinEmptied = false;
                    long binItems = 0, binBytes = 0;
                    var wasCancelled = false;
                    var warns = new List<string>();
                    var lastEmit = Stopwatch.StartNew();

                    // One throttled emitter shared by the Recycle Bin and file-category
                    // steps so the progress never appears frozen. The payload carries the
                    // category, file counts and overall totals, so the status line still
                    // advances even if a client ignores the detail string.
                    var basePct = emptyRecycleBin ? 12 : 0;
                    // Skips calls less than 160 ms after the previous one unless forced. Forced
                    // calls mark category starts and ends so those are never dropped.
                    void Emit(string catLabel, string detail, bool force = false, int? overridePct = null)
                    {
                        if (!force && lastEmit.ElapsedMilliseconds < 160) return;
                        lastEmit.Restart();
                        // Example: bin emptied (base 12), 200 files planned and 100 processed
                        // gives 12 + round(100 × 86 / 200) = 55. The result is capped at 98 and
                        // floored at 4 when sent; with no planned files it is 50.
                        int pct;
                        if (overridePct.HasValue) pct = overridePct.Value;
                        else if (totalFilesPlanned > 0) pct = Math.Min(98, basePct + (int)Math.Round(processed * (98.0 - basePct) / totalFilesPlanned));
                        else pct = 50;
                        // The payload carries counts and totals as well as the text, so the status
                        // can advance even when the detail string is not shown.
                        onProgress?.Invoke(new
                        {
                            isCleaning = true,
                            category = catLabel,
                            filesProcessed = processed,
                            filesTotal = totalFilesPlanned,
                            itemsRemoved = permanentCount + recycledCount + (int)Math.Min(int.MaxValue, binItems),
                            bytesReclaimed = permanentBytes + recycledBytes + binBytes,
                            percentage = Math.Max(4, pct),
                            detail
                        });
                    }

                    // Cancellation is checked once before the bin step; the emptying call itself
                    // cannot be interrupted.
                    if (emptyRecycleBin && !ct.IsCancellationRequested)
                    {
                        // Totals are read before emptying, so the reported items and bytes are
                        // what the bin held beforehand.
                        var (preBytes, preItems) = RecycleBinService.GetRecycleBinStats();
                        // Shows 6% while the bin empties, since no files have been processed yet.
                        Emit("Windows Recycle Bin", $"Emptying Recycle Bin ({preItems:N0} items) — feel free to use other tabs while Windows finishes...", force: true, overridePct: 6);
                        var (ok, err) = RecycleBinService.EmptyRecycleBin();
                        // On failure the counts stay zero and a warning is added; the file
                        // categories still run.
                        if (ok)
                        {
                            recycleBinEmptied = true;
                            binItems = preItems;
                            binBytes = preBytes;
                        }
                        else warns.Add($"Recycle Bin: {err}");
                    }
                    else if (emptyRecycleBin)
                    {
                        // Cancelled before the bin step started, so the bin is left untouched.
                        wasCancelled = true;
                    }

                    // Shared across all categories in this run, so common parent folders are
                    // checked only once; it is not kept between runs.
                    var dirCache = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

                    foreach (var catId in fileCategories)
                    {
                        // Cancellation is checked before each category.
                        if (ct.IsCancellationRequested) { wasCancelled = true; break; }
                        // Categories without scanned files are skipped and add nothing to
                        // progress, matching totalFilesPlanned.
                        if (!filesByCategory.TryGetValue(catId, out var files) || files.Count == 0) continue;

                        // A category with no stored plan or no validated roots
                        // is skipped and counted, never deleted.
                        if (!plans.TryGetValue(catId, out var plan) || plan.ValidatedRoots.Count == 0)
                        {
                            // Their files still count as processed so the percentage can reach its
                            // end.
                            processed += files.Count;
                            continue;
                        }

                        var catName = FriendlyCategoryName(catId);
                        Emit(catName, $"Cleaning {catName} ({files.Count:N0} files)...", force: true);
                        // One time per category, so every file in it is judged against the same
                        // age cutoff.
                        var now = DateTime.UtcNow;

                        // Installers are the only category sent to the Recycle Bin; every other
                        // category is deleted permanently below.
                        if (catId.Equals("old_installers", StringComparison.OrdinalIgnoreCase))
                        {
                            // Re-validate each installer just before sending the
                            // batch to the Recycle Bin.
                            var verified = files
                                .Where(f => { try { return IsSafeToDeleteNow(f, plan, dirCache, now, out _); } catch { return false; } })
                                .ToList();
                            // Only files that passed the re-check are passed on, and the batch
                            // call gets no cancellation token.
                            var (movedInstallerFiles, movedInstallerBytes, recycleWarnings) = RecycleBinService.DeleteBatchToRecycleBin(verified, true);
                            recycledCount += movedInstallerFiles;
                            recycledBytes += movedInstallerBytes;
                            // All scanned installers count as processed, including those rejected
                            // by the re-check.
                            processed += files.Count;
                            warns.AddRange(recycleWarnings);
                            Emit(catName, $"Moved {movedInstallerFiles} old installer(s) to the Recycle Bin.", force: true);
                            continue;
                        }

                        foreach (var f in files)
                        {
                            if (ct.IsCancellationRequested) { wasCancelled = true; break; }
                            // Counted before the checks, so skipped and failed files also move the
                            // progress forward.
                            processed++;
                            try
                            {
                                // A file that fails the re-check, or whose check or delete throws,
                                // is counted as processed but not as removed.
                                if (!IsSafeToDeleteNow(f, plan, dirCache, now, out var sizeNow)) continue;
                                File.Delete(f);
                                permanentCount++;
                                // Uses the size read during the re-check, just before the delete.
                                permanentBytes += sizeNow;
                            }
                            catch { }

                            // Emit every 75 files so even a mid-size category
                            // shows movement.
                            if (processed % 75 == 0)
                                Emit(catName, $"Cleaning {catName}: {permanentCount:N0} removed ({processed:N0}/{totalFilesPlanned:N0})...");
                        }
                        // The inner break only leaves the file loop; this stops the remaining
                        // categories as well.
                        if (wasCancelled) break;
                    }

                    // The counts reflect only what completed before any cancellation.
                    return (new CleanOutcome(permanentCount, permanentBytes, recycledCount,
                        recycledBytes, recycleBinEmptied, binItems, binBytes, wasCancelled), warns);
                });

                // The factual outcome message; see DescribeOutcome.
                var (finalMsg, canUndo, reversible, logSummary) = DescribeOutcome(outcome);
                // Same formula as DescribeOutcome, so the result count matches the message.
                var itemsAffected = outcome.PermanentlyRemovedFiles + outcome.RecycledFiles +
                                    (outcome.RecycleBinEmptied ? (int)Math.Min(int.MaxValue, outcome.RecycleBinItems) : 0);

                // Bin bytes are counted only when the emptying succeeded.
                var bytes = outcome.PermanentlyRemovedBytes + outcome.RecycledBytes +
                            (outcome.RecycleBinEmptied ? outcome.RecycleBinBytes : 0);
                // Records the originally requested ids in Details, not the filtered clean order.
                await _log.RecordAsync(new ActionLogEntry
                {
                    Category = "DiskCleanup",
                    // A cancelled run is recorded as such.
                    ActionType = outcome.Cancelled ? "CleanSelectedCancelled" : "CleanSelectedCategories",
                    Summary = logSummary,
                    BytesAffected = bytes,
                    ItemsCount = itemsAffected,
                    Reversible = reversible,
                    Details = categoryIds
                });

                // Success is true even for a cancelled run or one with failed files; failures show
                // up in Warnings and the message.
                return new SafetyActionResult
                {
                    Success = true,
                    ItemsAffected = itemsAffected,
                    BytesReclaimed = bytes,
                    CanUndo = canUndo,
                    Warnings = warnings,
                    Message = finalMsg
                };
            }
            finally
            {
                // The flag is cleared last, so a new run cannot start until this run's token
                // source has been cleared and disposed.
                _activeCleanupCts = null;
                cts.Dispose();
                Volatile.Write(ref _isCleaning, 0);
            }
        }

        /// <summary>
        /// Unknown ids are shown unchanged.
        /// </summary>
        private static string FriendlyCategoryName(string id) => id switch
        {
            "user_temp" => "User Temporary Files",
            "win_temp" => "Windows Temporary Files",
            "shader_cache" => "DirectX & GPU Shader Caches",
            "crash_dumps" => "Crash Dumps & Error Reports",
            "browser_cache" => "Web Browser Caches",
            "dev_caches" => "Developer Package Caches",
            "gaming_caches" => "Gaming Shader Caches",
            "old_installers" => "Old Downloads Installers",
            "recycle_bin" => "Windows Recycle Bin",
            _ => id
        };

        /// <summary>
        /// Non-elevated callers go through the elevated helper with a 3-minute wait; elevated
        /// callers run DISM directly.
        /// </summary>
        public async Task<WinSxSReport> AnalyzeWinSxSAsync()
        {
            if (!ElevationHelper.IsAdministrator())
            {
                // Route the WinSxS/DISM analysis through the Elevated Helper.
                var helper = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest { Action = ElevatedActions.AnalyzeWinSxS }, TimeSpan.FromMinutes(3));
                // Anything other than a successful reply with data that deserializes falls through
                // to the failure report below.
                if (helper.Success && !string.IsNullOrWhiteSpace(helper.DataJson))
                {
                    try
                    {
                        // Property names are matched ignoring case, so the helper's JSON casing
                        // does not have to match exactly.
                        var report = JsonSerializer.Deserialize<WinSxSReport>(helper.DataJson,
                            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                        if (report is not null) return report;
                    }
                    catch { }
                }
                // RequiresElevation is set only when the user declined the elevation prompt; other
                // failures carry the helper's message.
                return new WinSxSReport { Success = false, RequiresElevation = helper.UserCancelledUac, Summary = helper.Message };
            }

            return await AnalyzeWinSxSLocalElevatedAsync();
        }

        /// <summary>
        /// Checks elevation again itself, so calling it directly without rights returns a report
        /// instead of running DISM.
        /// </summary>
        public Task<WinSxSReport> AnalyzeWinSxSLocalElevatedAsync()
        {
            return Task.Run(() =>
            {
                if (!ElevationHelper.IsAdministrator())
                {
                    return new WinSxSReport { Success = false, RequiresElevation = true, Summary = "Analyzing the Windows Component Store (WinSxS) via Microsoft DISM requires Administrator approval." };
                }
                try
                {
                    // /English makes DISM print the English labels the patterns below look for.
                    // The call blocks this pool thread for up to 10 minutes and cannot be
                    // cancelled.
                    var run = ProcessRunner.RunAsync("dism.exe",
                        new[] { "/Online", "/Cleanup-Image", "/AnalyzeComponentStore", "/English" },
                        TimeSpan.FromMinutes(10), CancellationToken.None, null).GetAwaiter().GetResult();
                    // A process that never started and one that timed out get separate messages;
                    // both say nothing changed.
                    if (!run.Started || run.TimedOut)
                    {
                        return new WinSxSReport
                        {
                            Success = false,
                            Summary = run.TimedOut
                                ? "Microsoft DISM did not finish the read-only WinSxS analysis within 10 minutes and was stopped. Nothing was changed."
                                : "Microsoft DISM could not be started. Nothing was changed."
                        };
                    }

                    var output = run.StandardOutput;
                    // Each value is the trimmed text after the label's colon, or "Unknown" when
                    // the label is missing.
                    var sizeRaw = MatchLine(output, @"Actual Size of Component Store\s*:\s*(.+)");
                    var reclaim = MatchLine(output, @"Number of Reclaimable Packages\s*:\s*(.+)");
                    var cleanupRec = MatchLine(output, @"Component Store Cleanup Recommended\s*:\s*(.+)");

                    // Only an exact "Yes" counts; "Unknown" means cleanup is not recommended.
                    var isRec = cleanupRec.Equals("Yes", StringComparison.OrdinalIgnoreCase);

                    // Success depends only on the exit code; the parsed fields and summary are
                    // filled in either way.
                    return new WinSxSReport
                    {
                        Success = run.ExitCode == 0,
                        ActualSize = sizeRaw,
                        ReclaimablePackages = reclaim,
                        CleanupRecommended = isRec,
                        Summary = isRec ? $"Microsoft DISM recommends safe WinSxS cleanup ({reclaim} reclaimable package(s))." : $"WinSxS Component Store ({sizeRaw}) is healthy — cleanup is not currently needed.",
                        RawOutput = output.Trim()
                    };
                }
                catch (Exception ex)
                {
                    // Unexpected errors are logged and returned as a failed report with the
                    // exception message.
                    _log.LogError("DiskCleanupService", ex);
                    return new WinSxSReport { Success = false, Summary = ex.Message };
                }
            });
        }

        /// <summary>
        /// Like the analysis, non-elevated callers use the helper, here with a 6-minute wait, and
        /// elevated callers run DISM directly.
        /// </summary>
        public async Task<SafetyActionResult> RunSafeWinSxSCleanupAsync()
        {
            if (!ElevationHelper.IsAdministrator())
            {
                // Route `dism /StartComponentCleanup` through the Elevated Helper.
                var helper = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest { Action = ElevatedActions.CleanWinSxS }, TimeSpan.FromMinutes(6));
                // Only a successful helper run is recorded in the action log.
                if (helper.Success)
                {
                    await _log.RecordAsync(new ActionLogEntry
                    {
                        Category = "DiskCleanup",
                        ActionType = "DismStartComponentCleanup",
                        Summary = "Ran official Microsoft DISM StartComponentCleanup on WinSxS via isolated Elevated Helper",
                        ItemsCount = 1,
                        Reversible = false
                    });
                }
                // The helper's item count and message are passed back unchanged.
                return new SafetyActionResult { Success = helper.Success, RequiresElevation = helper.UserCancelledUac, ItemsAffected = helper.ItemsAffected, Message = helper.Message };
            }

            return await RunSafeWinSxSCleanupLocalElevatedAsync();
        }

        public async Task<SafetyActionResult> RunSafeWinSxSCleanupLocalElevatedAsync()
        {
            // Checked here too because this method is public and runs DISM itself.
            if (!ElevationHelper.IsAdministrator())
            {
                return new SafetyActionResult { Success = false, RequiresElevation = true, Message = "Running official Microsoft DISM Component Cleanup requires Administrator privileges." };
            }

            var result = await Task.Run(() =>
            {
                try
                {
                    // DISM /StartComponentCleanup can run long on a loaded or HDD system.
                    var run = ProcessRunner.RunAsync("dism.exe",
                        new[] { "/Online", "/Cleanup-Image", "/StartComponentCleanup", "/English" },
                        TimeSpan.FromMinutes(45), CancellationToken.None, null).GetAwaiter().GetResult();
                    // A process that never started changed nothing, so it gets its own message.
                    if (!run.Started)
                    {
                        return new SafetyActionResult { Success = false, Message = "Microsoft DISM could not be started. Nothing was changed." };
                    }
                    if (run.TimedOut)
                    {
                        return new SafetyActionResult { Success = false, Message = "Microsoft DISM Component Cleanup did not finish within 45 minutes and was stopped. Windows keeps the component store consistent; run Windows Update or 'DISM /Online /Cleanup-Image /RestoreHealth' if problems appear." };
                    }

                    // A nonzero exit code reports the code and DISM's output, and ItemsAffected
                    // stays 0.
                    var ok = run.ExitCode == 0;
                    return new SafetyActionResult
                    {
                        Success = ok,
                        ItemsAffected = ok ? 1 : 0,
                        Message = ok ? "Microsoft DISM Component Store cleanup completed safely!" : $"DISM finished with code {run.ExitCode}. Output: {run.StandardOutput.Trim()}"
                    };
                }
                catch (Exception ex) { return new SafetyActionResult { Success = false, Message = ex.Message }; }
            });

            // Only a successful run is logged, and it is recorded as not reversible.
            if (result.Success)
            {
                await _log.RecordAsync(new ActionLogEntry
                {
                    Category = "DiskCleanup",
                    ActionType = "DismStartComponentCleanup",
                    Summary = "Ran official Microsoft DISM StartComponentCleanup on WinSxS",
                    ItemsCount = 1,
                    Reversible = false
                });
            }
            return result;
        }

        /// <summary>
        /// Returns group 1 of the first case-insensitive match, trimmed, or "Unknown" when the
        /// pattern does not match.
        /// </summary>
        private static string MatchLine(string text, string pattern)
        {
            var m = Regex.Match(text, pattern, RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim() : "Unknown";
        }
    }
}
