/*
 * Previews, exports and erases the files an app keeps in its local data folder, driven by the
 * ProfileFiles, SharedFiles, SharedFilePatterns and SharedFolders tables. Each public delete
 * method first passes the base directory through ValidateDataRoot, then checks every target with
 * ValidateInsideRoot and, for folders, TreeContainsLink before removing anything. Outcomes are
 * collected in a LocalDataEraseReport as display labels rather than paths, with Refused set when a
 * method stops before deleting. BuildPreview sizes the same tables with Measure, and ExportToZip
 * copies the known files into a zip that is built under a temporary name and renamed only when
 * finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services
{
    /// <summary>
    /// One row of the preview; Bytes and Files come from Measure, except the account row, which
    /// leaves both at zero.
    /// </summary>
    public sealed class LocalDataItem
    {
        public string Id { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public long Bytes { get; set; }
        public int Files { get; set; }
    }

    /// <summary>
    /// BuildPreview sets IsGuest, both item lists and PausedStartupItems; the other members are
    /// left at their defaults there.
    /// </summary>
    public sealed class LocalDataPreview
    {
        public bool IsGuest { get; set; }
        public bool RequiresPassword { get; set; }
        public List<LocalDataItem> ProfileItems { get; set; } = new();
        public List<LocalDataItem> SharedItems { get; set; } = new();
        public List<string> PausedStartupItems { get; set; } = new();
        public int OtherProfileCount { get; set; }
        public bool LicencePresent { get; set; }
    }

    /// <summary>
    /// Removed and Failed hold labels, not paths, so one label shared by several files can appear
    /// more than once or in both lists. Refused is set only on paths that return before any
    /// deletion.
    /// </summary>
    public sealed class LocalDataEraseReport
    {
        public List<string> Removed { get; } = new();
        public List<string> Failed { get; } = new();
        public bool Refused { get; set; }
        public string RefusedReason { get; set; } = string.Empty;
    }

    /// <summary>
    /// FilePath is set only on success; Entries lists the zip entry names in the order they were
    /// written.
    /// </summary>
    public sealed class LocalDataExportResult
    {
        public bool Success { get; init; }
        public string Message { get; init; } = string.Empty;
        public string? FilePath { get; init; }
        public List<string> Entries { get; init; } = new();
    }

    /// <summary>
    /// Previewing what Telsavo stores locally, exporting that information, and erasing it on disk.
    ///
    /// Every delete goes through a containment check: the path must be within the base directory
    /// (case-insensitively), it must not be the base directory itself, and no reparse point may sit
    /// anywhere inside its subtree. Whole folders are removed only after the containment check.
    /// A reparse point is never followed.
    /// </summary>
    public static class LocalDataService
    {
        /// <summary>
        /// Matched by IsDeleteConfirmation after trimming and ignoring case, so " delete " is
        /// accepted.
        /// </summary>
        public const string ConfirmWord = "DELETE";

        /// <summary>Known files in a profile folder, with a label for the preview.</summary>
        public static readonly (string Id, string File, string Name)[] ProfileFiles =
        {
            ("preferences", "preferences.json", "Preferences"),
            ("automation", "automation.json", "Automation settings"),
            ("automationHistory", "automation-history.json", "Automation history"),
            ("avatar", "avatar.png", "Profile picture"),
        };

        /// <summary>
        /// PC-wide files directly in the base directory, used by the preview, by DeleteSharedData
        /// and by the export.
        /// </summary>
        public static readonly (string Id, string File, string Name)[] SharedFiles =
        {
            ("actionHistory", "action-history.json", "Action history"),
            ("perfHistory", "perf-history.json", "Performance history"),
            ("healthHistory", "health-history.json", "Health history"),
        };

        /// <summary>
        /// Globbed in the base directory only. Each pattern must begin with the extensionless name
        /// of a SharedFiles entry, because DeleteSharedData picks its label with First, which
        /// throws when nothing matches; for example "perf-history.json.*.tmp" begins with
        /// "perf-history".
        /// </summary>
        public static readonly string[] SharedFilePatterns =
        {
            "action-history.corrupt-*.json",
            "action-history.*.tmp",
            "perf-history.json.*.tmp",
            "health-history.json.*.tmp",
        };

        /// <summary>
        /// These folders are emptied by DeleteSharedData but kept themselves; they are measured for
        /// the preview and not exported.
        /// </summary>
        public static readonly (string Id, string Dir, string Name)[] SharedFolders =
        {
            ("logs", "logs", "Logs"),
            ("backups", "backups", "Backups (registry, PATH and drivers)"),
            ("quarantine", "quarantine", "Quarantine (paused startup items)"),
        };

        /// <summary>
        /// A null input becomes null after the trim and never equals the word, so it returns false.
        /// </summary>
        public static bool IsDeleteConfirmation(string? text)
            => string.Equals(text?.Trim(), ConfirmWord, StringComparison.OrdinalIgnoreCase);

        /// <summary>The base directory must exist and must not be a drive root, a personal or protected
        /// system folder, or a link.</summary>
        public static (bool Ok, string Reason) ValidateDataRoot(string root)
        {
            // Checks run cheapest first, and the existence check precedes the location and link
            // checks, which need a real folder.
            if (string.IsNullOrWhiteSpace(root)) return (false, "Telsavo's data folder is unknown.");
            var full = PathGuard.Normalize(root);
            if (!Directory.Exists(full)) return (false, "Telsavo's data folder was not found.");
            if (PathGuard.IsDriveRoot(full) || PathGuard.IsUserProfileOrPersonalRoot(full) || PathGuard.IsProtectedSystemPath(full))
                return (false, "Telsavo's data folder is in an unexpected place, so nothing was deleted.");
            if (PathGuard.HasUnsafeReparsePoint(full))
                return (false, "Telsavo's data folder is a link to another location, so nothing was deleted.");
            return (true, "OK");
        }

        /// <summary>
        /// Strict containment: the target must lie below the base directory, and the base directory
        /// itself is refused, compared case-insensitively after normalization.
        /// </summary>
        public static (bool Ok, string Reason) ValidateInsideRoot(string root, string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return (false, "Empty path.");
            var full = PathGuard.Normalize(root);
            var t = PathGuard.Normalize(target);
            // Normalization can yield an empty string, which is refused rather than compared.
            if (string.IsNullOrEmpty(full) || string.IsNullOrEmpty(t)) return (false, "Empty path.");
            if (string.Equals(t, full, StringComparison.OrdinalIgnoreCase) || !PathGuard.IsPathWithin(t, full))
                return (false, "This path is outside Telsavo's data folder, so it was not deleted.");
            if (PathGuard.HasUnsafeReparsePoint(t))
                return (false, "This path goes through a link to another location, so it was not deleted.");
            return (true, "OK");
        }

        /// <summary>True if the directory itself or anything inside it is a reparse point (CWE-59).</summary>
        public static bool TreeContainsLink(string dir)
        {
            // Walks the tree with an explicit stack, so deep trees cannot overflow the call stack.
            try
            {
                var root = new DirectoryInfo(dir);
                if (!root.Exists) return false;
                // The start folder is tested on its own, since the loop below only inspects its
                // children.
                if ((root.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                var stack = new Stack<DirectoryInfo>();
                stack.Push(root);
                while (stack.Count > 0)
                {
                    foreach (var e in stack.Pop().EnumerateFileSystemInfos())
                    {
                        if ((e.Attributes & FileAttributes.ReparsePoint) != 0) return true;
                        if (e is DirectoryInfo d) stack.Push(d);
                    }
                }
                return false;
            }
            catch
            {
                // Any enumeration error counts as a link, so callers refuse instead of deleting a
                // tree they could not fully inspect.
                return true; // cannot prove the tree is safe — refuse
            }
        }

        /// <summary>Recursive size of a file or folder (0 when missing). Reparse points inside are skipped.</summary>
        private static (long bytes, int files) Measure(string path)
        {
            // A plain file counts as one file; a folder is walked with a stack. Any exception
            // discards the partial totals and yields (0, 0).
            try
            {
                if (File.Exists(path)) return (new FileInfo(path).Length, 1);
                if (!Directory.Exists(path)) return (0, 0);
                long bytes = 0;
                int files = 0;
                var stack = new Stack<DirectoryInfo>();
                stack.Push(new DirectoryInfo(path));
                while (stack.Count > 0)
                {
                    foreach (var e in stack.Pop().EnumerateFileSystemInfos())
                    {
                        // Link entries are neither counted nor descended, so a linked folder adds
                        // nothing to the size.
                        if ((e.Attributes & FileAttributes.ReparsePoint) != 0) continue; // not followed
                        if (e is DirectoryInfo d) stack.Push(d);
                        else if (e is FileInfo f)
                        {
                            bytes += f.Length;
                            files += 1;
                        }
                    }
                }
                return (bytes, files);
            }
            catch
            {
                return (0, 0);
            }
        }

        private static void DeleteFileChecked(string root, string file, string label, LocalDataEraseReport report)
        {
            // A missing file is silent: it is added to neither Removed nor Failed.
            if (!File.Exists(file)) return;
            var check = ValidateInsideRoot(root, file);
            // Besides the containment check, the file's own attributes are tested so a file that
            // is itself a reparse point is never deleted.
            if (!check.Ok || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
            {
                report.Failed.Add(label);
                return;
            }

            try
            {
                // Resetting attributes clears read-only, which would otherwise make File.Delete
                // fail.
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
                report.Removed.Add(label);
            }
            catch
            {
                report.Failed.Add(label);
            }
        }

        /// <summary>
        /// Empties a folder while keeping the folder itself, reporting one label for all its
        /// contents: Failed if any child could not be removed, otherwise Removed, even when the
        /// folder was already empty.
        /// </summary>
        private static void DeleteChildren(string dir, string label, LocalDataEraseReport report)
        {
            bool failed = false;
            foreach (var e in new DirectoryInfo(dir).EnumerateFileSystemInfos())
            {
                try
                {
                    if (e is DirectoryInfo childDir)
                    {
                        // Attribute errors are ignored here; the recursive delete below is tried
                        // anyway and its failure is caught per child.
                        foreach (var file in childDir.EnumerateFiles("*", SearchOption.AllDirectories))
                        {
                            try
                            {
                                file.Attributes = FileAttributes.Normal; // Delete(true) does not clear read-only
                            }
                            catch
                            {
                            }
                        }
                        childDir.Delete(true);
                    }
                    else
                    {
                        e.Attributes = FileAttributes.Normal;
                        e.Delete();
                    }
                }
                catch
                {
                    failed = true;
                }
            }

            if (failed) report.Failed.Add(label);
            else report.Removed.Add(label);
        }

        /// <summary>
        /// Deletes one profile's whole folder, but only when the folder is directly inside the base
        /// directory's profiles subfolder AND passes the containment check (not the base, no reparse point).
        /// </summary>
        public static LocalDataEraseReport DeleteProfileFolder(string root, string profileDir)
        {
            // Refusal order: base directory, then the profiles-parent rule, then containment, then
            // links; only after all pass is anything deleted.
            var report = new LocalDataEraseReport();
            var rootCheck = ValidateDataRoot(root);
            if (!rootCheck.Ok)
            {
                report.Refused = true;
                report.RefusedReason = rootCheck.Reason;
                return report;
            }

            // The parent of the target must equal the profiles folder exactly, so
            // root\profiles\alice passes while root\profiles\alice\sub and root\profiles itself,
            // whose parent is root, are refused.
            string profilesDir = PathGuard.Normalize(Path.Combine(root, "profiles"));
            string target = PathGuard.Normalize(profileDir);
            string parent = PathGuard.Normalize(Path.GetDirectoryName(target) ?? string.Empty);
            if (!string.Equals(parent, profilesDir, StringComparison.OrdinalIgnoreCase))
            {
                report.Refused = true;
                report.RefusedReason = "This profile folder is not inside Telsavo's profiles folder, so nothing was deleted.";
                return report;
            }

            var check = ValidateInsideRoot(root, target);
            if (!check.Ok)
            {
                report.Refused = true;
                report.RefusedReason = check.Reason;
                return report;
            }

            // A missing profile folder returns an empty report that is neither refused nor marked
            // removed.
            if (!Directory.Exists(target)) return report;
            // Scans the whole subtree, so a link anywhere inside blocks the recursive delete
            // below.
            if (TreeContainsLink(target))
            {
                report.Refused = true;
                report.RefusedReason = "Your profile folder contains a link to another location, so nothing was deleted. Remove the link first.";
                return report;
            }

            try
            {
                // Clears read-only on every file first, because the recursive delete fails on
                // read-only files.
                foreach (var f in new DirectoryInfo(target).EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        f.Attributes = FileAttributes.Normal;
                    }
                    catch
                    {
                    }
                }
                Directory.Delete(target, true);
                report.Removed.Add("Profile folder");
            }
            catch
            {
                // A file is locked — clear what we can, then try to remove the emptied folder.
                DeleteChildren(target, "Profile folder", report);
                // The non-recursive delete succeeds only if DeleteChildren emptied the folder; its
                // failure is ignored because the report already records the outcome.
                try
                {
                    Directory.Delete(target, false);
                }
                catch
                {
                }
            }

            return report;
        }

        /// <summary>
        /// Guest files live directly in the base directory, so only the known ProfileFiles names
        /// and their temp leftovers are removed; folders there are untouched.
        /// </summary>
        public static LocalDataEraseReport DeleteGuestProfileFiles(string root)
        {
            var report = new LocalDataEraseReport();
            var rootCheck = ValidateDataRoot(root);
            if (!rootCheck.Ok)
            {
                report.Refused = true;
                report.RefusedReason = rootCheck.Reason;
                return report;
            }

            foreach (var (_, file, name) in ProfileFiles)
            {
                DeleteFileChecked(root, Path.Combine(root, file), name, report);
            }
            // All temp leftovers share one label, so it can be listed several times in Removed or
            // Failed.
            foreach (var tmp in SafeGlob(root, "preferences.json.tmp")
                .Concat(SafeGlob(root, "automation*.json.tmp"))
                .Concat(SafeGlob(root, "avatar.*.tmp")))
            {
                DeleteFileChecked(root, tmp, "Temporary files", report);
            }

            return report;
        }

        /// <summary>
        /// Removes the PC-wide history files and their leftovers, and empties the logs, backups and
        /// quarantine folders. The optional clearActionHistory callback runs first; its failures are ignored.
        /// </summary>
        public static LocalDataEraseReport DeleteSharedData(string root, Func<bool>? clearActionHistory = null)
        {
            // Unlike DeleteProfileFolder, a bad shared folder is recorded as failed rather than
            // refusing the whole operation, and the other items still proceed.
            var report = new LocalDataEraseReport();
            var rootCheck = ValidateDataRoot(root);
            if (!rootCheck.Ok)
            {
                report.Refused = true;
                report.RefusedReason = rootCheck.Reason;
                return report;
            }

            try
            {
                // The callback runs before any file is deleted; its return value is not used and
                // its exceptions are swallowed.
                clearActionHistory?.Invoke();
            }
            catch
            {
            }

            foreach (var (_, file, name) in SharedFiles)
            {
                DeleteFileChecked(root, Path.Combine(root, file), name, report);
            }
            foreach (var pattern in SharedFilePatterns)
            {
                // Each leftover is reported under the history file whose name begins its pattern.
                var label = SharedFiles.First(f => pattern.StartsWith(Path.GetFileNameWithoutExtension(f.File), StringComparison.Ordinal)).Name;
                // Matches are top-level only and each goes through the same per-file checks as the
                // named files.
                foreach (var file in SafeGlob(root, pattern))
                {
                    DeleteFileChecked(root, file, label, report);
                }
            }
            foreach (var (_, dir, name) in SharedFolders)
            {
                var path = Path.Combine(root, dir);
                if (!Directory.Exists(path)) continue;
                // A folder outside the base or holding a link is listed as failed and skipped,
                // leaving its contents in place.
                if (!ValidateInsideRoot(root, path).Ok || TreeContainsLink(path))
                {
                    report.Failed.Add(name);
                    continue;
                }
                DeleteChildren(path, name, report);
            }

            return report;
        }

        /// <summary>
        /// Searches the top level only; any error, such as a missing or unreadable folder, yields
        /// no matches instead of throwing.
        /// </summary>
        private static IEnumerable<string> SafeGlob(string dir, string pattern)
        {
            try
            {
                return Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        /// <summary>
        /// Lists items from quarantine\startup, skipping manifest files. Names are sorted with the
        /// current culture ignoring case; an error mid-scan returns whatever was gathered before
        /// it.
        /// </summary>
        public static List<string> ListPausedStartupItems(string root)
        {
            var items = new List<string>();
            try
            {
                var dir = Path.Combine(root, "quarantine", "startup");
                if (!Directory.Exists(dir)) return items;
                foreach (var file in Directory.GetFiles(dir))
                {
                    if (StartupAndShellService.IsQuarantineManifestFile(file)) continue;
                    // The name recorded in the manifest wins when non-empty; a quarantined "x.bin"
                    // whose manifest says "Updater.exe" shows as "Updater".
                    string original = StartupAndShellService.ReadQuarantineManifest(file)?.OriginalFileName
                                      is { Length: > 0 } o ? o : Path.GetFileName(file);
                    items.Add(Path.GetFileNameWithoutExtension(original));
                }
            }
            catch
            {
            }
            return items.OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Does not validate either path; missing items simply measure as zero files and are left
        /// out.
        /// </summary>
        public static LocalDataPreview BuildPreview(string root, string profileDir, bool isGuest)
        {
            var preview = new LocalDataPreview { IsGuest = isGuest };
            foreach (var (id, file, name) in ProfileFiles)
            {
                var (bytes, files) = Measure(Path.Combine(profileDir, file));
                if (files > 0) preview.ProfileItems.Add(new LocalDataItem { Id = id, Name = name, Bytes = bytes, Files = files });
            }
            if (!isGuest)
            {
                // Whatever the known files do not account for becomes one extra row; for 10 files
                // of 5000 bytes with 3 known files of 4000 bytes, the row shows 7 files and 1000
                // bytes. Bytes are clamped at zero, and the row appears only when extra files
                // exist.
                var (totalBytes, totalFiles) = Measure(profileDir);
                long knownBytes = preview.ProfileItems.Sum(i => i.Bytes);
                int knownFiles = preview.ProfileItems.Sum(i => i.Files);
                long extraBytes = Math.Max(0, totalBytes - knownBytes);
                int extraFiles = totalFiles - knownFiles;
                if (extraFiles > 0)
                    preview.ProfileItems.Add(new LocalDataItem { Id = "otherProfileFiles", Name = "Other files in your profile folder", Bytes = extraBytes, Files = extraFiles });
                // This row is always added for a non-guest profile and carries no size.
                preview.ProfileItems.Add(new LocalDataItem { Id = "account", Name = "Account record and sign-in session" });
            }

            foreach (var (id, file, name) in SharedFiles)
            {
                var (bytes, files) = Measure(Path.Combine(root, file));
                if (files > 0) preview.SharedItems.Add(new LocalDataItem { Id = id, Name = name, Bytes = bytes, Files = files });
            }
            // A folder is listed only when it holds at least one non-link file somewhere in its
            // tree.
            foreach (var (id, dir, name) in SharedFolders)
            {
                var (bytes, files) = Measure(Path.Combine(root, dir));
                if (files > 0) preview.SharedItems.Add(new LocalDataItem { Id = id, Name = name, Bytes = bytes, Files = files });
            }

            preview.PausedStartupItems = ListPausedStartupItems(root);
            return preview;
        }

        /// <summary>
        /// Writes one time-stamped zip into the chosen folder, which must exist, lie outside the data
        /// folder and not be a protected system folder.
        /// </summary>
        public static LocalDataExportResult ExportToZip(string root, string profileDir, bool isGuest, string accountJson, string targetFolder, IReadOnlyList<(string Name, string Content)>? extraEntries = null)
        {
            // The folder must exist, must not lie within the base directory and must not be a
            // protected system folder.
            if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
                return new LocalDataExportResult { Success = false, Message = "Please choose an existing folder for the export." };

            var target = PathGuard.Normalize(targetFolder);
            if (PathGuard.IsPathWithin(target, root))
                return new LocalDataExportResult { Success = false, Message = "Please choose a folder outside Telsavo's data folder for the export." };
            if (PathGuard.IsProtectedSystemPath(target))
                return new LocalDataExportResult { Success = false, Message = "Windows protects this folder. Please choose another folder, for example Documents." };

            // Local time with second resolution, so two exports in one second would collide
            // without the suffix loop below.
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string zipPath = Path.Combine(target, $"Telsavo-data-export-{stamp}.zip");
            // Tries -2 through -99; if all of them exist, the loop stops on an existing name and
            // the final non-overwriting move fails, so the export reports failure.
            for (int n = 2; File.Exists(zipPath) && n < 100; n++)
                zipPath = Path.Combine(target, $"Telsavo-data-export-{stamp}-{n}.zip");
            // Build under a temp name and move it only when complete, so a failed export never leaves
            // a half-written file that looks like a real one.
            string tempPath = zipPath + ".partial";
            var entries = new List<string>();

            try
            {
                // CreateNew throws if a leftover partial file of the same name exists, which lands
                // in the failure branch.
                using (var stream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    // Writes UTF-8 without a byte order mark and records the entry name for
                    // duplicate checks and the result.
                    void AddText(string name, string text)
                    {
                        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                        using var writer = new StreamWriter(entry.Open(), new UTF8Encoding(false));
                        writer.Write(text);
                        entries.Add(name);
                    }

                    // Missing files and link files are skipped silently. The share flags let a
                    // file still held open for writing or deletion be copied.
                    void AddFile(string name, string path)
                    {
                        if (!File.Exists(path)) return;
                        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
                        var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var dest = entry.Open();
                        source.CopyTo(dest);
                        entries.Add(name);
                    }

                    AddText("README.txt",
                        "Telsavo data export\r\n" +
                        $"Created: {DateTime.Now:yyyy-MM-dd HH:mm}\r\n" +
                        $"Profile: {(isGuest ? "Guest Mode" : "local account")}\r\n\r\n" +
                        "account.json  - your local account details (no password or recovery key is ever stored in readable form)\r\n" +
                        "profile/      - your preferences, automation schedules and history, and profile picture\r\n" +
                        "pc/           - history Telsavo keeps for this PC: actions taken, performance and health scores,\r\n" +
                        "              and AI assistant settings (API keys are never exported)\r\n\r\n" +
                        "Not included: diagnostic logs, and backups/quarantine files needed to undo repairs on this PC.\r\n" +
                        "They stay in %LocalAppData%\\Telsavo on this PC.\r\n");
                    // The account text is written as passed in; this method does not inspect or
                    // filter it.
                    AddText("account.json", accountJson);
                    foreach (var (_, file, _) in ProfileFiles) AddFile("profile/" + file, Path.Combine(profileDir, file));
                    foreach (var (_, file, _) in SharedFiles) AddFile("pc/" + file, Path.Combine(root, file));
                    // Extra entries with a blank name or a name already written, compared
                    // case-sensitively, are skipped; null content becomes an empty entry.
                    foreach (var extra in extraEntries ?? Array.Empty<(string, string)>())
                    {
                        if (string.IsNullOrWhiteSpace(extra.Name) || entries.Contains(extra.Name)) continue;
                        AddText(extra.Name, extra.Content ?? string.Empty);
                    }
                }

                // The move runs after the archive and stream are disposed, so the zip is complete
                // before it gets its final name.
                File.Move(tempPath, zipPath, false);
                return new LocalDataExportResult { Success = true, Message = $"Your data was exported to '{zipPath}'.", FilePath = zipPath, Entries = entries };
            }
            catch (Exception ex)
            {
                // Removes the partial file on failure; a cleanup error is ignored so the original
                // exception message is the one reported.
                try
                {
                    if (File.Exists(tempPath)) File.Delete(tempPath);
                }
                catch
                {
                }
                return new LocalDataExportResult { Success = false, Message = "The export could not be written: " + ex.Message };
            }
        }
    }
}
