using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarmeVo.Core.Models;
using Microsoft.Win32;

namespace GarmeVo.Core.Safety;

public sealed class ActionLogService
{
    private const int MaxLogRetentionDays = 14;
    /// <summary>
    /// 10 MiB, that is 10,485,760 bytes, across every *.log file.
    /// </summary>
    private const long MaxLogFolderBytes = 10L * 1024 * 1024;
    private const int MaxHistoryEntries = 500;

    /// <summary>
    /// Optional <c>telsavoDataDir</c> request parameter. The elevated helper receives its data
    /// directory from its PARENT process in the request instead of
    /// recomputing it from <c>Environment.SpecialFolder.LocalApplicationData</c>: the computed
    /// folder lives under the USER's profile, but the broker service process may run under a
    /// different account (e.g. LocalSystem), where that shell folder resolves to a different
    /// (empty) profile and the helper would silently split the durable action history away
    /// from the app that launched it.
    /// </summary>
    public const string ElevatedDataDirParameter = "telsavoDataDir";

    private readonly string _baseDir;
    /// <summary>
    /// This semaphore serializes callers inside this instance. The named mutex covers other
    /// processes, and it is always taken second.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public ActionLogService(string? customBaseDirectory = null)
    {
        // A blank or whitespace-only directory is treated as not given.
        if (!string.IsNullOrWhiteSpace(customBaseDirectory))
            _baseDir = customBaseDirectory;
        else
        {
            var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Resolving the directory runs the one-time migration, which can hand back the legacy
            // GarmeVo folder.
            _baseDir = DataMigrationService.ResolveActiveDataDirectory(localAppData);
        }

        // These calls are not guarded, so a folder that cannot be created makes construction
        // throw.
        Directory.CreateDirectory(_baseDir);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(BackupDirectory);
        Directory.CreateDirectory(QuarantineDirectory);
        // Old logs are pruned at startup as well as after each error write. LogInfo never prunes.
        PruneOldLogsSafe();
    }

    public string BaseDirectory => _baseDir;
    public string LogDirectory => Path.Combine(_baseDir, "logs");
    public string BackupDirectory => Path.Combine(_baseDir, "backups");
    public string QuarantineDirectory => Path.Combine(_baseDir, "quarantine");
    public string HistoryFilePath => Path.Combine(_baseDir, "action-history.json");

    /// <summary>
    /// Name of the cross-process mutex that serializes <see cref="HistoryFilePath"/>
    /// access. Derived from the absolute history path so every process that shares
    /// the data folder (the WPF app and the elevated helper) contends on the same
    /// mutex while instances isolated to different folders never block each other.
    /// The prefix is <c>Local\</c> deliberately: the elevated helper runs in the
    /// interactive user's session, and a machine-wide <c>Global\</c> mutex would
    /// need SeCreateGlobalPrivilege the <c>asInvoker</c> app is not granted.
    /// Cross-account confinement of hosted instances is out of scope for this lock.
    /// </summary>
    public string CrossProcessMutexName => BuildMutexName(HistoryFilePath);

    public static string BuildMutexName(string historyFilePath)
    {
        // Full path plus invariant upper case means differently-cased spellings of one file map to
        // one mutex.
        var normalized = Path.GetFullPath(historyFilePath).ToUpperInvariant();
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // A SHA-256 digest gives 64 hex characters, of which the first 24 (96 bits) are kept, so
        // the name length stays fixed whatever the path.
        return @"Local\Telsavo_ActionLog_" + Convert.ToHexString(digest)[..24];
    }

