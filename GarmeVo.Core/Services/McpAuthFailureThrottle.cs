/*
 * Tracks rejected bearer tokens per key to decide lockouts and whether each failure gets audited.
 * All state sits behind one lock. KeyFor turns a token into a key, and IsLocked reports an active
 * lock. RegisterFailure keeps a sliding window of failure times for each key and locks the key
 * when the window fills. A global queue limits audits across all keys, and the suppressed failures
 * are counted into the next audit that is written. The key table is capped and pruned once it
 * fills.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarmeVo.Core.Services;

// After 10 unsuccessful bearer attempts with the same key (a hash of the supplied token) inside
// 60 seconds, that key is locked for 60 seconds.
public sealed class McpAuthFailureThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    public static readonly TimeSpan Lockout = TimeSpan.FromSeconds(60);
    public const int MaxFailuresPerWindow = 10;
    public const int MaxAuditsPerMinute = 6;
    private const int MaxKeys = 1024;

    private readonly object _sync = new();
    private readonly Dictionary<string, KeyState> _keys = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _recentAudits = new();
    private int _suppressedGlobal;

    private sealed class KeyState
    {
        public Queue<DateTime> Failures { get; } = new();
        public DateTime LockedUntilUtc { get; set; } = DateTime.MinValue;
        public DateTime LastAuditUtc { get; set; } = DateTime.MinValue;
        public DateTime LastSeenUtc { get; set; }
        public int SuppressedSinceAudit { get; set; }
    }

    public readonly record struct FailureDecision(bool WriteAudit, int SuppressedSinceLastAudit, bool NowLocked);

    public bool IsLocked(string key, DateTime nowUtc)
    {
        lock (_sync)
        {
            // The upper bound means a lock expiry more than Lockout ahead of now, such as after
            // the clock moved backwards, is not treated as locked.
            return _keys.TryGetValue(key, out var state) && nowUtc < state.LockedUntilUtc && (state.LockedUntilUtc - nowUtc) <= Lockout;
        }
    }

    public FailureDecision RegisterFailure(string key, DateTime nowUtc)
    {
        lock (_sync)
        {
            if (!_keys.TryGetValue(key, out var state))
            {
                // Pruning runs only at capacity. Forced pruning then drops the least recently seen
                // keys if removing stale ones frees no room.
                if (_keys.Count >= MaxKeys) Prune(nowUtc, force: true);
                state = new KeyState();
                _keys[key] = state;
            }
            // Drops failures older than Window and any timestamp later than now, so a backward
            // clock jump cannot leave entries that inflate the count.
            while (state.Failures.Count > 0 && (nowUtc - state.Failures.Peek() > Window || state.Failures.Peek() > nowUtc))
            {
                state.Failures.Dequeue();
            }
            state.Failures.Enqueue(nowUtc);
            state.LastSeenUtc = nowUtc;
            var nowLocked = false;
            // The tenth failure within 60 seconds locks the key until now plus 60 seconds. The
            // queue is cleared, so counting restarts after the lock.
            if (state.Failures.Count >= MaxFailuresPerWindow)
            {
                state.LockedUntilUtc = nowUtc + Lockout;
                state.Failures.Clear();
                nowLocked = true;
            }

            // A global queue of distinct key audit operations, capped at 6 per minute independent
            // of volume, so rotating keys cannot turn rejected bearers into an unbounded log sink.
            while (_recentAudits.Count > 0 && (nowUtc - _recentAudits.Peek() > Window || _recentAudits.Peek() > nowUtc))
            {
                _recentAudits.Dequeue();
            }
            // An audit is allowed when this key was never audited, was last audited at least
            // Window ago, or has a future audit time, and fewer than six audits were written in
            // the last minute.
            var writeAudit = (state.LastAuditUtc == DateTime.MinValue || nowUtc - state.LastAuditUtc >= Window || state.LastAuditUtc > nowUtc)
                && _recentAudits.Count < MaxAuditsPerMinute;
            if (writeAudit)
            {
                // Failures suppressed by this key and by the global cap both go into the reported
                // count, and both counters reset.
                var suppressed = state.SuppressedSinceAudit + _suppressedGlobal;
                state.SuppressedSinceAudit = 0;
                _suppressedGlobal = 0;
                state.LastAuditUtc = nowUtc;
                _recentAudits.Enqueue(nowUtc);
                return new FailureDecision(true, suppressed, nowLocked);
            }
            // If the key was due for an audit but the global cap blocked it, the failure counts as
            // globally suppressed. Otherwise it counts against this key.
            if (state.LastAuditUtc == DateTime.MinValue || nowUtc - state.LastAuditUtc >= Window || state.LastAuditUtc > nowUtc)
            {
                _suppressedGlobal++;
            }
            else
            {
                state.SuppressedSinceAudit++;
            }
            return new FailureDecision(false, 0, nowLocked);
        }
    }

    private void Prune(DateTime nowUtc, bool force)
    {
        var reclaimHorizon = Window + Lockout;
        // A key is stale once it has gone unseen for more than 120 seconds and is not currently
        // locked.
        foreach (var stale in _keys.Where(kv => (nowUtc - kv.Value.LastSeenUtc) > reclaimHorizon && nowUtc >= kv.Value.LockedUntilUtc).Select(kv => kv.Key).ToList())
        {
            _keys.Remove(stale);
        }
        if (!force || _keys.Count < MaxKeys) return;
        // For example, 1024 keys with none stale leaves 512 after dropping the 512 seen least
        // recently.
        foreach (var oldest in _keys.OrderBy(kv => kv.Value.LastSeenUtc).Take(_keys.Count - (MaxKeys / 2)).Select(kv => kv.Key).ToList())
        {
            _keys.Remove(oldest);
        }
    }

    public static string KeyFor(string? bearerToken)
    {
        // Null, empty and whitespace tokens all share the key "none", so they are throttled
        // together.
        if (string.IsNullOrWhiteSpace(bearerToken)) return "none";
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(bearerToken.Trim()));
        // The key is the first 32 hex characters of the SHA-256 of the trimmed token, so the token
        // itself is not kept in the table.
        return Convert.ToHexString(bytes)[..32];
    }
}
