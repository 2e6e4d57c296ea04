using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarmeVo.Core.Services
{
    /// <summary>
    /// Per-account failed sign-in throttling, persisted to a state file. Repeated wrong attempts
    /// trigger an increasing lockout. Keyed by a hash of the trimmed, lower-cased account key so the
    /// state file never contains a plaintext username. When encryption is enabled the state is
    /// DPAPI-protected.
    /// </summary>
    public sealed class AuthAttemptThrottle
    {
        // Failure counts below FreeAttempts never lock the account.
        public const int FreeAttempts = 5;
        /// <summary>
        /// Lockout grows by doubling from this base once FreeAttempts failures are reached, and
        /// never exceeds MaxLockout.
        /// </summary>
        public static readonly TimeSpan BaseLockout = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan MaxLockout = TimeSpan.FromHours(1);
        static readonly TimeSpan ForgetAfter = TimeSpan.FromHours(24);
        /// <summary>
        /// Prune keeps at most this many accounts and drops those with the oldest last failure
        /// first.
        /// </summary>
        const int MaxEntries = 500;

        readonly string _file;
        readonly Func<DateTime> _utcNow;
        readonly bool _encrypt;
        readonly Dictionary<string, Entry> _entries;
        readonly object _sync = new();

        public AuthAttemptThrottle(string filePath, Func<DateTime>? utcNow = null, bool encrypt = true)
        {
            _file = filePath;
            // The clock can be supplied, and every time here is measured in UTC from it.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _encrypt = encrypt;
            // Load never throws. An unreadable, unprotectable or corrupt file starts with no
            // entries.
            _entries = Load();
        }

        /// <summary>Remaining lockout for the account; zero when none, and always clamped to
        /// MaxLockout so a far-future value can't lock an account out for longer than that.</summary>
        public TimeSpan GetRemainingLockout(string accountKey)
        {
            lock (_sync)
            {
                if (!_entries.TryGetValue(HashKey(accountKey), out var e)) return TimeSpan.Zero;
                // LockedUntilUtc is DateTime.MinValue when no lockout applies, so the remaining
                // time is negative and zero is returned.
                var remaining = e.LockedUntilUtc - _utcNow();
                if (remaining <= TimeSpan.Zero) return TimeSpan.Zero;
                return remaining > MaxLockout ? MaxLockout : remaining;
            }
        }

        public int GetFailureCount(string accountKey)
        {
            lock (_sync)
            {
                return _entries.TryGetValue(HashKey(accountKey), out var e) ? e.Failures : 0;
            }
        }

        /// <summary>
        /// Counts a failed attempt and returns the resulting lockout. The streak starts over when the
        /// last failure is more than ForgetAfter old or lies implausibly far in the future.
        /// </summary>
        public TimeSpan RegisterFailure(string accountKey)
        {
            lock (_sync)
            {
                var now = _utcNow();
                var key = HashKey(accountKey);
                // A streak restarts when the account is unknown, when it has been idle for over
                // ForgetAfter, or when its last failure lies more than MaxLockout ahead of now,
                // such as after the clock was set back.
                if (!_entries.TryGetValue(key, out var e)
                    || now - e.LastFailureUtc > ForgetAfter
                    || e.LastFailureUtc > now + MaxLockout)
                {
                    e = new Entry();
                }

                // Capped at 1000 so the count can never overflow. ComputeLockout already reaches
                // its cap long before that.
                e.Failures = Math.Min(e.Failures + 1, 1000);
                e.LastFailureUtc = now;
                var wait = ComputeLockout(e.Failures);
                e.LockedUntilUtc = wait > TimeSpan.Zero ? now + wait : DateTime.MinValue;
                _entries[key] = e;
                // Pruning runs after the current entry is stored, and it uses the same now.
                Prune(now);
                Save();
                return wait;
            }
        }

        public void RegisterSuccess(string accountKey)
        {
            lock (_sync)
            {
                // Success clears the whole streak. The file is rewritten only when an entry was
                // actually removed.
                if (_entries.Remove(HashKey(accountKey))) Save();
            }
        }

        /// <summary>Exponential backoff from FreeAttempts failures on, capped at MaxLockout.</summary>
        public static TimeSpan ComputeLockout(int consecutiveFailures)
        {
            if (consecutiveFailures < FreeAttempts) return TimeSpan.Zero;
            // Step is capped at 20 to keep Math.Pow small. 5 failures give 30 s, 6 give 60 s, 11
            // give 1920 s, and 12 would give 3840 s, so it returns one hour.
            var step = Math.Min(consecutiveFailures - FreeAttempts, 20);
            var seconds = BaseLockout.TotalSeconds * Math.Pow(2, step);
            return seconds >= MaxLockout.TotalSeconds ? MaxLockout : TimeSpan.FromSeconds(seconds);
        }

        void Prune(DateTime now)
        {
            // Keys are copied with ToList before removal, because a Dictionary can't change while
            // it is being enumerated.
            foreach (var key in _entries.Where(kv => now - kv.Value.LastFailureUtc > ForgetAfter).Select(kv => kv.Key).ToList())
            {
                _entries.Remove(key);
            }

            if (_entries.Count > MaxEntries)
            {
                foreach (var key in _entries.OrderBy(kv => kv.Value.LastFailureUtc)
                             .Take(_entries.Count - MaxEntries).Select(kv => kv.Key).ToList())
                {
                    _entries.Remove(key);
                }
            }
        }

        /// <summary>
        /// Null counts as empty. Trimming and invariant lower-casing make " Alice" and "alice"
        /// share one entry, and the result is 64 upper-case hex characters.
        /// </summary>
        static string HashKey(string accountKey)
            => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((accountKey ?? string.Empty).Trim().ToLowerInvariant())));

        Dictionary<string, Entry> Load()
        {
            try
            {
                if (!File.Exists(_file)) return new Dictionary<string, Entry>(StringComparer.Ordinal);
                var bytes = File.ReadAllBytes(_file);
                if (_encrypt) bytes = AuthService.UnprotectDpapiCurrentUser(bytes);
                var json = Encoding.UTF8.GetString(bytes);
                var loaded = JsonSerializer.Deserialize<Dictionary<string, Entry>>(json);
                // The dictionary is rebuilt with an ordinal comparer so lookups match the exact
                // hex keys.
                return loaded == null
                    ? new Dictionary<string, Entry>(StringComparer.Ordinal)
                    : new Dictionary<string, Entry>(loaded, StringComparer.Ordinal);
            }
            catch
            {
                return new Dictionary<string, Entry>(StringComparer.Ordinal);
            }
        }

        void Save()
        {
            // Best-effort: a read-only state file MUST degrade to in-memory throttling rather than fail logins.
            string? tmp = null;
            try
            {
                var dir = Path.GetDirectoryName(_file);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(_entries));
                if (_encrypt) bytes = AuthService.ProtectDpapiCurrentUser(bytes);
                // Writing to a unique temp name and then replacing the file means a reader never
                // sees a half-written state file.
                tmp = $"{_file}.{Guid.NewGuid():N}.tmp";
                File.WriteAllBytes(tmp, bytes);
                File.Move(tmp, _file, true);
            }
            catch
            {
                // ignore — the throttle still holds its state in memory this session. A temp file
                // that was written is removed, so failed saves leave nothing behind.
                try { if (tmp != null) File.Delete(tmp); } catch { }
            }
        }

        public sealed class Entry
        {
            public int Failures { get; set; }
            public DateTime LastFailureUtc { get; set; }
            public DateTime LockedUntilUtc { get; set; }
        }
    }
}