    public async Task RecordAsync(ActionLogEntry entry)
    {
        // Redaction runs before any lock is taken, so that work never extends the time other
        // writers wait.
        entry = RedactForHistory(entry);
        await _lock.WaitAsync();
        try
        {
            // Task.Run keeps the blocking mutex wait off the caller's context, and the body runs
            // synchronously inside it, so the mutex is released on the same thread that acquired
            // it, which Mutex.ReleaseMutex requires.
            await Task.Run(() => WithCrossProcessLock(() =>
            {
                var (list, proceed) = ReadHistoryForWrite();
                // When a read fails or a corrupt file cannot be moved aside, the new entry is
                // dropped rather than overwriting history that could not be read.
                if (!proceed) return;
                // Newest entries sit first, so Take keeps the newest 500. Adding a 501st entry
                // drops the oldest.
                list.Insert(0, entry);
                if (list.Count > MaxHistoryEntries) list = list.Take(MaxHistoryEntries).ToList();
                WriteHistoryAtomic(list);
            }));
        }
        catch
        {
            // A failed history write must never block real work.
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns a copy of <paramref name="entry"/> whose user-facing text and undo payload have been
    /// passed through <see cref="PrivacyRedactor.ToEnvironmentPaths"/>.
    ///
    /// Called once at the <see cref="RecordAsync"/> chokepoint so every producer (elevated helper,
    /// disk-clean facade, registry cleanup, driver manager, startup manager, app repair,
    /// computer-health manager, …) gets identical handling: a raw profile path in a summary, a
    /// line of a correction report, or a startup entry's command can call the local account by name
    /// even when it was already PII-safe when it entered the log (for example before the logged-in
    /// profile was included in redaction, or because it arrived via the elevated broker).
    /// Redaction is display-only — every operation that needs the real path matches on
    /// <see cref="ActionLogEntry.ActionType"/> or re-reads its payload from a typed source and never
    /// inspects undo data for paths — so this cannot change what Undo does. A problem here must
    /// never block the history write, so the entry is returned unchanged on any error.
    /// </summary>
    public static ActionLogEntry RedactForHistory(ActionLogEntry entry)
    {
        // A null entry passes through unchanged.
        if (entry is null) return entry!;

        try
        {
            return new ActionLogEntry
            {
                Id = entry.Id,
                TimestampUtc = entry.TimestampUtc,
                Category = entry.Category,
                ActionType = entry.ActionType,
                Summary = PrivacyRedactor.ToEnvironmentPaths(entry.Summary),
                BytesAffected = entry.BytesAffected,
                ItemsCount = entry.ItemsCount,
                Reversible = entry.Reversible,
                UndoData = entry.UndoData is null ? null : PrivacyRedactor.ToEnvironmentPaths(entry.UndoData),
                Details = (entry.Details ?? new List<string>()).Select(d => PrivacyRedactor.ToEnvironmentPaths(d)).ToList()
            };
        }
        catch
        {
            return entry;
        }
    }

    public async Task<List<ActionLogEntry>> GetHistoryAsync(int limit = 200)
    {
        await _lock.WaitAsync();
        try
        {
            // A limit of zero or less still returns at most one entry. Corrupt or unreadable
            // history reads as an empty list, and nothing is moved aside on this path.
            return await Task.Run(() => WithCrossProcessLock(() => TryReadHistory().Entries.Take(Math.Max(1, limit)).ToList()));
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ClearHistoryAsync()
    {
        await _lock.WaitAsync();
        try
        {
            await Task.Run(() => WithCrossProcessLock(() =>
            {
                // Deleting under both locks keeps a concurrent writer from recreating the file
                // halfway through.
                if (File.Exists(HistoryFilePath)) File.Delete(HistoryFilePath);
            }));
        }
        catch { /* Cannot delete the history file; the next actions still write normally. */ }
        finally { _lock.Release(); }
    }

    public void LogError(string source, Exception ex)
    {
        try
        {
            // One file per UTC day, named by yyyy-MM-dd, so retention works per day.
            var file = Path.Combine(LogDirectory, $"errors-{DateTime.UtcNow:yyyy-MM-dd}.log");
            var message = PrivacyRedactor.Scrub(ex.Message);
            var stack = PrivacyRedactor.Scrub(ex.StackTrace);
            var line = $"[{DateTime.UtcNow:O}] [{source}] {ex.GetType().Name}: {message}{Environment.NewLine}{stack}{Environment.NewLine}{Environment.NewLine}";
            File.AppendAllText(file, line);
            PruneOldLogsSafe();
        }
        catch { /* Logging must never crash. */ }
    }

    public void LogInfo(string source, string message)
    {
        try
        {
            var file = Path.Combine(LogDirectory, $"app-{DateTime.UtcNow:yyyy-MM-dd}.log");
            var scrubbed = PrivacyRedactor.Scrub(message);
            var line = $"[{DateTime.UtcNow:O}] [{source}] {scrubbed}{Environment.NewLine}";
            File.AppendAllText(file, line);
        }
        catch { /* Logging must never crash. */ }
    }

    public void PruneOldLogsSafe(int maxRetentionDays = MaxLogRetentionDays, long maxTotalBytes = MaxLogFolderBytes)
    {
        try
        {
            if (!Directory.Exists(LogDirectory)) return;
            // The retention period is clamped to at least one day.
            var cutoff = DateTime.UtcNow.AddDays(-Math.Max(1, maxRetentionDays));
            var files = Directory.EnumerateFiles(LogDirectory, "*.log")
                .Select(p => new FileInfo(p))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .ToList();

            long runningTotal = 0;
            foreach (var f in files)
            {
                bool expired = f.LastWriteTimeUtc < cutoff;
                // The runningTotal > 0 test always keeps the newest file, even when it alone
                // exceeds the budget. With a 10 MiB budget and files of 6 MiB and 5 MiB (newest
                // first), the first is kept and the second is deleted because 6 + 5 > 10.
                bool overBudget = runningTotal + f.Length > maxTotalBytes && runningTotal > 0;
                if (expired || overBudget)
                {
                    try { f.Delete(); }
                    catch { /* Skip locked files. */ }
                }
                else
                {
                    // Only kept files count toward the budget; deleted ones free their share.
                    runningTotal += f.Length;
                }
            }
        }
        catch { /* Pruning is best effort. */ }
    }

    // ---------------- cross-process + integrity plumbing ----------------

    private void WithCrossProcessLock(Action body)
        => WithCrossProcessLock(() => { body(); return true; });

    private T WithCrossProcessLock<T>(Func<T> body)
    {
        Mutex? historyLock = null;
        var owns = false;
        try
        {
            try
            {
                historyLock = new Mutex(false, CrossProcessMutexName);
                try
                {
                    // Wait at most 15 seconds (CrossProcessLockTimeout) before carrying on
                    // unlocked.
                    owns = historyLock.WaitOne(CrossProcessLockTimeout);
                }
                catch (AbandonedMutexException)
                {
                    // A peer process exited while holding the lock. The file I/O below
                    // is independently atomic, so owning the abandoned mutex is safe.
                    owns = true;
                }

                if (!owns)
                {
                    // LogInfo takes neither lock, so calling it while waiting for the history lock
                    // cannot deadlock.
                    LogInfo("ActionLogService", "Timed out waiting for the cross-process action-log lock; continuing (writes stay atomic).");
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Lock exists but under a different ACL (a process running under another
                // account). Dispose it now — otherwise the handle lingers until finalization.
                historyLock?.Dispose();
                historyLock = null;
            }
            catch (Exception ex) when (ex is IOException or WaitHandleCannotBeOpenedException)
            {
                historyLock?.Dispose();
                historyLock = null;
            }

            // The body runs whether or not the mutex is owned. After a timeout or open failure
            // there is no cross-process exclusion, and only the temp-file-and-move write keeps the
            // document whole.
            return body();
        }
        finally
        {
            // Only release what was actually acquired, because ReleaseMutex on an unowned mutex
            // throws.
            if (owns)
            {
                try { historyLock!.ReleaseMutex(); }
                catch { /* Never mask the caller's own result or exception. */ }
            }
            historyLock?.Dispose();
        }
    }

    /// <summary>
    /// Reads the history for a mutation. Unlike the read-only path, a corrupt-but-present
    /// history is PRESERVED (moved aside) before being replaced: auto-healing it silently
    /// destroyed durable Undo/history evidence whenever an external tool (an editor, sync
    /// client, or backup agent) turned the JSON into invalid UTF-8 or a null document.
    /// A transient read failure refuses the record entirely — writing fresh from an
    /// unreadable-but-present history would destroy it just the same.
    /// </summary>
    private (List<ActionLogEntry> Entries, bool Proceed) ReadHistoryForWrite()
    {
        var (list, status) = TryReadHistory();
        if (status is ReadStatus.Ok or ReadStatus.Missing)
            return (list, true);

        // A read failure (IoError) never moves the file aside. Only a file that was read and
        // failed to parse is preserved.
        if (status == ReadStatus.Corrupt)
        {
            var preserved = PreserveCorruptHistory();
            if (preserved is not null)
            {
                LogInfo("ActionLogService", $"Action history could not be parsed; preserved it as '{Path.GetFileName(preserved)}' and started a fresh history.");
                return (new List<ActionLogEntry>(), true);
            }
        }

        // Reached for IoError, or for Corrupt when the move failed. In both cases the caller must
        // not write.
        return (list, false);
    }

    private (List<ActionLogEntry> Entries, ReadStatus Status) TryReadHistory()
    {
        if (!File.Exists(HistoryFilePath)) return (new List<ActionLogEntry>(), ReadStatus.Missing);

        string raw;
        try { raw = File.ReadAllText(HistoryFilePath); }
        catch { return (new List<ActionLogEntry>(), ReadStatus.IoError); }

        // A blank file counts as Corrupt, not Missing, so it is moved aside instead of being
        // overwritten.
        if (string.IsNullOrWhiteSpace(raw)) return (new List<ActionLogEntry>(), ReadStatus.Corrupt);

        try
        {
            var parsed = JsonSerializer.Deserialize<List<ActionLogEntry>>(raw, JsonOptions);
            // A document holding the JSON literal null deserializes to null and is treated as
            // corrupt.
            return parsed is null
                ? (new List<ActionLogEntry>(), ReadStatus.Corrupt)
                : (parsed, ReadStatus.Ok);
        }
        catch (JsonException) { return (new List<ActionLogEntry>(), ReadStatus.Corrupt); }
        catch (NotSupportedException) { return (new List<ActionLogEntry>(), ReadStatus.Corrupt); }
    }

    /// <summary>
    /// Moves an unparseable history aside instead of deleting it. Uniquified so repeated
    /// corruption events in the same second can never overwrite an earlier preserved file —
    /// returns the preserved path, or <c>null</c> when even the move failed.
    /// </summary>
    private string? PreserveCorruptHistory()
    {
        try
        {
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            var destination = Path.Combine(_baseDir, "action-history.corrupt-" + stamp + ".json");
            // The counter grows until a free name is found, for example "...-123.json" taken, then
            // "-1", then "-2".
            for (var i = 1; File.Exists(destination);)
                destination = Path.Combine(_baseDir, $"action-history.corrupt-{stamp}-{i++}.json");
            // File.Move without overwrite fails instead of replacing an earlier preserved file.
            File.Move(HistoryFilePath, destination);
            return destination;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes via a uniquely named temp file then <c>File.Move(overwrite)</c> — an atomic
    /// replace on NTFS. The unique name is what makes interruption safe: a crash at any point
    /// leaves either the previous complete document or a leftover <c>*.tmp</c>, so the
    /// history file itself never observes a torn write.
    /// </summary>
    private void WriteHistoryAtomic(List<ActionLogEntry> list)
    {
        // Serializing before the temp file exists means a serialization error leaves nothing
        // behind.
        var json = JsonSerializer.Serialize(list, JsonOptions);
        // A GUID name keeps two writers that both proceeded without the mutex from sharing one
        // temp file.
        var tempPath = Path.Combine(_baseDir, $"action-history.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails if the name already exists, instead of appending to or truncating
            // another file.
            using (var stream = new FileStream(
                       tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(json);
                writer.Flush();
                // Push the bytes to disk before the rename: Move is atomic but says
                // nothing about durability, and an unflushed page could replace the
                // good document with an empty file after a power loss.
                stream.Flush(true);
            }
            File.Move(tempPath, HistoryFilePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only cleans up after
            // a failure.
            try { if (File.Exists(tempPath)) File.Delete(tempPath); }
            catch { /* A locked temp file is left behind. */ }
        }
    }

    // ---------------- elevated data-directory validation ----------------

    /// <summary>
    /// Validates, for the ELEVATED helper, the data directory handed over by its non-elevated
    /// parent so a forged <c>telsavoDataDir</c> cannot redirect the evidence allow-list or the
    /// durable action history under the administrator's token (CWE-250).
    ///
    /// The elevated branch accepts only:
    ///
    /// <list type="number">
    /// <item><description>a fully-qualified, local DRIVE path that contains no <c>..</c>/<c>.</c>
    /// segments, is not a UNC share, and exists;</description></item>
    /// <item><description>with no reparse-point (junction / symbolic link) component anywhere in the
    /// chain up to the profile or ProgramData ancestor;</description></item>
    /// <item><description>equal to, or nested under, exactly one isolation ancestor: a
    /// user's <c>AppData\Local\Telsavo</c> (or <c>AppData\Local\GarmeVo</c>), resolved through the
    /// ProfileList\ProfilesDirectory → USERPROFILE parent (not a hard-coded
    /// <c>C:\Users</c>); or the machine-wide <c>%ProgramData%\Telsavo</c>.</description></item>
    /// </list>
    /// </summary>
    public static bool TryValidateElevatedDataDirectory(
        string? candidate,
        out string normalized,
        out string reason,
        string? profilesRoot = null,
        string? programDataRoot = null)
    {
        // Both out values are set first, so on failure callers see empty strings, never stale
        // data.
        normalized = string.Empty;
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(candidate))
        {
            reason = "No data folder was provided.";
            return false;
        }

        var raw = candidate.Trim();
        // Both slash spellings of a UNC or device prefix are refused before any normalization.
        if (raw.StartsWith(@"\\", StringComparison.Ordinal) || raw.StartsWith("//", StringComparison.Ordinal))
        {
            reason = "Data folder must be a local, fully-qualified drive path.";
            return false;
        }
        // Path.IsPathFullyQualified rejects drive-relative forms such as "C:foo". The remaining
        // tests demand a letter, a colon and at least one more character, as in "C:\".
        if (!Path.IsPathFullyQualified(raw) || raw.Length < 3 || !char.IsAsciiLetter(raw[0]) || raw[1] != ':')
        {
            reason = "Data folder must be a local, fully-qualified drive path.";
            return false;
        }
        if (raw.Split('\\', '/').Any(s => s == ".." || s == "."))
        {
            reason = "Data folder must not contain relative path segments.";
            return false;
        }

        string full;
        // The trailing separator is trimmed so the ancestor comparisons below match exactly.
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(raw)); }
        catch { reason = "Data folder path is invalid."; return false; }

        // Existence is required up front because the link walk reads attributes of every node.
        if (!Directory.Exists(full))
        {
            reason = "Data folder does not exist.";
            return false;
        }

        // Roots resolved through the same authority the app itself uses: the profile parent
        // comes from the ProfileList registry, never from a hard-coded drive letter, so a
        // legitimate profile on a non-C volume is accepted and C:\Users is not trusted blindly.
        profilesRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            profilesRoot ?? ResolveProfilesRoot()));
        // The explicit roots let callers pin both folders. Otherwise they come from the registry
        // and the shell folder.
        programDataRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
            programDataRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)));

        // Which isolation ancestor (if any) the directory sits under, and the exact ancestor
        // whose links the reparse walk must not step across. The structure must be a
        // profile's AppData\Local or the machine's ProgramData.
        string? isolationRoot = null;
        var rel = Path.GetRelativePath(profilesRoot, full);
        // GetRelativePath returns an absolute path when the roots are on different drives, a ".."
        // prefix when the folder is outside, and "." when it equals the root. Each of these means
        // the folder is not under the profiles root.
        if (!Path.IsPathRooted(rel) && !rel.StartsWith("..", StringComparison.Ordinal) && rel != ".")
        {
            var parts = rel.Split(Path.DirectorySeparatorChar);
            // At least four parts are needed to reach the Telsavo or GarmeVo folder itself.
            // Anything shallower, such as a bare AppData\Local, is rejected.
            if (parts.Length >= 4
                && parts[1].Equals("AppData", StringComparison.OrdinalIgnoreCase)
                && parts[2].Equals("Local", StringComparison.OrdinalIgnoreCase)
                && (parts[3].Equals("Telsavo", StringComparison.OrdinalIgnoreCase)
                    || parts[3].Equals("GarmeVo", StringComparison.OrdinalIgnoreCase)))
            {
                // The walk stops at the profile folder, so links at or below it are rejected while
                // the profiles root itself is not inspected.
                isolationRoot = Path.Combine(profilesRoot, parts[0]);
            }
        }

        if (isolationRoot is null)
        {
            var machineRoot = Path.Combine(programDataRoot, "Telsavo");
            var machineRel = Path.GetRelativePath(machineRoot, full);
            // Unlike the profile branch, this accepts the ProgramData\Telsavo folder itself,
            // because machineRel is "." there.
            if (!Path.IsPathRooted(machineRel) && !machineRel.StartsWith("..", StringComparison.Ordinal))
                isolationRoot = machineRoot;
        }

        if (isolationRoot is null)
        {
            reason = "Data folder is not a user's AppData\\Local\\Telsavo folder or the Telsavo ProgramData folder.";
            return false;
        }

        // Reject any link (junction / symbolic link) in the chain up to the isolation
        // ancestor. Links OUTSIDE the isolation ancestor are not in this walk and stay allowed.
        try
        {
            // Attributes are tested before the ancestor comparison, so the isolation ancestor
            // itself must not be a link either.
            for (var node = new DirectoryInfo(full); node is not null; node = node.Parent)
            {
                if (node.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    reason = "Data folder path contains a junction or symbolic link.";
                    return false;
                }
                if (string.Equals(Path.TrimEndingDirectorySeparator(node.FullName), isolationRoot,
                        StringComparison.OrdinalIgnoreCase))
                    break;
            }
        }
        catch
        {
            reason = "Data folder attributes could not be verified.";
            return false;
        }

        normalized = full;
        return true;
    }

    /// <summary>
    /// Resolves the USER-PROFILE parent folder from the registry
    /// (<c>HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\ProfilesDirectory</c>),
    /// falling back to the parent of the current user's own profile, and finally to <c>C:\Users</c>.
    /// </summary>
    private static string ResolveProfilesRoot()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (key?.GetValue("ProfilesDirectory") is string raw && !string.IsNullOrWhiteSpace(raw))
            {
                // If the expanded value is not fully qualified, the registry result is ignored and
                // the shell-folder fallback is used.
                var expanded = Environment.ExpandEnvironmentVariables(raw);
                if (Path.IsPathFullyQualified(expanded))
                    return expanded;
            }
        }
        catch { /* Registry unavailable — fall through to the shell-folder resolution. */ }

        return Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users";
    }

