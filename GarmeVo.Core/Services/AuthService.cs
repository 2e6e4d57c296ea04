/*
 * Keeps the local user accounts of this machine and handles registration, sign-in, password change
 * and recovery, the profile picture, erasure, export and a passphrase-encrypted settings bundle.
 * Account records are one JSON list inside a DPAPI-protected vault file. Each change loads the
 * whole list, edits it in memory and rewrites the file. A second DPAPI file remembers which user
 * stays signed in across restarts. The signed-in record, the remembered-login flag, the
 * contributor list and the avatar cache are shared state guarded by _lock. Public methods take the
 * lock, and private helpers that touch that state expect the caller to hold it already. Failed
 * password and recovery attempts pass through a throttle keyed by email address.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// C# locks are re-entrant, so a method already holding _lock can call GetSessionState or
/// GetActiveProfileDirectory, which take the same lock again, without deadlocking.
/// </summary>
public sealed class AuthService
{
    /// <summary>
    /// Used for both password and recovery-key hashes, and VerifySecret derives with the same
    /// count. Changing it makes every hash already stored in the vault fail verification.
    /// </summary>
    private const int Pbkdf2Iterations = 310000;
    /// <summary>
    /// Length of every random salt, for stored hashes and for sync bundles. EncryptAesGcm and
    /// DecryptAesGcm also reuse it as the 16-byte AES-GCM tag length.
    /// </summary>
    private const int SaltBytes = 16;
    /// <summary>
    /// Derived length in bytes: the stored password and recovery hash, and the 256-bit AES key of a
    /// sync bundle.
    /// </summary>
    private const int HashBytes = 32;

    private readonly ActionLogService _log;
    private readonly string _baseDir;
    private readonly string _accountsFile;
    private readonly string _sessionFile;
    /// <summary>
    /// Lockout state is kept in its own DPAPI file in the base folder and keyed by the email
    /// address, not the user id.
    /// </summary>
    private readonly AuthAttemptThrottle _throttle;

    /// <summary>
    /// Null means Guest Mode. After each save this is pointed at the record from the freshly loaded
    /// list, so memory matches what was just written to the vault.
    /// </summary>
    private StoredAccountRecord? _activeAccount;
    /// <summary>
    /// True only when the session file was written for the current user, so a restart signs them
    /// back in.
    /// </summary>
    private bool _persistentLogin;
    /// <summary>
    /// Cache key for LoadAvatarCached: avatar path, last-write time and length. Setting the path to
    /// null forces the next read to reload the image.
    /// </summary>
    private string? _avatarCachePath;
    private DateTime _avatarCacheStamp;
    private long _avatarCacheLength;
    private string? _avatarCacheValue;

    /// <summary>
    /// Guards every mutable field above and the contributor list, and serialises each
    /// read-modify-write of the vault and session files.
    /// </summary>
    private readonly object _lock = new();

    public AuthService(ActionLogService log, string? customBaseDir = null)
    {
        _log = log;
        // A null or whitespace custom folder falls back to the log service's base directory, so
        // accounts and logs share one root by default.
        _baseDir = string.IsNullOrWhiteSpace(customBaseDir) ? log.BaseDirectory : customBaseDir;
        // Created before anything else, so the vault, session and throttle files can be written
        // later without a missing-folder error.
        Directory.CreateDirectory(_baseDir);

        _accountsFile = Path.Combine(_baseDir, "accounts.vault.dpapi");
        _sessionFile = Path.Combine(_baseDir, "auth-session.dpapi");
        // The throttle is built after _baseDir is known because its file lives in that folder.
        _throttle = new AuthAttemptThrottle(Path.Combine(_baseDir, "auth-throttle.dpapi"));

        // This runs before the session restore and only deletes a leftover file. It does not
        // depend on account state.
        RemoveLegacyGoogleOAuthConfig();
        // This must come after both file paths are set, because restoring reads the session file
        // and then the vault.
        RestorePersistedSession();
    }

    /// <summary>
    /// Deletes the leftover configuration file if present. Any I/O error is swallowed so
    /// construction still completes.
    /// </summary>
    private void RemoveLegacyGoogleOAuthConfig()
    {
        try
        {
            string oauthConfigFile = Path.Combine(_baseDir, "google-oauth.dpapi");
            if (File.Exists(oauthConfigFile))
            {
                File.Delete(oauthConfigFile);
            }
        }
        catch
        {
            // A stale legacy configuration file cannot affect local password sign-in.
        }
    }

    /// <summary>
    /// Builds a new snapshot on each call, so callers never hold a reference to the live account
    /// record.
    /// </summary>
    public AuthSessionState GetSessionState()
    {
        lock (_lock)
        {
            // Without a signed-in account this returns a synthetic guest user. Its timestamps are
            // the current time on every call, and its avatar is read from the base folder.
            if (_activeAccount is null)
            {
                // Guest state keeps the user protected locally without asking for credentials.
                return new AuthSessionState
                {
                    IsAuthenticated = false,
                    IsGuest = true,
                    PersistentLogin = false,
                    GoogleOAuthConfigured = false,
                    GoogleClientIdMasked = string.Empty,
                    ProfileDirectory = _baseDir,
                    User = new UserProfilePublic
                    {
                        UserId = "guest",
                        DisplayName = "Guest Mode",
                        Email = "Local Device Only",
                        Provider = "Guest",
                        AvatarUrl = LoadAvatarCached(_baseDir),
                        CreatedUtc = DateTime.UtcNow,
                        LastSignInUtc = DateTime.UtcNow
                    }
                };
            }

            // GetUserProfileDirectory also creates the folder, so reading the session state can
            // create profiles/<UserId> on disk.
            string profileDir = GetUserProfileDirectory(_activeAccount.UserId);
            return new AuthSessionState
            {
                IsAuthenticated = true,
                IsGuest = false,
                PersistentLogin = _persistentLogin,
                GoogleOAuthConfigured = false,
                GoogleClientIdMasked = string.Empty,
                ProfileDirectory = profileDir,
                User = ToPublic(_activeAccount, LoadAvatarCached(profileDir))
            };
        }
    }

    /// <summary>
    /// Filled by RegisterDataContributor and read by the erase, preview and export paths. Each of
    /// those iterates over a ToArray copy taken while holding _lock.
    /// </summary>
    private readonly List<ILocalDataContributor> _dataContributors = new();

    /// <summary>Registers a service (automation, AI) that owns files in the user
    /// profile folder, so preview, export and erase always cover the whole account.</summary>
    public void RegisterDataContributor(ILocalDataContributor contributor)
    {
        lock (_lock)
        {
            // Null is ignored, and a contributor already in the list, by Equals, is not added a
            // second time.
            if (contributor is not null && !_dataContributors.Contains(contributor))
            {
                _dataContributors.Add(contributor);
            }
        }
    }

    /// <summary>
    /// The avatar cache fields are shared and unguarded here. Every caller holds _lock when
    /// it calls this method.
    /// </summary>
    private string? LoadAvatarCached(string profileDir)
    {
        try
        {
            // The avatar path depends on the folder, so switching between guest and a user changes
            // the key and misses the cache.
            string avatarPath = Path.Combine(profileDir, AvatarService.AvatarFileName);
            var info = new FileInfo(avatarPath);
            // When no avatar file exists, the cache records that with length -1. Any file that
            // appears later has a real length and so cannot match this entry.
            if (!info.Exists)
            {
                _avatarCachePath = avatarPath;
                _avatarCacheStamp = default;
                _avatarCacheLength = -1;
                _avatarCacheValue = null;
                return null;
            }

            // A hit needs the same path (case-insensitive, as Windows paths are), the same UTC
            // write time and the same byte length. A replaced file that differs in either value is
            // reloaded.
            if (string.Equals(_avatarCachePath, avatarPath, StringComparison.OrdinalIgnoreCase)
                && _avatarCacheStamp == info.LastWriteTimeUtc
                && _avatarCacheLength == info.Length)
            {
                return _avatarCacheValue;
            }

            // The file is read and encoded to a data URL only on a miss. The result, which may be
            // null, is cached with the current stamp and length.
            string? value = AvatarService.LoadAvatarDataUrl(profileDir);
            _avatarCachePath = avatarPath;
            _avatarCacheStamp = info.LastWriteTimeUtc;
            _avatarCacheLength = info.Length;
            _avatarCacheValue = value;
            return value;
        }
        catch
        {
            // Any I/O failure yields no avatar instead of breaking the session read that called
            // this.
            return null;
        }
    }

    // =========================================================================
    // USER PROFILE AVATAR (profile photo)
    // =========================================================================
    public AuthActionResult SetAvatar(string? pngDataUrl)
    {
        lock (_lock)
        {
            // The picture goes into the signed-in user's profile folder, or into the base folder
            // in Guest Mode, matching where LoadAvatarCached looks.
            var (success, message) = AvatarService.SaveAvatar(
                _activeAccount is null ? _baseDir : GetUserProfileDirectory(_activeAccount.UserId),
                pngDataUrl);
            // Invalidate so the next session read picks up the new image promptly.
            _avatarCachePath = null;
            // The cache was cleared above even when saving failed, so the returned session state
            // always reflects what is on disk.
            if (!success)
            {
                return new AuthActionResult { Success = false, Message = message, Session = GetSessionState() };
            }

            _log.LogInfo("Auth", "Profile picture updated.");
            return new AuthActionResult { Success = true, Message = message, Session = GetSessionState() };
        }
    }

    public AuthActionResult RemoveAvatar()
    {
        lock (_lock)
        {
            // Targets the same folder choice as SetAvatar. The result's Success copies whether the
            // removal worked.
            bool removed = AvatarService.RemoveAvatar(
                _activeAccount is null ? _baseDir : GetUserProfileDirectory(_activeAccount.UserId));
            _avatarCachePath = null;
            return new AuthActionResult
            {
                Success = removed,
                Message = removed ? "Profile picture removed." : "The profile picture could not be removed. Please try again.",
                Session = GetSessionState()
            };
        }
    }

    // Folder holding the signed-in user's own add-in state. Falls back to the shared
    // folder while nobody is signed in.
    public string GetActiveProfileDirectory()
    {
        lock (_lock)
        {
            // Unlike LoadAvatarCached's callers, this can be called without holding the lock,
            // because it takes _lock itself.
            return _activeAccount is null ? _baseDir : GetUserProfileDirectory(_activeAccount.UserId);
        }
    }

    // =========================================================================
    // EMAIL & PASSWORD SIGN-IN
    // =========================================================================
    public AuthActionResult RegisterEmailAccount(string displayName, string email, string password, bool rememberMe = true)
    {
        string cleanEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        string cleanName = (displayName ?? string.Empty).Trim();

        // A name is only trimmed. After trimming it needs at least two characters, so "A" or "  "
        // is rejected.
        if (string.IsNullOrWhiteSpace(cleanName) || cleanName.Length < 2)
        {
            return Fail("Please enter a display name (at least 2 characters).");
        }

        // Input checks run before taking the lock, so malformed requests never touch the vault.
        if (!EmailRegex.IsMatch(cleanEmail))
        {
            return Fail("Please enter a valid email address.");
        }

        // Returns the first rule the password breaks, or null when it passes.
        string? passwordError = ValidatePasswordStrength(password);
        if (passwordError is not null)
        {
            return Fail(passwordError);
        }

        // Loading, the duplicate check and saving all happen under one lock, so two registrations
        // for one address cannot both pass the check.
        lock (_lock)
        {
            var accounts = LoadAccountsInternal();
            // Only Email accounts count as duplicates. A legacy passwordless record with the same
            // address does not block registration; SetFirstLocalPasswordInternal refuses that case
            // from the other side.
            if (accounts.Any(a => a.Email.Equals(cleanEmail, StringComparison.OrdinalIgnoreCase) && a.Provider == "Email"))
            {
                return Fail("An account with this email address already exists. Please sign in or use Password Recovery.");
            }

            // Each HashSecret call draws its own random salt, so the password and recovery key get
            // independent salts.
            var (hash, salt) = HashSecret(password);
            // The plain recovery key exists only in memory and in this method's result. The vault
            // keeps just the hash of its normalised form.
            string recoveryKey = GenerateRecoveryKey();
            var (recoveryHash, recoverySalt) = HashSecret(NormalizeRecoveryKey(recoveryKey));

            var account = new StoredAccountRecord
            {
                UserId = "usr_" + Guid.NewGuid().ToString("N")[..12],
                DisplayName = cleanName,
                Email = cleanEmail,
                Provider = "Email",
                PasswordHashBase64 = hash,
                PasswordSaltBase64 = salt,
                RecoveryKeyHashBase64 = recoveryHash,
                RecoveryKeySaltBase64 = recoverySalt,
                CreatedUtc = DateTime.UtcNow,
                LastSignInUtc = DateTime.UtcNow
            };

            accounts.Add(account);
            // The vault is written before the profile folder and session, so a failed save throws
            // before the user counts as signed in.
            SaveAccountsInternal(accounts);
            Directory.CreateDirectory(GetUserProfileDirectory(account.UserId));

            // Registration signs the new user in straight away.
            _activeAccount = account;
            _persistentLogin = rememberMe;
            // Passing null deletes any session file, so without rememberMe the next start comes
            // back in Guest Mode.
            SaveSessionInternal(rememberMe ? account.UserId : null);

            _log.LogInfo("Auth", $"Registered new local Email account ({account.UserId}).");

            // This is the only place the new recovery key is returned. It cannot be recovered
            // later from the stored hash.
            return new AuthActionResult
            {
                Success = true,
                Message = $"Welcome, {cleanName}! Your account is created and protected with PBKDF2-SHA256.",
                Session = GetSessionState(),
                OneTimeRecoveryKey = recoveryKey
            };
        }
    }

    public AuthActionResult SignInWithEmail(string email, string password, bool rememberMe = true)
    {
        string cleanEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        // The password is checked only for being empty, not whitespace, because it is compared
        // exactly as typed.
        if (string.IsNullOrWhiteSpace(cleanEmail) || string.IsNullOrEmpty(password))
        {
            return Fail("Please enter both your email address and password.");
        }

        lock (_lock)
        {
            // The lockout is checked before any lookup or hashing, so a locked-out address costs
            // no PBKDF2 work.
            TimeSpan throttleLockout = _throttle.GetRemainingLockout(cleanEmail);
            if (throttleLockout > TimeSpan.Zero)
            {
                return Fail(LockoutMessage("sign-in", throttleLockout));
            }

            var accounts = LoadAccountsInternal();
            // Only Email records are searched, so a legacy passwordless record with the same
            // address never matches here.
            var match = accounts.FirstOrDefault(a =>
                a.Email.Equals(cleanEmail, StringComparison.OrdinalIgnoreCase) &&
                a.Provider == "Email");

            // An unknown address and a wrong password get the same message and both count as a
            // failure for that email.
            if (match is null || !VerifySecret(password, match.PasswordHashBase64, match.PasswordSaltBase64))
            {
                _throttle.RegisterFailure(cleanEmail);
                return Fail("Invalid email address or password.");
            }

            // A successful sign-in clears the failure history for the address.
            _throttle.RegisterSuccess(cleanEmail);
            match.LastSignInUtc = DateTime.UtcNow;
            // The updated LastSignInUtc is written back by saving the whole freshly loaded list.
            SaveAccountsInternal(accounts);

            _activeAccount = match;
            _persistentLogin = rememberMe;
            // As in registration, rememberMe decides whether the session file is written or
            // deleted.
            SaveSessionInternal(rememberMe ? match.UserId : null);
            _log.LogInfo("Auth", $"Signed in Email account ({match.UserId}).");

            return new AuthActionResult
            {
                Success = true,
                Message = $"Signed in as {match.DisplayName}.",
                Session = GetSessionState()
            };
        }
    }

    /// <summary>
    /// Erases the local account: the login record AND every file/setting stored under its
    /// user profile folder (preferences, automation schedules, AI settings, logs per account),
    /// then returns to Guest Mode. Shared machine-wide files are only erased when the caller
    /// explicitly opts in. Email & Password accounts confirm with their current password;
    /// Guest Mode and profiles without a password confirm by typing DELETE.
    /// </summary>
    public AuthActionResult DeleteLocalAccountAndData(string? confirmPassword = null, bool alsoDeleteLogsAndHistory = false,
        bool alsoDeleteAllTelsavoData = false, string? confirmText = null)
    {
        lock (_lock)
        {
            // The target is fixed once at the start. Everything below erases either this account
            // or, when it is null, the guest data.
            StoredAccountRecord? target = _activeAccount;
            bool guestMode = target is null;

            // Erasing data requires proof of identity against the account being erased.
            // Email & Password accounts must provide the current password.
            if (target is not null && target.Provider == "Email" && !string.IsNullOrEmpty(target.PasswordHashBase64))
            {
                // The throttle is keyed by email, so failures here share a counter with sign-in
                // and password change for the same address.
                string throttleKey = target.Email;
                TimeSpan throttleLockout = _throttle.GetRemainingLockout(throttleKey);
                if (throttleLockout > TimeSpan.Zero)
                {
                    return Fail(LockoutMessage("password", throttleLockout));
                }

                // A blank password fails without counting as an attempt. Only a wrong non-blank
                // password goes to RegisterFailure.
                if (string.IsNullOrWhiteSpace(confirmPassword) || !VerifySecret(confirmPassword, target.PasswordHashBase64, target.PasswordSaltBase64))
                {
                    if (!string.IsNullOrWhiteSpace(confirmPassword))
                    {
                        _throttle.RegisterFailure(throttleKey);
                    }
                    return Fail("Current password is required to confirm permanent local account erasure.");
                }
            }
            else if (!LocalDataService.IsDeleteConfirmation(confirmText))
            {
                // Without a password to check, erasing requires typing DELETE instead.
                return Fail("Type DELETE to confirm that you want to erase this data.");
            }

            // Collects names of items that could not be removed. They are reported in the message
            // but do not make the call fail.
            var failed = new List<string>();

            if (guestMode)
            {
                // Guest erasure works directly on the base folder. A refusal stops the whole call
                // before shared data is touched.
                LocalDataEraseReport guestReport = LocalDataService.DeleteGuestProfileFiles(_baseDir);
                if (guestReport.Refused)
                {
                    return Fail(guestReport.RefusedReason!);
                }

                failed.AddRange(guestReport.Failed);
            }
            else
            {
                // Erase every file this account owns: login record, its settings, schedules and AI data.
                string userFolder = Path.Combine(_baseDir, "profiles", target!.UserId);
                // The path is built from the base folder and UserId. The folder report comes back
                // before the vault or session is changed.
                LocalDataEraseReport folderReport = LocalDataService.DeleteProfileFolder(_baseDir, userFolder);
                if (folderReport.Refused)
                {
                    // Safety guard refused to erase a mis-resolved path - abort without touching _activeAccount.
                    return Fail(folderReport.RefusedReason!);
                }

                // Files left behind, for example because they are in use, are recorded, and
                // erasure goes on to remove the login record.
                failed.AddRange(folderReport.Failed);

                // The vault is reloaded instead of using a cached list, so records changed since
                // sign-in are kept when it is rewritten.
                var accounts = LoadAccountsInternal();
                // Removes every record with this id, compared case-insensitively.
                accounts.RemoveAll(a => a.UserId.Equals(target.UserId, StringComparison.OrdinalIgnoreCase));
                SaveAccountsInternal(accounts);

                // The throttle keys off the email; drop it so the next Email & Password
                // account is not locked out by this one's failed-attempt history.
                if (!string.IsNullOrWhiteSpace(target.Email))
                {
                    _throttle.RegisterSuccess(target.Email);
                }

                // The user is signed out in memory and the session file is deleted, so a restart
                // cannot restore the erased account.
                _activeAccount = null;
                _persistentLogin = false;
                SaveSessionInternal(null);
            }

            // Resets the avatar cache, because the picture it points to may just have been
            // deleted.
            _avatarCachePath = null;

            // Data that lives machine-wide is only erased on explicit request. Erasing
            // it for every user because one account was deleted is too destructive a default.
            if (alsoDeleteAllTelsavoData)
            {
                // The callback lets the shared-data routine clear log history in its own order.
                // The task is waited on synchronously and any exception becomes false.
                LocalDataEraseReport sharedReport = LocalDataService.DeleteSharedData(_baseDir, () =>
                {
                    try
                    {
                        _log.ClearHistoryAsync().GetAwaiter().GetResult();
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                });

                // At this point the account is already gone, so a refusal for shared data is
                // reported as a leftover item instead of aborting.
                if (sharedReport.Refused)
                {
                    failed.Add(sharedReport.RefusedReason!);
                }

                failed.AddRange(sharedReport.Failed);

                // Each contributor erases its own machine-wide data. A throwing contributor is
                // recorded under a fixed label, and the next one still runs.
                foreach (ILocalDataContributor contributor in _dataContributors.ToArray())
                {
                    try
                    {
                        failed.AddRange(contributor.EraseSharedData());
                    }
                    catch
                    {
                        failed.Add("AI assistant settings");
                    }
                }
            }
            else if (alsoDeleteLogsAndHistory)
            {
                // Logs and history are wiped only when shared data is not being erased, because
                // that branch already clears history through its callback.
                WipeLocalLogsSafe();
            }

            // The closing log entry is written only when shared data was left in place.
            if (!alsoDeleteAllTelsavoData)
            {
                _log.LogInfo("Auth",
                    guestMode
                        ? "Erased Guest Mode profile data per user request."
                        : $"Erased local account and profile data ({target!.UserId}) per user request.");
            }

            // Picks one of four messages by guest versus account, and by whether shared data was
            // included.
            string baseMessage = guestMode
                ? (alsoDeleteAllTelsavoData
                    ? "Guest Mode data and all Telsavo data on this PC were erased."
                    : "Guest Mode data on this PC was erased: preferences, automation settings and history, and profile picture.")
                : (alsoDeleteAllTelsavoData
                    ? "Your local Telsavo account, its data and all Telsavo data on this PC were erased. You are now in Guest Mode."
                    : "Your local Telsavo account and profile data have been permanently erased from this PC. You are now in Guest Mode.");

            // Duplicates are dropped and at most six names are listed. For example, failures ["a",
            // "a", "b"] give "a, b".
            string resultMessage = failed.Count == 0
                ? baseMessage
                : $"{baseMessage} Some items could not be removed because they are in use: {string.Join(", ", failed.Distinct().Take(6))}. Close Telsavo and try again to remove them.";

            // Success is true even when some items were left behind. The message is where
            // leftovers are reported.
            return new AuthActionResult
            {
                Success = true,
                Message = resultMessage,
                Session = GetSessionState()
            };
        }
    }

    /// <summary>
    /// Counts exactly what One-Click Erase will remove, per profile and for shared data, so
    /// the user sees the true scope of the erasure before confirming.
    /// </summary>
    public LocalDataPreview GetErasePreview()
    {
        lock (_lock)
        {
            StoredAccountRecord? target = _activeAccount;
            // Uses the same folder choice as DeleteLocalAccountAndData, so the preview matches
            // what erasure removes.
            string targetFolder = target is null
                ? _baseDir
                : Path.Combine(_baseDir, "profiles", target.UserId);

            LocalDataPreview preview = LocalDataService.BuildPreview(_baseDir, targetFolder, isGuest: target is null);
            // Mirrors the identity rule in DeleteLocalAccountAndData. A password is needed only
            // for an Email record that has a stored hash; otherwise typing DELETE is expected.
            preview.RequiresPassword = target is not null
                && target.Provider == "Email"
                && !string.IsNullOrEmpty(target.PasswordHashBase64);
            // In Guest Mode every record counts. When signed in, the current account is left out:
            // with three records, the count is 2.
            preview.OtherProfileCount = LoadAccountsInternal()
                .Count(a => target is null || !a.UserId.Equals(target.UserId, StringComparison.OrdinalIgnoreCase));

            // Contributed items (AI settings) are machine-wide and erased with shared data.
            foreach (ILocalDataContributor contributor in _dataContributors.ToArray())
            {
                try
                {
                    // A contributor may return null when it has nothing to show, and that adds no
                    // item.
                    LocalDataItem? item = contributor.DescribeSharedData();
                    if (item is not null)
                    {
                        preview.SharedItems.Add(item);
                    }
                }
                catch
                {
                    // A broken contributor must never block previewing the rest of the data.
                }
            }

            return preview;
        }
    }

    /// <summary>
    /// Exports everything associated with the current user (or Guest Mode data) into a ZIP
    /// inside the user-chosen folder. Nothing is exported automatically; this runs only when
    /// the user clicks Export My Data.
    /// </summary>
    public LocalDataExportResult ExportPersonalData(string targetFolder)
    {
        lock (_lock)
        {
            StoredAccountRecord? target = _activeAccount;
            // Uses the same folder choice as erasure and preview, so export covers what erasure
            // would remove.
            string targetProfileFolder = target is null
                ? _baseDir
                : Path.Combine(_baseDir, "profiles", target.UserId);

            // The summary leaves out password and recovery hashes and salts. Guest Mode exports
            // only a mode marker.
            object accountSummary = target is null
                ? new { Mode = "Guest Mode" }
                : new
                {
                    target.UserId,
                    target.DisplayName,
                    target.Email,
                    target.Provider,
                    target.CreatedUtc,
                    target.LastSignInUtc,
                    target.SyncFolderPath,
                    target.LastSyncedUtc
                };

            // Items the managers own live in their own folders and are merged in.
            var extraFiles = new List<(string ArchiveRelativePath, string Content)>();
            // Each contributor adds archive entries as relative path and text pairs. A throwing
            // contributor is skipped so the rest still export.
            foreach (ILocalDataContributor contributor in _dataContributors.ToArray())
            {
                try
                {
                    extraFiles.AddRange(contributor.ExportSharedData());
                }
                catch
                {
                    // Export must succeed even if one contributor fails.
                }
            }

            // The whole export runs under _lock, so the account state cannot change while the
            // archive is being written.
            LocalDataExportResult result = LocalDataService.ExportToZip(
                _baseDir,
                targetProfileFolder,
                isGuest: target is null,
                JsonSerializer.Serialize(accountSummary, JsonOptions),
                targetFolder,
                extraFiles);

            // Only a successful export is logged. A failed result is returned to the caller
            // without a log entry.
            if (result.Success)
            {
                _log.LogInfo("Auth", "Exported personal data to a user-chosen folder.");
            }

            return result;
        }
    }

    /// <summary>Removes local log files and history files. Used only when the user
    /// explicitly opts into also erasing that data during account deletion.</summary>
    private void WipeLocalLogsSafe()
    {
        try
        {
            // Only *.log files at the top of the log directory are deleted. A file that is open or
            // locked is left in place.
            if (Directory.Exists(_log.LogDirectory))
            {
                foreach (string logFile in Directory.EnumerateFiles(_log.LogDirectory, "*.log"))
                {
                    try { File.Delete(logFile); }
                    catch { /* file currently open/locked - skip */ }
                }
            }

            // History is cleared synchronously after the files. Any exception is swallowed because
            // this runs during deletion cleanup.
            _log.ClearHistoryAsync().GetAwaiter().GetResult();
        }
        catch
        {
            // Never throw out of an account-deletion cleanup.
        }
    }

    public AuthActionResult RecoverPasswordWithKey(string email, string recoveryKey, string newPassword)
    {
        string cleanEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
        // Empty fields are rejected before the lock is taken and before any hashing.
        if (string.IsNullOrWhiteSpace(cleanEmail) || string.IsNullOrWhiteSpace(recoveryKey))
        {
            return Fail("Please provide both your account email and recovery key.");
        }

        // The new password is checked before the lock, so a weak one is refused without using up a
        // throttle attempt.
        string? passwordError = ValidatePasswordStrength(newPassword);
        if (passwordError is not null)
        {
            return Fail(passwordError);
        }

        lock (_lock)
        {
            // Recovery shares the email-keyed throttle with sign-in, so failures on either path
            // add to one lockout.
            TimeSpan throttleLockout = _throttle.GetRemainingLockout(cleanEmail);
            if (throttleLockout > TimeSpan.Zero)
            {
                return Fail(LockoutMessage("recovery", throttleLockout));
            }

            var accounts = LoadAccountsInternal();
            var match = accounts.FirstOrDefault(a =>
                a.Email.Equals(cleanEmail, StringComparison.OrdinalIgnoreCase) &&
                a.Provider == "Email");

            // The key is normalised the same way it was when hashed. "hrb-abcd-..." typed in lower
            // case with spaces still matches, but the hyphens must be present.
            if (match is null || !VerifySecret(NormalizeRecoveryKey(recoveryKey), match.RecoveryKeyHashBase64, match.RecoveryKeySaltBase64))
            {
                _throttle.RegisterFailure(cleanEmail);
                return Fail("Recovery key did not match this account.");
            }

            // A correct key resets the failure counter for the address.
            _throttle.RegisterSuccess(cleanEmail);
            var (newHash, newSalt) = HashSecret(newPassword);
            // A new recovery key is issued and its hash replaces the old one, so the key just used
            // stops working.
            string rotatedKey = GenerateRecoveryKey();
            var (rotatedRecoveryHash, rotatedRecoverySalt) = HashSecret(NormalizeRecoveryKey(rotatedKey));

            match.PasswordHashBase64 = newHash;
            match.PasswordSaltBase64 = newSalt;
            match.RecoveryKeyHashBase64 = rotatedRecoveryHash;
            match.RecoveryKeySaltBase64 = rotatedRecoverySalt;
            // LastSignInUtc is updated, but _activeAccount is not set, so recovery does not sign
            // the user in.
            match.LastSignInUtc = DateTime.UtcNow;

            SaveAccountsInternal(accounts);
            _log.LogInfo("Auth", $"Password reset completed via recovery key for {match.UserId}.");

            // The rotated key is returned once. The returned session is whatever state was active
            // before the call.
            return new AuthActionResult
            {
                Success = true,
                Message = "Password reset successfully! Please save your brand-new Recovery Key below.",
                Session = GetSessionState(),
                OneTimeRecoveryKey = rotatedKey
            };
        }
    }

    public AuthActionResult ChangePassword(string currentPassword, string newPassword)
    {
        // The new password is checked first, so a weak one is refused even for a legacy
        // passwordless account.
        string? passwordError = ValidatePasswordStrength(newPassword);
        if (passwordError is not null)
        {
            return Fail(passwordError);
        }

        lock (_lock)
        {
            // Requires a signed-in user. The record is then looked up again by id from a freshly
            // loaded vault.
            if (_activeAccount is null)
            {
                return Fail("Sign in first to change your password.");
            }

            var accounts = LoadAccountsInternal();
            // The record is matched by exact, case-sensitive UserId against the in-memory account.
            var match = accounts.FirstOrDefault(a => a.UserId == _activeAccount.UserId);
            if (match is null)
            {
                // Happens when the signed-in id is no longer in the vault, for example after the
                // record was removed.
                return Fail("Account record not found.");
            }

            // Legacy accounts created under the earlier Google-sign-in build have no local credential.
            if (IsLegacyPasswordlessAccount(match))
            {
                // Legacy profiles have no current password to check, so the new one is set without
                // verification and a recovery key is issued.
                return SetFirstLocalPasswordInternal(accounts, match, newPassword);
            }

            // A record that is neither legacy nor Email has nothing to verify against and is
            // refused.
            if (match.Provider != "Email")
            {
                return Fail("Password changes are available only for Email & Password accounts.");
            }

            // Failures are counted under the account's email, shared with sign-in and recovery for
            // that address.
            string throttleKey = match.Email;
            TimeSpan throttleLockout = _throttle.GetRemainingLockout(throttleKey);
            if (throttleLockout > TimeSpan.Zero)
            {
                return Fail(LockoutMessage("password", throttleLockout));
            }

            // A wrong current password counts as a failed attempt. The record is left unchanged.
            if (!VerifySecret(currentPassword, match.PasswordHashBase64, match.PasswordSaltBase64))
            {
                _throttle.RegisterFailure(throttleKey);
                return Fail("Current password is incorrect.");
            }

            // Only the password hash and salt change. The recovery key stays valid.
            _throttle.RegisterSuccess(throttleKey);
            var (newHash, newSalt) = HashSecret(newPassword);
            match.PasswordHashBase64 = newHash;
            match.PasswordSaltBase64 = newSalt;
            SaveAccountsInternal(accounts);

            // Keep the cached in-memory state in sync
            _activeAccount = match;
            // The result message does not include a recovery key, since the existing one stays
            // valid.
            return new AuthActionResult
            {
                Success = true,
                Message = "Password updated securely.",
                Session = GetSessionState()
            };
        }
    }

    /// <summary>
    /// True for accounts saved by the earlier build that signed in with Google and therefore
    /// have no local password material at all. They can never be verified with VerifySecret.
    /// </summary>
    private static bool IsLegacyPasswordlessAccount(StoredAccountRecord record)
    {
        // True only when the provider is not "Email" and no password hash exists. An Email record
        // without a hash, or a legacy record with one, returns false.
        return !string.Equals(record.Provider, "Email", StringComparison.Ordinal)
            && string.IsNullOrEmpty(record.PasswordHashBase64);
    }

    public bool ActiveAccountNeedsLocalPassword()
    {
        lock (_lock)
        {
            // Lets the interface ask a legacy user to set a password before sign-out, which
            // SignOutToGuest otherwise refuses.
            return _activeAccount is not null && IsLegacyPasswordlessAccount(_activeAccount);
        }
    }

    /// <summary>
    /// Lets a legacy (Google-sign-in, no password) profile set its first local password so it
    /// can be signed back into after the app restarts. The profile, display name and all of
    /// its data stay exactly where they are; only a credential is added.
    /// </summary>
    private AuthActionResult SetFirstLocalPasswordInternal(List<StoredAccountRecord> accounts, StoredAccountRecord record, string newPassword)
    {
        // The address must pass the same pattern as registration, because after conversion it
        // becomes the sign-in name.
        if (!EmailRegex.IsMatch(record.Email ?? string.Empty))
        {
            return Fail("This profile has no valid email address, so a local password cannot be set. Your data stays available while you remain signed in.");
        }

        // Refuse to create a duplicate of another Email & Password account on the same address.
        if (accounts.Any(a => a.UserId != record.UserId
                              && a.Provider == "Email"
                              && a.Email.Equals(record.Email, StringComparison.OrdinalIgnoreCase)))
        {
            // Returned when another Email account already uses this address. Converting would
            // create two Email records that SignInWithEmail could not tell apart.
            return Fail("Another local Email & Password account already uses this email address. Sign in to that account instead, or erase one of them first.");
        }

        // The caller must hold _lock and pass the list it just loaded, so saving rewrites every
        // other record unchanged.
        var (hash, salt) = HashSecret(newPassword);
        string recoveryKey = GenerateRecoveryKey();
        var (recoveryHash, recoverySalt) = HashSecret(NormalizeRecoveryKey(recoveryKey));

        // Setting the provider to "Email" makes IsLegacyPasswordlessAccount false from now on.
        // SignInWithEmail can then find the record.
        record.Provider = "Email";
        record.PasswordHashBase64 = hash;
        record.PasswordSaltBase64 = salt;
        record.RecoveryKeyHashBase64 = recoveryHash;
        record.RecoveryKeySaltBase64 = recoverySalt;

        // The same record keeps its UserId, so its profile folder and data stay where they are.
        SaveAccountsInternal(accounts);
        _activeAccount = record;

        _log.LogInfo("Auth", $"Legacy Google profile converted to a local Email & Password account ({record.UserId}).");
        return new AuthActionResult
        {
            Success = true,
            Message = "Local password set. You can now sign in with your email address and this password. Please save your Recovery Key below.",
            Session = GetSessionState(),
            OneTimeRecoveryKey = recoveryKey
        };
    }

    public AuthActionResult UpdateProfile(string? displayName, string? syncFolderPath)
    {
        lock (_lock)
        {
            if (_activeAccount is null)
            {
                return Fail("Sign in first to update your user profile.");
            }

            var accounts = LoadAccountsInternal();
            var match = accounts.FirstOrDefault(a => a.UserId == _activeAccount.UserId);
            if (match is null)
            {
                return Fail("Account record not found.");
            }

            // A blank display name leaves the current one unchanged. Other names are trimmed.
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                match.DisplayName = displayName.Trim();
            }

            // Null leaves the sync folder alone. An empty or whitespace string clears it, because
            // trimming gives "".
            if (syncFolderPath is not null)
            {
                match.SyncFolderPath = syncFolderPath.Trim();
            }

            // The whole list is saved, and _activeAccount is pointed at the updated record.
            SaveAccountsInternal(accounts);
            _activeAccount = match;

            return new AuthActionResult
            {
                Success = true,
                Message = "Profile updated and saved.",
                Session = GetSessionState()
            };
        }
    }

    public AuthActionResult SignOutToGuest()
    {
        lock (_lock)
        {
            // Signing a legacy profile out would leave no way back in, since it has no password.
            // The sign-out is refused instead.
            if (_activeAccount is not null && IsLegacyPasswordlessAccount(_activeAccount))
            {
                return Fail("This profile was created with the old Google sign-in and has no local password yet. Set a local password first (Account → Password) so you can sign back in later, or use Erase Local Account if you no longer need it.");
            }

            // The session file is deleted, so the next start also opens in Guest Mode.
            _activeAccount = null;
            _persistentLogin = false;
            SaveSessionInternal(null);
            return new AuthActionResult
            {
                Success = true,
                Message = "Signed out safely. Switched to Guest Mode.",
                Session = GetSessionState()
            };
        }
    }

    public AuthActionResult ExportEncryptedSyncBundle(string targetFolder, string syncPassphrase)
    {
        // The target must be an existing folder. It is never created here.
        if (string.IsNullOrWhiteSpace(targetFolder) || !Directory.Exists(targetFolder))
        {
            return Fail("Please choose an existing folder (e.g., inside OneDrive, Google Drive, or Dropbox).");
        }

        // At least 8 characters are required; unlike account passwords, there is no rule on
        // character kinds.
        if (string.IsNullOrWhiteSpace(syncPassphrase) || syncPassphrase.Length < 8)
        {
            return Fail("Sync passphrase must be at least 8 characters to protect your encrypted bundle.");
        }

        try
        {
            // The profile folder is resolved under the lock, but the files are read and written
            // without holding it.
            string profileDir = GetActiveProfileDirectory();

            // Only preferences.json and automation.json from the active profile go into the
            // bundle. A missing file becomes null.
            var payload = new SyncBundlePayload
            {
                FormatVersion = 1,
                ExportedAtUtc = DateTime.UtcNow,
                MachineName = Environment.MachineName,
                PreferencesJson = File.Exists(Path.Combine(profileDir, "preferences.json")) ? File.ReadAllText(Path.Combine(profileDir, "preferences.json")) : null,
                AutomationJson = File.Exists(Path.Combine(profileDir, "automation.json")) ? File.ReadAllText(Path.Combine(profileDir, "automation.json")) : null
            };

            // The payload is serialised with the class's camelCase options, which the import path
            // uses to read it back.
            string rawJson = JsonSerializer.Serialize(payload, JsonOptions);
            byte[] plainBytes = Encoding.UTF8.GetBytes(rawJson);

            // Encrypt locally using AES-GCM + PBKDF2 passphrase-derived key
            byte[] encryptedBlob = EncryptAesGcm(plainBytes, syncPassphrase);

            // The fixed file name means each export overwrites the previous bundle in that folder.
            string outputFile = Path.Combine(targetFolder, "garmevo-profile-sync.hpc");
            File.WriteAllBytes(outputFile, encryptedBlob);

            // Mark profile metadata
            lock (_lock)
            {
                // The sync metadata is saved only for a signed-in account whose record is still in
                // the vault. Guest exports write the bundle only.
                if (_activeAccount is not null)
                {
                    var accounts = LoadAccountsInternal();
                    var match = accounts.FirstOrDefault(a => a.UserId == _activeAccount.UserId);
                    if (match is not null)
                    {
                        match.SyncFolderPath = targetFolder;
                        match.LastSyncedUtc = DateTime.UtcNow;
                        SaveAccountsInternal(accounts);
                        _activeAccount = match;
                    }
                }
            }

            // GetSessionState takes the lock again, after the metadata update has already released
            // it.
            return new AuthActionResult
            {
                Success = true,
                Message = $"Encrypted preferences & automation sync bundle saved to '{outputFile}'.",
                Session = GetSessionState()
            };
        }
        catch (Exception ex)
        {
            // Any failure, from file access to DPAPI or the vault, is logged and its message
            // returned. Nothing is thrown to the caller.
            _log.LogError("Auth.SyncExport", ex);
            return Fail("Sync export failed: " + ex.Message);
        }
    }

    public AuthActionResult ImportEncryptedSyncBundle(string sourceFolder, string syncPassphrase)
    {
        if (string.IsNullOrWhiteSpace(sourceFolder))
        {
            return Fail("Please select your sync folder first.");
        }

        // The argument may be the bundle file itself or the folder that holds it under the fixed
        // name.
        string bundlePath = File.Exists(sourceFolder)
            ? sourceFolder
            : Path.Combine(sourceFolder, "garmevo-profile-sync.hpc");

        if (!File.Exists(bundlePath))
        {
            return Fail($"No 'garmevo-profile-sync.hpc' sync bundle was found in '{sourceFolder}'.");
        }

        // The passphrase is checked only for being blank. The length rule applies at export, not
        // here.
        if (string.IsNullOrWhiteSpace(syncPassphrase))
        {
            return Fail("Enter the sync passphrase used to encrypt the bundle.");
        }

        try
        {
            byte[] encryptedBlob = File.ReadAllBytes(bundlePath);
            // A wrong passphrase derives a different key, so the GCM tag check fails and throws a
            // CryptographicException, handled below.
            byte[] plainBytes = DecryptAesGcm(encryptedBlob, syncPassphrase);

            string rawJson = Encoding.UTF8.GetString(plainBytes);
            // Deserialising can give null, for example when the decrypted text is the JSON literal
            // null. That case is reported as unreadable.
            var payload = JsonSerializer.Deserialize<SyncBundlePayload>(rawJson, JsonOptions);
            if (payload is null)
            {
                return Fail("Sync bundle was empty or unreadable.");
            }

            // The files go to the active profile at import time, which may differ from the profile
            // that exported them.
            string profileDir = GetActiveProfileDirectory();
            Directory.CreateDirectory(profileDir);

            // A blank field leaves the existing file untouched instead of overwriting it with
            // nothing.
            if (!string.IsNullOrWhiteSpace(payload.PreferencesJson))
            {
                File.WriteAllText(Path.Combine(profileDir, "preferences.json"), payload.PreferencesJson);
            }

            if (!string.IsNullOrWhiteSpace(payload.AutomationJson))
            {
                File.WriteAllText(Path.Combine(profileDir, "automation.json"), payload.AutomationJson);
            }

            // The source machine and export time come from the bundle and are shown in local time.
            return new AuthActionResult
            {
                Success = true,
                Message = $"Restored encrypted settings & automation schedules from {payload.MachineName} ({payload.ExportedAtUtc.ToLocalTime():g}).",
                Session = GetSessionState()
            };
        }
        catch (CryptographicException)
        {
            // This covers a bad magic header, a short blob and a failed tag check, which cannot be
            // told apart from one another.
            return Fail("Incorrect sync passphrase or corrupted sync bundle.");
        }
        catch (Exception ex)
        {
            // Other failures, such as I/O or JSON errors, are logged and their message returned.
            _log.LogError("Auth.SyncImport", ex);
            return Fail("Sync import failed: " + ex.Message);
        }
    }

    public static (string codeVerifier, string codeChallenge) GeneratePkcePair()
    {
        // 32 random bytes become a 43-character base64url verifier.
        string verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(32));
        // The challenge is base64url of the SHA-256 of the verifier's ASCII bytes, which is also
        // 43 characters.
        string challenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    public static byte[] EncryptAesGcm(byte[] plaintext, string passphrase)
    {
        // A fresh salt and 12-byte nonce on each call mean the same passphrase never reuses a key
        // and nonce pair.
        byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] iv = RandomNumberGenerator.GetBytes(12);
        // The bundle key uses 150000 iterations, not Pbkdf2Iterations. DecryptAesGcm must use the
        // same count.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 150000, HashAlgorithmName.SHA256, HashBytes);

        byte[] ciphertext = new byte[plaintext.Length];
        // The tag buffer and the AesGcm tag size both use SaltBytes, which is 16.
        byte[] tag = new byte[SaltBytes];

        using var aesGcm = new AesGcm(key, SaltBytes);
        aesGcm.Encrypt(iv, plaintext, ciphertext, tag);

        // Blob Structure: [Magic(4)] + [Salt(16)] + [IV(12)] + [Tag(16)] + [Ciphertext(N)]
        byte[] blob = new byte[4 + SaltBytes + 12 + SaltBytes + ciphertext.Length];
        // Offsets: magic at 0, salt at 4, nonce at 20, tag at 32, ciphertext from 48.
        Encoding.ASCII.GetBytes("HPCS").CopyTo(blob, 0);
        salt.CopyTo(blob, 4);
        iv.CopyTo(blob, 4 + SaltBytes);
        tag.CopyTo(blob, 4 + SaltBytes + 12);
        ciphertext.CopyTo(blob, 4 + SaltBytes + 12 + SaltBytes);

        return blob;
    }

    public static byte[] DecryptAesGcm(byte[] blob, string passphrase)
    {
        // 48 bytes is the header alone, so an empty ciphertext still passes this check. The 4-byte
        // magic must match.
        if (blob.Length < 48 || Encoding.ASCII.GetString(blob, 0, 4) != "HPCS")
        {
            throw new CryptographicException("Invalid GarmeVo sync bundle format.");
        }

        // These slices read the offsets EncryptAesGcm wrote. Changing one side without the other
        // breaks every bundle already saved.
        byte[] salt = blob.AsSpan(4, SaltBytes).ToArray();
        byte[] iv = blob.AsSpan(4 + SaltBytes, 12).ToArray();
        byte[] tag = blob.AsSpan(4 + SaltBytes + 12, SaltBytes).ToArray();
        byte[] ciphertext = blob.AsSpan(4 + SaltBytes + 12 + SaltBytes).ToArray();

        // The key is re-derived from the stored salt with the same iteration count and length as
        // encryption.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(passphrase, salt, 150000, HashAlgorithmName.SHA256, HashBytes);
        byte[] plaintext = new byte[ciphertext.Length];

        using var aesGcm = new AesGcm(key, SaltBytes);
        // Throws when the tag does not match, which is the case for a wrong passphrase or any
        // changed byte. Nothing is returned in that case.
        aesGcm.Decrypt(iv, ciphertext, tag, plaintext);

        return plaintext;
    }

    public static (string hashBase64, string saltBase64) HashSecret(string secret)
    {
        // A new random salt on each call means the same secret hashed twice gives different stored
        // values.
        var salt = RandomNumberGenerator.GetBytes(SaltBytes);
        byte[] derived = Rfc2898DeriveBytes.Pbkdf2(
            password: secret,
            salt: salt,
            iterations: Pbkdf2Iterations,
            hashAlgorithm: HashAlgorithmName.SHA256,
            outputLength: HashBytes);

        // A 32-byte hash is stored as 44 Base64 characters, a 16-byte salt as 24.
        return (Convert.ToBase64String(derived), Convert.ToBase64String(salt));
    }

    public static bool VerifySecret(string candidate, string? expectedHashBase64, string? saltBase64)
    {
        // A missing hash or salt, as on legacy passwordless records, always fails, and so does an
        // empty candidate.
        if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(expectedHashBase64) || string.IsNullOrEmpty(saltBase64))
        {
            return false;
        }

        try
        {
            byte[] salt = Convert.FromBase64String(saltBase64);
            byte[] expected = Convert.FromBase64String(expectedHashBase64);
            // The output length comes from the stored hash, so it matches whatever length was
            // saved.
            byte[] candidateHash = Rfc2898DeriveBytes.Pbkdf2(
                password: candidate,
                salt: salt,
                iterations: Pbkdf2Iterations,
                hashAlgorithm: HashAlgorithmName.SHA256,
                outputLength: expected.Length);
            // The comparison time does not depend on where the bytes first differ.
            return CryptographicOperations.FixedTimeEquals(candidateHash, expected);
        }
        catch
        {
            // Stored values that are not valid Base64 make verification fail instead of throwing.
            return false;
        }
    }

    public static string? ValidatePasswordStrength(string? password)
    {
        // Length is counted in UTF-16 characters. Null, empty or under 8 characters fails.
        if (string.IsNullOrEmpty(password) || password.Length < 8)
        {
            return "Password must be at least 8 characters long.";
        }

        // "abcdefgh" fails (no digit or symbol), "12345678!" fails (no letter), and "abcdefg1"
        // passes.
        bool hasLetter = password.Any(char.IsLetter);
        // Any character that is not a letter or digit counts as a symbol, including a space.
        bool hasNumberOrSymbol = password.Any(c => char.IsDigit(c) || !char.IsLetterOrDigit(c));
        if (!hasLetter || !hasNumberOrSymbol)
        {
            return "Password must include at least one letter and one number or symbol.";
        }

        // Null means the password is acceptable, and callers test for that.
        return null;
    }

    // =========================================================================
    // NATIVE CRYPT32 DPAPI (current user scope)
    // =========================================================================
    public static byte[] ProtectDpapiCurrentUser(byte[] plainBytes)
    {
        // The input is copied into unmanaged memory because the native call takes a raw pointer
        // and byte count.
        var dataIn = new DATA_BLOB
        {
            cbData = plainBytes.Length,
            pbData = Marshal.AllocHGlobal(plainBytes.Length)
        };

        try
        {
            Marshal.Copy(plainBytes, 0, dataIn.pbData, plainBytes.Length);
            // With current-user scope, only the same Windows user account can decrypt the result.
            bool success = CryptProtectData(ref dataIn, "GarmeVo Local Vault", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out DATA_BLOB dataOut);
            if (!success)
            {
                // SetLastError on the import keeps the Win32 error code available for this
                // message.
                throw new CryptographicException($"Windows DPAPI encryption failed (Win32 {Marshal.GetLastWin32Error()}).");
            }

            try
            {
                byte[] cipherBytes = new byte[dataOut.cbData];
                Marshal.Copy(dataOut.pbData, cipherBytes, 0, dataOut.cbData);
                return cipherBytes;
            }
            finally
            {
                // The output buffer is allocated by the native side and must be freed with
                // LocalFree, not with the Marshal allocator.
                if (dataOut.pbData != IntPtr.Zero) LocalFree(dataOut.pbData);
            }
        }
        finally
        {
            // The input buffer came from AllocHGlobal, so it is freed with FreeHGlobal even when
            // protection failed.
            Marshal.FreeHGlobal(dataIn.pbData);
        }
    }

    public static byte[] UnprotectDpapiCurrentUser(byte[] encryptedBytes)
    {
        var dataIn = new DATA_BLOB
        {
            cbData = encryptedBytes.Length,
            pbData = Marshal.AllocHGlobal(encryptedBytes.Length)
        };

        try
        {
            Marshal.Copy(encryptedBytes, 0, dataIn.pbData, encryptedBytes.Length);
            // Decryption fails, and throws below, for data protected under a different Windows
            // user or for corrupted bytes.
            bool success = CryptUnprotectData(ref dataIn, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, out DATA_BLOB dataOut);
            if (!success)
            {
                throw new CryptographicException($"Windows DPAPI decryption failed (Win32 {Marshal.GetLastWin32Error()}).");
            }

            try
            {
                byte[] plainBytes = new byte[dataOut.cbData];
                Marshal.Copy(dataOut.pbData, plainBytes, 0, dataOut.cbData);
                return plainBytes;
            }
            finally
            {
                if (dataOut.pbData != IntPtr.Zero) LocalFree(dataOut.pbData);
            }
        }
        finally
        {
            // Frees the unmanaged input copy made above on every path, as ProtectDpapiCurrentUser
            // does.
            Marshal.FreeHGlobal(dataIn.pbData);
        }
    }

    // =========================================================================
    // Private Native P/Invokes
    // =========================================================================
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB
    {
        /// <summary>
        /// Field order and sequential layout must match the native blob, a byte count followed by a
        /// data pointer.
        /// </summary>
        public int cbData;
        public IntPtr pbData;
    }

    /// <summary>
    /// The description argument is stored inside the protected blob. Unprotect passes IntPtr.Zero
    /// so it does not read it back.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string szDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy,
        IntPtr pvReserved,
        IntPtr pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    /// <summary>
    /// Releases the output buffers that the two crypt32 calls allocate.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    // =========================================================================
    // PERSISTENCE LOGISTICS
    // =========================================================================
    private void RestorePersistedSession()
    {
        try
        {
            // No session file means the user starts in Guest Mode.
            if (!File.Exists(_sessionFile)) return;

            byte[] encryptedBytes = File.ReadAllBytes(_sessionFile);
            // Throws if the file was written under another Windows user. The catch below then
            // leaves the user in Guest Mode.
            byte[] plainBytes = UnprotectDpapiCurrentUser(encryptedBytes);

            string rawJson = Encoding.UTF8.GetString(plainBytes);
            var sess = JsonSerializer.Deserialize<PersistedSessionRecord>(rawJson, JsonOptions);
            // A file that parses to null or has a blank user id is ignored.
            if (sess is null || string.IsNullOrWhiteSpace(sess.UserId)) return;

            var accounts = LoadAccountsInternal();
            // The stored id must still exist in the vault. An erased or missing account leaves the
            // user in Guest Mode.
            var match = accounts.FirstOrDefault(a => a.UserId == sess.UserId);
            if (match is not null)
            {
                _activeAccount = match;
                // A restored session counts as remembered, because the file exists only when
                // rememberMe was set.
                _persistentLogin = true;
            }
        }
        catch (Exception ex)
        {
            // An unreadable vault or session is logged instead of thrown, so construction always
            // finishes.
            _log.LogError("Auth.RestoreSession", ex);
        }
    }

    private void SaveSessionInternal(string? userId)
    {
        try
        {
            // Null or whitespace means "do not remember", and the file is deleted instead of
            // written.
            if (string.IsNullOrWhiteSpace(userId))
            {
                if (File.Exists(_sessionFile)) File.Delete(_sessionFile);
                return;
            }

            var sess = new PersistedSessionRecord { UserId = userId, SavedAtUtc = DateTime.UtcNow };
            string rawJson = JsonSerializer.Serialize(sess, JsonOptions);
            byte[] plainBytes = Encoding.UTF8.GetBytes(rawJson);
            // The session is DPAPI-protected like the vault, so only the same Windows user can
            // restore it.
            byte[] encryptedBytes = ProtectDpapiCurrentUser(plainBytes);

            File.WriteAllBytes(_sessionFile, encryptedBytes);
        }
        catch (Exception ex)
        {
            // Errors are logged, not thrown, so the in-memory sign-in still works even if the
            // remember flag could not be saved.
            _log.LogError("Auth.SaveSession", ex);
        }
    }

    private List<StoredAccountRecord> LoadAccountsInternal()
    {
        try
        {
            // Only a missing file counts as an empty vault.
            if (!File.Exists(_accountsFile)) return new List<StoredAccountRecord>();

            byte[] encryptedBytes = File.ReadAllBytes(_accountsFile);
            byte[] plainBytes = UnprotectDpapiCurrentUser(encryptedBytes);

            string rawJson = Encoding.UTF8.GetString(plainBytes);
            // A file whose JSON is the literal null also becomes an empty list.
            return JsonSerializer.Deserialize<List<StoredAccountRecord>>(rawJson, JsonOptions) ?? new List<StoredAccountRecord>();
        }
        catch (Exception ex)
        {
            // A vault that exists but cannot be read, decrypted or parsed is never taken as empty,
            // so no caller saves a list without the stored accounts over it.
            throw new InvalidOperationException("Telsavo could not read its local account store. Please try again.", ex);
        }
    }

    private void SaveAccountsInternal(List<StoredAccountRecord> accounts)
    {
        // Serialises the whole list. Callers pass the list they loaded, so records they did not
        // touch are written back unchanged.
        string rawJson = JsonSerializer.Serialize(accounts, JsonOptions);

        // Encrypt with DPAPI
        byte[] plainBytes = Encoding.UTF8.GetBytes(rawJson);
        byte[] encryptedBytes = ProtectDpapiCurrentUser(plainBytes);

        // Atomic write to prevent profile loss on crash
        string tempFile = _accountsFile + ".tmp";
        // The new contents go to a temporary file first. A crash mid-write leaves the old vault as
        // it was.
        File.WriteAllBytes(tempFile, encryptedBytes);
        // The temporary file replaces the vault in one move with overwrite. Errors here propagate
        // to the caller.
        File.Move(tempFile, _accountsFile, overwrite: true);
    }

    private string GetUserProfileDirectory(string userId)
    {
        // The id is used as a folder name under profiles in the base folder.
        string dir = Path.Combine(_baseDir, "profiles", userId);
        // Creating the folder here means every caller gets a folder that already exists.
        Directory.CreateDirectory(dir);
        return dir;
    }

    private static string GenerateRecoveryKey()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var buffer = RandomNumberGenerator.GetBytes(16);
        char[] chars = new char[16];
        for (int i = 0; i < 16; i++)
        {
            // 256 is a multiple of 32, so byte % 32 picks each character equally often. Sixteen
            // characters carry 80 random bits.
            chars[i] = alphabet[buffer[i] % alphabet.Length];
        }

        // The 16 characters are split into four groups of four after the fixed prefix.
        return $"HRB-{new string(chars, 0, 4)}-{new string(chars, 4, 4)}-{new string(chars, 8, 4)}-{new string(chars, 12, 4)}";
    }

    private static string NormalizeRecoveryKey(string? key)
    {
        // Removes surrounding whitespace and inner spaces and upper-cases, but keeps hyphens. Both
        // hashing and checking use this form.
        return (key ?? string.Empty).Trim().ToUpperInvariant().Replace(" ", "");
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // Standard Base64 made URL-safe: padding removed, "+" becomes "-" and "/" becomes "_".
        return Convert.ToBase64String(data)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static UserProfilePublic ToPublic(StoredAccountRecord r, string? avatarDataUrl)
    {
        // Copies only public fields. Hashes, salts and the stored avatar field are never exposed,
        // and the avatar comes from the file on disk.
        return new UserProfilePublic
        {
            UserId = r.UserId,
            DisplayName = r.DisplayName,
            Email = r.Email,
            Provider = r.Provider,
            AvatarUrl = avatarDataUrl,
            CreatedUtc = r.CreatedUtc,
            LastSignInUtc = r.LastSignInUtc,
            SyncFolderPath = r.SyncFolderPath,
            LastSyncedUtc = r.LastSyncedUtc
        };
    }

    private static AuthActionResult Fail(string message)
    {
        // Failure results leave Session unset, so callers must not expect a state snapshot on
        // failure.
        return new AuthActionResult
        {
            Success = false,
            Message = message
        };
    }

    private static string LockoutMessage(string kind, TimeSpan wait)
    {
        // Rounds up to whole seconds with a minimum of 1, so 0.3 s shows as "1 second(s)" and 90.2
        // s as "91 second(s)".
        int seconds = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds));
        // From 120 seconds on, minutes are shown rounded up: 150 s gives "3 minute(s)".
        string friendly = seconds >= 120
            ? $"{(int)Math.Ceiling(seconds / 60.0)} minute(s)"
            : $"{seconds} second(s)";
        // Any kind other than the two named ones falls back to sign-in wording.
        string context = kind switch
        {
            "recovery" => "recovery attempts",
            "password" => "password attempts",
            _ => "sign-in attempts"
        };
        return $"Too many failed {context}. Please wait {friendly} and try again.";
    }

    /// <summary>
    /// camelCase names are written, and reading ignores case, so the vault, session and bundle
    /// files also load with other property casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private static readonly Regex EmailRegex = new(
        @"^[^@\s]+@[^@\s]+\.[^@\s]+$",
        RegexOptions.Compiled);

    /// <summary>
    /// Shape of each entry in the vault JSON. Its property names are the on-disk format that every
    /// existing vault relies on.
    /// </summary>
    private sealed class StoredAccountRecord
    {
        public string UserId { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Email { get; set; } = string.Empty;

        // Default to an email account. The earlier build stored the literal string "Google";
        // records with that value are the legacy Google-sign-in profiles recognised by
        // IsLegacyPasswordlessAccount() and kept working rather than migrated destructively.
        public string Provider { get; set; } = "Email";
        public string? GoogleSubject { get; set; }
        public string? AvatarUrl { get; set; }

        // Password fields
        public string? PasswordHashBase64 { get; set; }
        /// <summary>
        /// Both password fields are null on legacy passwordless records. VerifySecret then always
        /// fails, and IsLegacyPasswordlessAccount uses that.
        /// </summary>
        public string? PasswordSaltBase64 { get; set; }
        /// <summary>
        /// Holds only the hash and salt of the normalised recovery key, never the key itself.
        /// </summary>
        public string? RecoveryKeyHashBase64 { get; set; }
        public string? RecoveryKeySaltBase64 { get; set; }

        // Metadata & Profile Sync
        public DateTime CreatedUtc { get; set; }
        public DateTime LastSignInUtc { get; set; }
        /// <summary>
        /// Set by UpdateProfile and by a successful sync export to the chosen folder.
        /// </summary>
        public string SyncFolderPath { get; set; } = string.Empty;
        public DateTime? LastSyncedUtc { get; set; }
    }

    /// <summary>
    /// Contents of the DPAPI session file. Only UserId is read back on restore.
    /// </summary>
    private sealed class PersistedSessionRecord
    {
        public string UserId { get; set; } = string.Empty;
        public DateTime SavedAtUtc { get; set; }
    }

    /// <summary>
    /// The plaintext JSON inside a sync bundle, before AES-GCM encryption. Export and import share
    /// this shape.
    /// </summary>
    private sealed class SyncBundlePayload
    {
        public int FormatVersion { get; set; } = 1;
        public DateTime ExportedAtUtc { get; set; }
        public string MachineName { get; set; } = string.Empty;
        public string? PreferencesJson { get; set; }
        public string? AutomationJson { get; set; }
    }
}
