using System.Collections.Concurrent;

namespace GarmeVo.Core.Services;

/// <summary>
/// Shared, time-bounded cache + in-flight de-duplication for expensive scans.
///
///  * De-duplication: concurrent callers asking for the same key share ONE running task (no double walk).
///  * TTL cache: the result is reused for <c>ttl</c>, so repeated requests can be answered instantly.
///
/// Generation invalidation: every invalidation of a key bumps its generation. A scan factory captures the
/// generation at START; at completion it stores its result only if that generation is still current.
/// </summary>
public sealed class ScanCacheService
{
    private sealed class CacheEntry
    {
        public required object Value { get; init; }
        public required DateTime CapturedAtUtc { get; init; }
        public required DateTime ExpiresAtUtc { get; init; }
    }

    /// <summary>
    /// Keys are compared without regard to case across the cache, the in-flight table and the
    /// generations, so "Disk" and "disk" share entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Lazy<Task<object>>> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This is a plain Dictionary, so it and _globalEpoch are only touched while holding _genLock.
    /// </summary>
    private readonly Dictionary<string, long> _generations = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _genLock = new();
    private long _globalEpoch;

    /// <summary>
    /// Returns a fresh cached value for <paramref name="key"/>, otherwise runs <paramref name="factory"/> once
    /// (shared with any concurrent caller) and caches the result for <paramref name="ttl"/>.
    /// Generation-safe: stale data from an old generation is never cached.
    /// </summary>
    public async Task<T> GetOrRunAsync<T>(string key, TimeSpan ttl, Func<Task<T>> factory, bool forceRefresh = false)
        where T : class
    {
        // Using one key with two different T types makes this cast throw.
        if (!forceRefresh && _cache.TryGetValue(key, out var hit) && hit.ExpiresAtUtc > DateTime.UtcNow)
            return (T)hit.Value;

        // When forceRefresh is requested, use a UNIQUE key for in-flight deduplication so we never
        // join a stale in-flight task. The cache key is still used for storing the fresh result.
        var flightKey = forceRefresh
            ? $"{key}:force:{Guid.NewGuid():N}"
            : key;

        // One in-flight task per flight key.
        Lazy<Task<object>>? mine = null;
        mine = new Lazy<Task<object>>(async () =>
        {
            // The stamp is taken when the scan actually starts, not when a caller joins it.
            var startStamp = CaptureStamp(key);
            try
            {
                var v = await factory();
                // The check and the store share the lock with Invalidate, so an invalidation
                // cannot land between them.
                lock (_genLock)
                {
                    // Only cache if no invalidation happened since we started.
                    if (StampIsCurrent(key, startStamp))
                    {
                        var now = DateTime.UtcNow;
                        _cache[key] = new CacheEntry { Value = v, CapturedAtUtc = now, ExpiresAtUtc = now + ttl };
                    }
                }
                // An invalidated result is still returned to its awaiters; it just is not cached.
                return v;
            }
            finally
            {
                // The entry is removed only if it is still this Lazy, so a newer scan registered
                // after an invalidation survives. This also runs on failure, so the next call
                // retries the scan.
                _inFlight.TryRemove(new KeyValuePair<string, Lazy<Task<object>>>(flightKey, mine));
            }
        });
        var task = _inFlight.GetOrAdd(flightKey, mine);

        return (T)await task.Value;
    }

    /// <summary>
    /// Returns the CACHED value for <paramref name="key"/> only if fresh (not expired), never triggering a scan.
    /// Returns false when absent or expired.
    /// </summary>
    public bool TryGetFresh<T>(string key, out T? value, out DateTime? capturedAtUtc) where T : class
    {
        if (_cache.TryGetValue(key, out var hit) && hit.ExpiresAtUtc > DateTime.UtcNow)
        {
            value = (T)hit.Value;
            capturedAtUtc = hit.CapturedAtUtc;
            return true;
        }

        value = null;
        capturedAtUtc = null;
        return false;
    }

    /// <summary>
    /// Key-scoped invalidation: bumps each key's generation and drops its cached and in-flight entries.
    /// </summary>
    public void Invalidate(params string[] keys)
    {
        lock (_genLock)
        {
            foreach (var key in keys)
            {
                // A key that has never been invalidated reads as generation 0, and its first bump
                // sets it to 1.
                _generations[key] = _generations.TryGetValue(key, out var g) ? g + 1 : 1;
                _cache.TryRemove(key, out _);
                // Current awaiters keep the old task, while new callers start a fresh scan. Forced
                // flights use different keys and are left alone, but their stamp check still
                // blocks their store.
                _inFlight.TryRemove(key, out _);
            }
        }
    }

    /// <summary>
    /// Full invalidation. Bumps the global epoch so every scan that was already in flight when this was
    /// called does not store its result.
    /// </summary>
    public void InvalidateAll()
    {
        lock (_genLock)
        {
            _globalEpoch++;
            _cache.Clear();
            // Forced flights are kept, and the epoch bump stops them from caching. The key list is
            // copied before any removals.
            foreach (var k in _inFlight.Keys.Where(k => !k.Contains(":force:", StringComparison.Ordinal)).ToList())
                _inFlight.TryRemove(k, out _);
        }
    }

    /// <summary>Capture the current global+key generation pair for stale-scan detection.</summary>
    private (long, long) CaptureStamp(string key)
    {
        lock (_genLock)
            return (_globalEpoch, _generations.TryGetValue(key, out var g) ? g : 0);
    }

    /// <summary>Returns true only if neither the global epoch nor the key generation changed since stamp was captured.</summary>
    private bool StampIsCurrent(string key, (long epoch, long keyGen) stamp)
    {
        long currentKeyGen;
        lock (_genLock)
            currentKeyGen = _generations.TryGetValue(key, out var g) ? g : 0;
        // The only caller already holds _genLock (which is re-entrant), so the epoch is read under
        // the lock.
        return stamp.epoch == _globalEpoch && stamp.keyGen == currentKeyGen;
    }
}