    private static readonly TimeSpan CrossProcessLockTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Outcome of reading the on-disk history, kept distinct so a transient read failure is
    /// never mistaken for an emptied/deleted history (which would orphan Undo data for the
    /// actions still on disk and silently drop them from the visible history).
    /// </summary>
    private enum ReadStatus
    {
        /// <summary>Parsed successfully (may legitimately be an empty list).</summary>
        Ok,
        /// <summary>The history file does not exist — a normal "no history yet" state.</summary>
        Missing,
        /// <summary>Present but empty/malformed — preserved aside before a fresh history starts.</summary>
        Corrupt,
        /// <summary>The file could not be read (locked, denied, transient I/O). Do not mutate.</summary>
        IoError
    }

    /// <summary>
    /// Shared by reads and writes so camelCase property names round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };
}

/// <summary>
/// Records a safe, versioned data-directory migration from the former GarmeVo folder to the
/// native Telsavo folder. Once the marker is present, the migration is not run again.
/// </summary>
public sealed class DataMigrationRecord
{
    public int SchemaVersion { get; set; } = 2;
    public string Product { get; set; } = "Telsavo";
    public string MigratedFrom { get; set; } = string.Empty;
    public DateTime MigratedAtUtc { get; set; }
    public int FilesVerified { get; set; }
    public string BackupDirectory { get; set; } = string.Empty;
}

