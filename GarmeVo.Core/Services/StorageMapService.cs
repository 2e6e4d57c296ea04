/*
 * Measures disk usage under a folder or drive root on a background task and returns the largest
 * top-level entries plus the largest individual files found. Files directly in the root are
 * counted one by one, while each immediate subdirectory is walked by WalkSubtree on up to four
 * parallel workers. Each walk fills its own bounded min-heap of big files, which is then merged
 * under a lock into a shared heap capped at 60 entries. Byte totals accumulate through
 * Interlocked, progress goes to an optional callback as anonymous objects with phase, percent and
 * message, and reparse points and unreadable items are skipped.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GarmeVo.Core.Models;

namespace GarmeVo.Core.Services;

public sealed class StorageMapService
{
    /// <summary>
    /// maxFilesPerBranch caps the files examined in each top-level subdirectory separately, not
    /// across the whole scan.
    /// </summary>
    public Task<StorageMapResult> ScanFolderMapAsync(
        string rootPath,
        int maxFilesPerBranch = 50_000,
        Action<object>? onProgress = null,
        CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
            {
                throw new DirectoryNotFoundException("Folder or drive not found.");
            }

            // A concurrent bag is needed because parallel workers add directory nodes at the same
            // time.
            var topNodes = new ConcurrentBag<StorageMapNode>();
            var largestFilesLock = new object();
            // PriorityQueue dequeues the lowest priority first, so using size as priority and
            // trimming past 60 keeps the 60 largest; it is not thread-safe, hence
            // largestFilesLock.
            var largestFiles = new PriorityQueue<LargeFileInfo, long>();
            // Shared by parallel workers and changed only through Interlocked calls.
            long grandTotal = 0;

            onProgress?.Invoke(new { phase = "storage", percent = 10, message = $"Inspecting top-level items in {rootPath}..." });

            try
            {
                foreach (var file in Directory.EnumerateFiles(rootPath))
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        var fi = new FileInfo(file);
                        if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            continue;
                        }

                        Interlocked.Add(ref grandTotal, fi.Length);
                        lock (largestFilesLock)
                        {
                            // Root files go into the heap whatever their size, unlike files inside
                            // subtrees, which must reach 5 MiB first.
                            TrackLargeFile(largestFiles, fi, 60);
                        }

                        topNodes.Add(new StorageMapNode
                        {
                            Name = fi.Name,
                            FullPath = fi.FullName,
                            SizeBytes = fi.Length,
                            IsDirectory = false,
                            FileCount = 1
                        });
                    }
                    catch
                    {
                        // Skip unreadable root files.
                    }
                }
            }
            catch
            {
                // Root may deny direct file listing on some volumes.
            }

            var subDirs = new List<string>();
            try
            {
                // Materialised as a list so its count is known for progress percentages.
                subDirs = Directory.EnumerateDirectories(rootPath).ToList();
            }
            catch
            {
                // Continue with empty list.
            }

            int doneDirs = 0;
            Parallel.ForEach(subDirs, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, sub =>
            {
                try
                {
                    var di = new DirectoryInfo(sub);
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        return;
                    }

                    // A per-branch heap lets the walk run without taking the shared lock for every
                    // file.
                    var localLargest = new PriorityQueue<LargeFileInfo, long>();
                    var (size, count) = WalkSubtree(sub, maxFilesPerBranch, localLargest, ct);
                    Interlocked.Add(ref grandTotal, size);

                    lock (largestFilesLock)
                    {
                        // Each moved entry is enqueued and the smallest evicted once the shared
                        // heap exceeds 60, so the merge keeps the overall 60 largest.
                        while (localLargest.Count > 0)
                        {
                            var f = localLargest.Dequeue();
                            largestFiles.Enqueue(f, f.SizeBytes);
                            if (largestFiles.Count > 60)
                            {
                                largestFiles.Dequeue();
                            }
                        }
                    }

                    topNodes.Add(new StorageMapNode
                    {
                        Name = di.Name,
                        FullPath = di.FullName,
                        SizeBytes = size,
                        IsDirectory = true,
                        FileCount = count
                    });

                    var done = Interlocked.Increment(ref doneDirs);
                    // Progress runs from 15 to 95 across subdirectories; for example 3 of 12 done
                    // gives 15 + round(20) = 35. Math.Max keeps the divisor from being zero.
                    var pct = 15 + (int)Math.Round(done * 80.0 / Math.Max(1, subDirs.Count));
                    onProgress?.Invoke(new { phase = "storage", percent = pct, message = $"Mapped {done}/{subDirs.Count}: {di.Name}" });
                }
                catch
                {
                    // Skip inaccessible branches.
                }
            });

            // Read only after Parallel.ForEach has returned, so no worker is still adding.
            var totalSnap = Interlocked.Read(ref grandTotal);
            // Zero-byte entries are dropped, the 35 largest kept, and each gets its share of all
            // measured bytes to one decimal place, e.g. 250 of 1000 bytes gives 25.0. Entries
            // beyond the 35 still count in the total, so shares can sum below 100.
            var ordered = topNodes
                .Where(n => n.SizeBytes > 0)
                .OrderByDescending(n => n.SizeBytes)
                .Take(35)
                .Select(n => new StorageMapNode
                {
                    Name = n.Name,
                    FullPath = n.FullPath,
                    SizeBytes = n.SizeBytes,
                    PercentOfParent = totalSnap > 0 ? Math.Round((double)n.SizeBytes / totalSnap * 100.0, 1) : 0,
                    IsDirectory = n.IsDirectory,
                    FileCount = n.FileCount
                })
                .ToList();

            var largestList = new List<LargeFileInfo>();
            while (largestFiles.Count > 0)
            {
                largestList.Add(largestFiles.Dequeue());
            }

            // Dequeuing yields ascending sizes, so reversing puts the largest file first.
            largestList.Reverse();

            onProgress?.Invoke(new { phase = "storage", percent = 100, message = "Storage map ready." });

            return new StorageMapResult
            {
                ScannedRoot = rootPath,
                TotalBytesMeasured = totalSnap,
                TopItems = ordered,
                LargestFiles = largestList
            };
        }, ct);
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. The count includes files that are reparse points or
    /// fail to read, since it is incremented before the try, and the walk stops once it reaches
    /// maxFiles, so a very large branch reports only part of its size.
    /// </summary>
    private static (long size, int fileCount) WalkSubtree(string root, int maxFiles, PriorityQueue<LargeFileInfo, long> largestFiles, CancellationToken ct)
    {
        long size = 0;
        int count = 0;
        var stack = new Stack<string>();
        stack.Push(root);

        while (stack.Count > 0 && count < maxFiles)
        {
            ct.ThrowIfCancellationRequested();
            var current = stack.Pop();
            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(current);
            }
            catch
            {
                // A directory that cannot be listed is skipped together with everything below it.
                continue;
            }

            foreach (var file in files)
            {
                if (count >= maxFiles)
                {
                    break;
                }
                count++;

                try
                {
                    var fi = new FileInfo(file);
                    if ((fi.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    size += fi.Length;
                    // Only files of at least 5 MiB (5,242,880 bytes) are offered to the heap,
                    // which keeps heap churn low on branches full of small files.
                    if (fi.Length >= 5 * 1024 * 1024)
                    {
                        TrackLargeFile(largestFiles, fi, 60);
                    }
                }
                catch
                {
                    // skip
                }
            }

            try
            {
                foreach (var dir in Directory.EnumerateDirectories(current))
                {
                    var di = new DirectoryInfo(dir);
                    // Skipping reparse-point directories keeps junctions and symbolic links from
                    // being followed into other trees or back into this one.
                    if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue;
                    }

                    stack.Push(dir);
                }
            }
            catch
            {
                // skip
            }
        }

        return (size, count);
    }

    /// <summary>
    /// Adds the file and then evicts the smallest entry when the count exceeds cap. A file smaller
    /// than every queued one is therefore removed at once, and the queue always holds the cap
    /// largest files offered to it.
    /// </summary>
    private static void TrackLargeFile(PriorityQueue<LargeFileInfo, long> queue, FileInfo fi, int cap)
    {
        var info = new LargeFileInfo
        {
            FullPath = fi.FullName,
            FileName = fi.Name,
            Directory = fi.DirectoryName ?? string.Empty,
            SizeBytes = fi.Length,
            Extension = fi.Extension.ToLowerInvariant(),
            LastModifiedUtc = fi.LastWriteTimeUtc
        };

        queue.Enqueue(info, fi.Length);
        if (queue.Count > cap)
        {
            queue.Dequeue();
        }
    }
}
