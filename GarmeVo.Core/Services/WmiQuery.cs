using System;
using System.Collections.Generic;
using System.Management;
using EnumerationOptions = System.Management.EnumerationOptions;

namespace GarmeVo.Core.Services;

/// <summary>
/// Shared, consistent configuration for WMI queries: a single bounded timeout,
/// forward-only enumeration, immediate return, and deterministic disposal of the
/// management result objects.
/// </summary>
public static class WmiQuery
{
    /// <summary>Default upper bound for any single WMI query.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Builds the standard enumeration options.
    /// </summary>
    public static EnumerationOptions CreateOptions(TimeSpan? timeout = null)
    {
        // Forward-only, non-rewindable results can be enumerated only once. The timeout falls back
        // to DefaultTimeout when none is given.
        return new EnumerationOptions
        {
            Timeout = timeout ?? DefaultTimeout,
            ReturnImmediately = true,
            Rewindable = false
        };
    }

    /// <summary>
    /// Runs a WMI query and projects each returned object into <typeparamref name="T"/>.
    /// Returned result objects are disposed deterministically. Query failures propagate
    /// to the caller so it can choose its own fallback behavior.
    /// </summary>
    public static List<T> Select<T>(
        string namespacePath,
        string wql,
        Func<ManagementBaseObject, T> map,
        TimeSpan? timeout = null,
        int maxItems = int.MaxValue)
    {
        var results = new List<T>();
        // A null, empty or whitespace path selects the local root\cimv2 namespace.
        var scope = string.IsNullOrWhiteSpace(namespacePath)
            ? @"\\.\root\cimv2"
            : namespacePath;

        // The ManagementScope itself carries the bounded timeout as well as the enumeration options.
        var scopeOptions = new ConnectionOptions
        {
            Timeout = timeout ?? DefaultTimeout
        };

        using var searcher = new ManagementObjectSearcher(
            new ManagementScope(scope, scopeOptions),
            new ObjectQuery(wql),
            CreateOptions(timeout));

        using var objects = searcher.Get();
        foreach (ManagementBaseObject item in objects)
        {
            // Each item is disposed right after map runs, so map must copy out what it needs
            // rather than keep the object.
            using (item)
            {
                results.Add(map(item));
            }

            // The cap is checked after adding, so one item is still returned for a maxItems of
            // zero or less when the query yields anything.
            if (results.Count >= maxItems)
            {
                break;
            }
        }

        return results;
    }
}