/// <summary>
/// Outcome of a data-directory migration attempt, including the folder the app should use.
/// </summary>
public sealed class DataMigrationResult
{
    public bool Success { get; init; }
    public bool MigrationPerformed { get; init; }
    public int FilesMigrated { get; init; }
    public string ActiveDirectory { get; init; } = string.Empty;
    public string? BackupDirectory { get; init; }
    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Ensures the durable data directory is safely migrated once, then reused.
///
///   - fresh install (no legacy dir): initializes the new folder and writes the marker,
///     migrating nothing;
///   - existing Telsavo folder with a migration marker: reused untouched;
///   - existing GarmeVo folder with no marker: backed up, copied byte-for-byte (SHA-256
///     verified) into a staging folder and copied into place;
///   - partial migration failure: the original GarmeVo data stays untouched and the
///     staging folder is cleaned up.
/// </summary>
public static class DataMigrationService
{
    private const string SchemaMarkerName = "data-schema.json";

    public static string ResolveActiveDataDirectory(string localAppDataRoot)
    {
        var newDir = Path.Combine(localAppDataRoot, "Telsavo");
        var legacyDirectory = Path.Combine(localAppDataRoot, "GarmeVo");

        var result = EnsureMigrated(legacyDirectory, newDir);
        if (!result.Success)
        {
            // A migration failure at startup is non-fatal: keep the original GarmeVo data
            // exactly as it was rather than stranding the user without history, or
            // overwriting what they already have.
            return Directory.Exists(legacyDirectory) ? legacyDirectory : newDir;
        }

        return result.ActiveDirectory;
    }

    /// <summary>
    /// Runs one migration attempt under a process-wide lock. <paramref name="simulateCopyFailureForFile"/>
    /// is a test seam: a relative path for which it returns <c>true</c> fails the copy
    /// before touching disk.
    /// </summary>
    public static DataMigrationResult EnsureMigrated(
        string legacyDirectory, string targetDirectory, Func<string, bool>? simulateCopyFailureForFile = null)
    {
        // This lock only serializes callers within one process.
        lock (MigrationLock)
        {
            var markerPath = Path.Combine(targetDirectory, SchemaMarkerName);
            // Only the marker's presence is checked. Its contents are never read here.
            if (File.Exists(markerPath))
            {
                return new DataMigrationResult
                {
                    Success = true,
                    MigrationPerformed = false,
                    ActiveDirectory = targetDirectory,
                    Message = "Telsavo data directory already initialized."
                };
            }

            // A missing or empty legacy folder counts as a fresh install. The marker is written
            // with no source and zero files.
            if (!Directory.Exists(legacyDirectory) || !Directory.EnumerateFileSystemEntries(legacyDirectory).Any())
            {
                // Fresh install: create the new directory and marker rather than leaving the app
                // without data, and stop there — there is nothing to migrate.
                Directory.CreateDirectory(targetDirectory);
                WriteSchemaMarker(markerPath, string.Empty, 0, string.Empty);
                return new DataMigrationResult
                {
                    Success = true,
                    MigrationPerformed = false,
                    ActiveDirectory = targetDirectory,
                    Message = "Initialized fresh Telsavo data directory."
                };
            }

            // The backup sits beside the target, or under the temp folder if the target has no
            // parent. Its name has one-second resolution.
            var backupDir = Path.Combine(
                Path.GetDirectoryName(targetDirectory) ?? Path.GetTempPath(),
                $"GarmeVo-pre-migration-backup-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
            var stagingDir = targetDirectory + ".migrating-tmp";

            try
            {
                // Staging left by an earlier failed attempt is removed so stale files cannot be
                // published.
                if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true);
                Directory.CreateDirectory(backupDir);
                Directory.CreateDirectory(stagingDir);
                var files = Directory.EnumerateFiles(legacyDirectory, "*", SearchOption.AllDirectories)
                    .Where(f => !f.Contains(@"\webview2-data\", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                // 1) Authoritative backup first (byte-for-byte copy).
                foreach (var file in files)
                {
                    var relative = Path.GetRelativePath(legacyDirectory, file);
                    var backupPath = Path.Combine(backupDir, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
                    // Overwrite is allowed because two attempts in the same second share one
                    // backup folder name.
                    File.Copy(file, backupPath, overwrite: true);
                }

                // 2) Copy into staging with SHA-256 verification of every file.
                var verified = 0;
                foreach (var file in files)
                {
                    var relative = Path.GetRelativePath(legacyDirectory, file);
                    if (simulateCopyFailureForFile?.Invoke(relative) == true)
                        throw new IOException($"Simulated copy failure for '{relative}'.");

                    var dst = Path.Combine(stagingDir, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst)!);
                    File.Copy(file, dst, overwrite: true);

                    var srcHash = ComputeSha256(file);
                    var dstHash = ComputeSha256(dst);
                    if (!string.Equals(srcHash, dstHash, StringComparison.Ordinal))
                        throw new IOException($"SHA-256 integrity mismatch while migrating '{relative}'.");
                    verified++;
                }

                // 3) Rewrite path references inside the action history before the move.
                var historyPath = Path.Combine(stagingDir, "action-history.json");
                if (File.Exists(historyPath))
                {
                    var raw = File.ReadAllText(historyPath);
                    // Paths appear JSON-escaped in the history text, so C:\A\GarmeVo is matched
                    // as C:\\A\\GarmeVo, ignoring case.
                    var oldJson = legacyDirectory.Replace(@"\", @"\\");
                    var newJson = targetDirectory.Replace(@"\", @"\\");
                    var rewritten = raw.Replace(oldJson, newJson, StringComparison.OrdinalIgnoreCase);
                    File.WriteAllText(historyPath, rewritten);
                }

                // 4) Publish the staged tree WITHOUT clobbering anything already at the
                //    target: if another instance won the race and wrote a history here
                //    mid-migration, its live data takes precedence over the staged copy.
                Directory.CreateDirectory(targetDirectory);
                foreach (var file in Directory.EnumerateFiles(stagingDir, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(stagingDir, file);
                    var dst = Path.Combine(targetDirectory, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(dst) ?? targetDirectory);
                    // Files already at the target win, so a file written by another instance is
                    // never replaced.
                    if (!File.Exists(dst))
                        File.Copy(file, dst, overwrite: false);
                }

                // 5) Migration marker — the protection that prevents any future re-copy.
                WriteSchemaMarker(markerPath, legacyDirectory, verified, backupDir);

                // 6) Only now retire the staging tree.
                try { Directory.Delete(stagingDir, true); }
                catch { /* Staging residue is harmless. */ }

                return new DataMigrationResult
                {
                    Success = true,
                    MigrationPerformed = true,
                    FilesMigrated = verified,
                    ActiveDirectory = targetDirectory,
                    BackupDirectory = backupDir,
                    Message = $"Migrated {verified} verified file(s) safely from GarmeVo to Telsavo."
                };
            }
            catch (Exception ex)
            {
                // Roll back the staging directory so a partial migration never becomes the active data.
                // The original GarmeVo data directory is untouched (we only read from it).
                try { if (Directory.Exists(stagingDir)) Directory.Delete(stagingDir, true); }
                catch { }

                return new DataMigrationResult
                {
                    Success = false,
                    MigrationPerformed = false,
                    ActiveDirectory = legacyDirectory,
                    BackupDirectory = Directory.Exists(backupDir) ? backupDir : null,
                    Message = $"Migration rolled back safely ({ex.Message}). Continuing with existing GarmeVo data untouched."
                };
            }
        }
    }

    private static void WriteSchemaMarker(string markerPath, string migratedFrom, int filesVerified, string backupDir)
    {
        var record = new DataMigrationRecord
        {
            SchemaVersion = 2,
            Product = "Telsavo",
            MigratedFrom = migratedFrom,
            MigratedAtUtc = DateTime.UtcNow,
            FilesVerified = filesVerified,
            BackupDirectory = backupDir
        };
        // Written beside the marker under a fixed name, then moved into place, so a crash never
        // leaves a half-written marker.
        var tempPath = markerPath + ".tmp";
        File.WriteAllText(tempPath, JsonSerializer.Serialize(record, JsonOpts));
        File.Move(tempPath, markerPath, overwrite: true);
    }

    private static string ComputeSha256(string path)
    {
        using var stream = File.OpenRead(path);
        // Both hashes come from this function, so the ordinal comparison of the uppercase hex is
        // consistent.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Process-wide lock serializing migration attempts. Without it, two callers
    /// racing the one-shot migration could each stage and overwrite the same target
    /// files while the current process carried on with a partially populated
    /// directory.
    /// </summary>
    private static readonly object MigrationLock = new();
}
