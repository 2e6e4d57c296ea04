/*
 * Finds duplicate files under a folder and moves the ones the user picks to the Windows Recycle
 * Bin. ScanFolderAsync walks the tree, skipping protected, excluded and reparse-point folders, and
 * keeps files that pass the size and extension filters. It then runs one of three matchers: exact
 * content via size, edge hash and full SHA-256; same name and size; or perceptual dHash image
 * similarity. The top 300 groups are stored under _scanLock as a catalog of paths and group
 * members. RemoveDuplicatesAsync accepts only paths from that catalog that are unchanged on disk,
 * and refuses to remove the last surviving copy of any group, so a scan must come before any
 * removal.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// 100% Offline, Privacy-First, Memory-Efficient duplicate file detection.
/// Uses 3-stage elimination: 1) Size Index, 2) Fast 4KB-edge Partial Hash, 3) Exact Full SHA-256.
/// Supports Exact SHA-256 matching, Name & Size matching, and 64-bit Perceptual dHash visual similarity matching.
/// </summary>
public sealed class DuplicateFinderService(ActionLogService log, ISafetyPolicyProvider? policy = null)
{
    private readonly ActionLogService _log = log;
    /// <summary>
    /// When no policy provider is injected, a default SafetyPolicyProvider is built here, so
    /// _policy is never null for the exclusion and deletion checks below.
    /// </summary>
    private readonly ISafetyPolicyProvider _policy = policy ?? new SafetyPolicyProvider(null, false, false, false, false);
    /// <summary>
    /// Guards the three catalog fields, which a finishing scan replaces and RemoveDuplicatesAsync
    /// reads and trims, possibly on different threads.
    /// </summary>
    private readonly object _scanLock = new();

    // Catalog of last scan to enable safe remove calls
    private string _lastDetectionMethod = "exact";
    /// <summary>
    /// Keyed by normalized path and compared case-insensitively. Each value holds the file's group,
    /// plus the size and last-write time seen at scan time, so removal can detect a file that
    /// changed since the scan.
    /// </summary>
    private Dictionary<string, (string GroupId, long Size, DateTime LastMod, string Mode)> _lastScannedFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each group id to its member paths. RemoveDuplicatesAsync uses it to count how many
    /// copies of a group would survive a removal.
    /// </summary>
    private Dictionary<string, HashSet<string>> _lastGroupMembers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Files of at most twice this size (8192 bytes) are hashed whole in ComputePartialHash. Larger
    /// files hash only their first and last 4096 bytes.
    /// </summary>
    private const int PartialChunkSize = 4096; // 4KB edges for O(1) fast-hashing

    /// <summary>
    /// Used only by ClassifyFileCategory for labelling. The similar-image scan and image previews
    /// use the smaller DecodableImageExts set instead.
    /// </summary>
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff", ".webp", ".heic", ".ico"
    };

    // Built-in decodable bitmap subset supported by .NET System.Drawing 100% offline
    private static readonly HashSet<string> DecodableImageExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"
    };

    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mkv", ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpeg", ".mpg"
    };

    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp3", ".wav", ".flac", ".aac", ".ogg", ".m4a", ".wma", ".opus"
    };

    private static readonly HashSet<string> DocumentExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx", ".txt", ".md", ".rtf", ".csv", ".odt", ".ods"
    };

    private static readonly HashSet<string> ArchiveExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".zip", ".rar", ".7z", ".tar", ".gz", ".bz2", ".xz", ".iso"
    };

    /// <summary>
    /// Extensions that GetFilePreview reads as UTF-8 text. This set is independent of the category
    /// sets, so a file such as .json gets a text preview but is still classed "Other".
    /// </summary>
    private static readonly HashSet<string> TextPreviewExts = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".md", ".json", ".csv", ".log", ".xml", ".ini", ".yaml", ".yml", ".ps1", ".cs", ".js", ".ts", ".html", ".css", ".py", ".bat", ".cmd", ".sql"
    };

    /// <summary>
    /// Runs the whole scan on a thread-pool task. Files smaller than minSizeBytes (default 10240)
    /// are counted but never grouped. maxHammingDistance is used only by similar_images mode.
    /// Progress reports are anonymous objects with stage, percent and message. Throws when the
    /// folder is missing or protected, and on cancellation.
    /// </summary>
    public Task<DuplicateScanResult> ScanFolderAsync(string rootFolder, long minSizeBytes = 10240, string mode = "exact",
        int maxHammingDistance = 8, List<string>? excludedFolders = null, Action<object>? onProgress = null, CancellationToken ct = default)
    {
        // Passing ct to Task.Run means a token already cancelled before the task starts yields a
        // cancelled task without running the body.
        return Task.Run(() =>
        {
            var sw = Stopwatch.StartNew();

            // Validation runs inside the task, so these exceptions surface when the returned task
            // is awaited, not at the call.
            if (string.IsNullOrWhiteSpace(rootFolder) || !Directory.Exists(rootFolder))
            {
                throw new DirectoryNotFoundException("Selected folder does not exist.");
            }

            // SAFETY GUARD: Never scan Windows system or Program Files directories
            if (!PathGuard.IsSafeForDuplicateScan(rootFolder))
            {
                throw new InvalidOperationException("For Windows safety, scanning C:\\Windows, Program Files, or system folders for duplicates is blocked.");
            }

            // Merges caller exclusions with policy exclusions, drops blank entries, normalizes
            // them and removes case-insensitive duplicates, so IsExcludedByUser compares like with
            // like.
            var normExclusions = (excludedFolders ?? new())
                .Concat(_policy.GetDuplicateExcludedFolders())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(PathGuard.Normalize)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Mode matching is tolerant of case and spacing: " Name_Size " becomes "name_size".
            // Any other value silently falls back to "exact".
            string normalizedMode = (mode ?? "exact").Trim().ToLowerInvariant();
            if (normalizedMode != "exact" && normalizedMode != "name_size" && normalizedMode != "similar_images")
            {
                normalizedMode = "exact";
            }

            onProgress?.Invoke(new { stage = "duplicates", percent = 8, message = "Indexing eligible files (respecting system & user folder exclusions)..." });

            var indexedFiles = new List<FileInfo>();
            var totalScanned = 0;
            var skippedProtected = 0;
            var excludedByUser = 0;
            // An explicit stack gives a depth-first walk without recursion, so very deep trees
            // cannot overflow the call stack.
            var stack = new Stack<string>();
            stack.Push(rootFolder);

            while (stack.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                string current = stack.Pop();

                // Subfolders were already vetted before being pushed, so in practice this check
                // and the next one only reject the root. Each rejected folder increments one
                // counter.
                if (!PathGuard.IsSafeForDuplicateScan(current)) { skippedProtected++; continue; }
                if (IsExcludedByUser(current, normExclusions)) { excludedByUser++; continue; }

                IEnumerable<string> files;
                try
                {
                    // A folder whose listing cannot be opened, for example because access is
                    // denied, is skipped along with its subfolders.
                    files = Directory.EnumerateFiles(current);
                }
                catch
                {
                    continue;
                }

                foreach (var filePath in files)
                {
                    try
                    {
                        var fi = new FileInfo(filePath);
                        // Reparse-point files are skipped before counting, so totalScanned
                        // excludes them. Files too small or of the wrong type are still counted.
                        if ((fi.Attributes & FileAttributes.ReparsePoint) != 0) continue; // no symlinks

                        totalScanned++;
                        // Progress is reported every 1500 files at a fixed 22 percent, because the
                        // total file count is unknown during the walk.
                        if (totalScanned % 1500 == 0)
                            onProgress?.Invoke(new { stage = "duplicates", percent = 22, message = $"Indexed {totalScanned:N0} files..." });

                        if (fi.Length < minSizeBytes) continue;
                        // In similar_images mode only formats System.Drawing can decode are
                        // indexed, so undecodable images never reach the hashing step.
                        if (normalizedMode == "similar_images" && !DecodableImageExts.Contains(fi.Extension)) continue;

                        indexedFiles.Add(fi);
                    }
                    catch { }
                }

                try
                {
                    foreach (var subDir in Directory.EnumerateDirectories(current))
                    {
                        var di = new DirectoryInfo(subDir);
                        // Directory reparse points such as junctions and symlinks are never
                        // followed. This keeps the walk from looping or leaving the root, and
                        // these folders are not counted anywhere.
                        if ((di.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                        if (!PathGuard.IsSafeForDuplicateScan(subDir)) { skippedProtected++; continue; }
                        if (IsExcludedByUser(subDir, normExclusions)) { excludedByUser++; continue; }

                        stack.Push(subDir);
                    }
                }
                catch { }
            }

            // The threshold is clamped to 0..18 bits. With the similarity formula below, 18 bits
            // gives round(46*100/64) = 72 percent, which is the loosest match possible.
            var groups = normalizedMode switch
            {
                "name_size" => RunNameAndSizeMatch(indexedFiles, onProgress),
                "similar_images" => RunSimilarImageDHashMatch(indexedFiles, Math.Clamp(maxHammingDistance, 0, 18), onProgress, ct),
                _ => RunExactThreeStageSha256(indexedFiles, onProgress, ct)
            };

            // Only the 300 groups with the largest potential savings are kept, and only those
            // files enter the removal catalog.
            groups = groups.OrderByDescending(g => g.PotentialSavingsBytes).Take(300).ToList();

            // Catalog tracking for safe single-path validation before remove
            lock (_scanLock)
            {
                _lastDetectionMethod = normalizedMode;
                _lastScannedFiles = new(StringComparer.OrdinalIgnoreCase);
                _lastGroupMembers = new(StringComparer.OrdinalIgnoreCase);
                foreach (var g in groups)
                {
                    var members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var f in g.Files)
                    {
                        var norm = PathGuard.Normalize(f.FullPath);
                        members.Add(norm);
                        _lastScannedFiles[norm] = (g.GroupId, f.SizeBytes, f.LastModifiedUtc, normalizedMode);
                    }
                    _lastGroupMembers[g.GroupId] = members;
                }
            }

            sw.Stop();

            // The final 100 percent report is sent even when no groups are found.
            onProgress?.Invoke(new { stage = "duplicates", percent = 100, message = $"Done — found {groups.Count} group(s) in {sw.Elapsed.TotalSeconds:F1}s." });

            return new DuplicateScanResult
            {
                ScannedRoot = rootFolder,
                DetectionMethod = normalizedMode,
                TotalFilesScanned = totalScanned,
                SkippedProtectedCount = skippedProtected,
                ExcludedByUserCount = excludedByUser,
                DurationMs = sw.ElapsedMilliseconds,
                Groups = groups
            };
        }, ct);
    }

    /// <summary>
    /// Three-stage pipeline: Exact SHA-256 Match.
    /// 1) Filter by identical byte size. 2) Hash first 4KB + last 4KB. 3) Full stream SHA-256 for matches.
    /// </summary>
    private static List<DuplicateGroupInfo> RunExactThreeStageSha256(List<FileInfo> indexedFiles, Action<object>? onProgress, CancellationToken ct)
    {
        // STAGE 1: Group by exact byte size
        var sizeGroups = new Dictionary<long, List<FileInfo>>();
        // Stage 1 buckets files by byte length. Files of different length cannot share content, so
        // a size with only one file needs no hashing at all.
        foreach (var fi in indexedFiles)
        {
            if (!sizeGroups.TryGetValue(fi.Length, out var sameSize))
            {
                sameSize = new();
                sizeGroups[fi.Length] = sameSize;
            }
            sameSize.Add(fi);
        }

        // Flattens all buckets holding at least two files into one list for parallel hashing.
        var partialCandidates = sizeGroups.Where(kv => kv.Value.Count >= 2).SelectMany(kv => kv.Value).ToList();

        // STAGE 2: Fast Partial Hashing (4KB edges)
        onProgress?.Invoke(new { stage = "duplicates", percent = 45, message = $"Stage 2/3: Fast partial hashing {partialCandidates.Count:N0} same-size file(s)..." });

        var partialGroups = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentBag<FileInfo>>(StringComparer.Ordinal);
        // Four workers at most limit concurrent disk reads. Cancellation through ct makes
        // Parallel.ForEach throw OperationCanceledException.
        Parallel.ForEach(partialCandidates, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, fi =>
        {
            string? ph = ComputePartialHash(fi.FullName, fi.Length);
            // A file that cannot be opened or read is dropped silently and never appears in any
            // group.
            if (ph == null) return;
            // Prefixing the length keeps files of different sizes apart even though they share one
            // dictionary. For example, "10000:AB12…" and "20000:AB12…" stay separate.
            string key = $"{fi.Length}:{ph}";
            partialGroups.GetOrAdd(key, _ => new()).Add(fi);
        });

        // STAGE 3: Full Stream SHA-256 Verification for partial collisions
        var fullCandidates = partialGroups.Where(kv => kv.Value.Count >= 2).SelectMany(kv => kv.Value).ToList();
        onProgress?.Invoke(new { stage = "duplicates", percent = 70, message = $"Stage 3/3: Full SHA-256 verifying {fullCandidates.Count:N0} candidate(s)..." });

        var fullGroups = new System.Collections.Concurrent.ConcurrentDictionary<string, System.Collections.Concurrent.ConcurrentBag<FileInfo>>(StringComparer.Ordinal);
        int hashedCount = 0;
        // Stage 3 keys by the full hash alone. Equal SHA-256 digests imply equal content and
        // therefore equal size.
        Parallel.ForEach(fullCandidates, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, fi =>
        {
            string? sha = ComputeFullSha256(fi.FullName);
            if (sha == null) return;
            fullGroups.GetOrAdd(sha, _ => new()).Add(fi);

            int current = Interlocked.Increment(ref hashedCount);
            // Progress goes out every tenth file and on the last one, mapped onto 70..98 percent.
            // For 50 candidates, file 25 gives 70 + round(25*28/50) = 84.
            if (fullCandidates.Count > 0 && (current % 10 == 0 || current == fullCandidates.Count))
            {
                int pct = 70 + (int)Math.Round(current * 28.0 / fullCandidates.Count);
                onProgress?.Invoke(new { stage = "duplicates", percent = pct, message = $"Stage 3/3: SHA-256 verified {current}/{fullCandidates.Count} file(s)..." });
            }
        });

        var groups = new List<DuplicateGroupInfo>();
        int gid = 1;
        // Group numbering follows the concurrent dictionary's enumeration order, so "dup_N" ids
        // are valid only within the scan that produced them.
        foreach (var kv in fullGroups.Where(kv => kv.Value.Count >= 2))
        {
            string sha = kv.Key;
            var files = kv.Value;
            // Entries are sorted oldest-first by last write time, so entries[0], which supplies
            // the category and size, is the oldest copy.
            var entries = files.OrderBy(f => f.LastWriteTimeUtc).Select(f => ToEntry(f, 100)).ToList();

            groups.Add(new DuplicateGroupInfo
            {
                GroupId = $"dup_{gid++}",
                DetectionMethod = "exact",
                MatchLabel = "Exact SHA-256 Match",
                Sha256Short = sha[..12],
                FileCategory = entries[0].FileCategory,
                SimilarityPercent = 100,
                FileSizeBytes = entries[0].SizeBytes,
                Files = entries
            });
        }
        return groups;
    }

    /// <summary>
    /// Identifies duplicate files based solely on identical filename and identical byte size.
    /// </summary>
    private static List<DuplicateGroupInfo> RunNameAndSizeMatch(List<FileInfo> indexedFiles, Action<object>? onProgress)
    {
        onProgress?.Invoke(new { stage = "duplicates", percent = 65, message = $"Matching {indexedFiles.Count:N0} file(s) by filename and exact byte size..." });

        // The key is the lower-cased file name, a bar, then the length. "Photo.JPG" at 2048 bytes
        // becomes "photo.jpg|2048". Content is never read, so same-named files with different
        // bytes still group.
        var grouped = indexedFiles.GroupBy(f => $"{f.Name.ToLowerInvariant()}|{f.Length}", StringComparer.Ordinal)
                                  .Where(g => g.Count() >= 2);

        var groups = new List<DuplicateGroupInfo>();
        int gid = 1;

        foreach (var g in grouped)
        {
            var entries = g.OrderBy(f => f.LastWriteTimeUtc).Select(f => ToEntry(f, 100)).ToList();
            groups.Add(new DuplicateGroupInfo
            {
                GroupId = $"ns_{gid++}",
                DetectionMethod = "name_size",
                MatchLabel = "Same Filename & Size",
                Sha256Short = "Name+Size",
                FileCategory = entries[0].FileCategory,
                SimilarityPercent = 100,
                FileSizeBytes = entries[0].SizeBytes,
                Files = entries
            });
        }
        return groups;
    }

    /// <summary>
    /// Perceptual Visual Similar Images Match using 64-bit Difference Hash (dHash).
    /// 100% offline. Clusters visually similar images and scaled copies regardless of resolution/format.
    /// </summary>
    private static List<DuplicateGroupInfo> RunSimilarImageDHashMatch(List<FileInfo> imageFiles, int maxHammingDistance, Action<object>? onProgress, CancellationToken ct)
    {
        // Only the first 6000 indexed images are fingerprinted, taken in the stack walk's order.
        // Any images beyond that are ignored.
        var targets = imageFiles.Take(6000).ToList();
        onProgress?.Invoke(new { stage = "duplicates", percent = 35, message = $"Computing 64-bit perceptual dHash fingerprints for {targets.Count:N0} image(s)..." });

        var fingerprinted = new System.Collections.Concurrent.ConcurrentBag<(FileInfo Fi, ulong Hash, int W, int H)>();
        int processed = 0;

        Parallel.ForEach(targets, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, fi =>
        {
            var hash = ComputeImageDHash(fi.FullName);
            if (hash.HasValue)
            {
                // Images that fail to decode return null and are left out, but they still count
                // toward the progress numbers.
                fingerprinted.Add((fi, hash.Value.Hash, hash.Value.Width, hash.Value.Height));
            }
            var p = Interlocked.Increment(ref processed);
            // Reports every 25 images and on the last one, mapped onto 35..80 percent. For 1000
            // targets, image 500 gives 35 + round(22.5) = 57.
            if (targets.Count > 0 && (p % 25 == 0 || p == targets.Count))
            {
                int pct = 35 + (int)Math.Round(p * 45.0 / targets.Count);
                onProgress?.Invoke(new { stage = "duplicates", percent = pct, message = $"Fingerprinted {p}/{targets.Count} image(s)..." });
            }
        });

        // Sorting by pixel area, then file size, largest first, makes each cluster's seed the
        // largest image, which sits first in its group's entries.
        var fingerprintedList = fingerprinted.OrderByDescending(x => (long)x.W * x.H).ThenByDescending(x => x.Fi.Length).ToList();
        onProgress?.Invoke(new { stage = "duplicates", percent = 85, message = $"Clustering visually similar images (threshold ≤ {maxHammingDistance} bits)..." });

        var groupedIndices = new bool[fingerprintedList.Count];
        var groups = new List<DuplicateGroupInfo>();
        int gid = 1;

        // Clustering is greedy. Each unclaimed image in sorted order becomes a seed, and later
        // unclaimed images within the threshold of the seed's hash join it. Members are compared
        // only with the seed, never with each other.
        for (int i = 0; i < fingerprintedList.Count; i++)
        {
            // An image already claimed by an earlier, larger seed cannot start or join another
            // cluster, so each image appears in at most one group.
            if (groupedIndices[i]) continue;
            ct.ThrowIfCancellationRequested();

            var current = fingerprintedList[i];
            var cluster = new List<(FileInfo Fi, int W, int H, int Similarity)> { ( current.Fi, current.W, current.H, 100 ) };

            int minSimilarity = 0;

            for (int j = i + 1; j < fingerprintedList.Count; j++)
            {
                if (groupedIndices[j]) continue;
                var candidate = fingerprintedList[j];
                int dist = HammingDistance(current.Hash, candidate.Hash);
                if (dist <= maxHammingDistance)
                {
                    // The candidate is claimed immediately. Because the seed is kept either way,
                    // any claim guarantees the cluster reaches two members.
                    groupedIndices[j] = true;
                    // Similarity is the share of matching bits. A distance of 8 gives 56*100/64 =
                    // 87.5, which Math.Round rounds to even, giving 88. A distance of 0 gives 100.
                    int sim = (int)Math.Round((64 - dist) * 100.0 / 64.0);
                    // Zero acts as an "unset" marker. The clamp to 18 bits keeps every real
                    // similarity at 72 or above, so the first match always replaces it.
                    if (sim < minSimilarity || minSimilarity == 0) minSimilarity = sim; // track minimum similarity in cluster
                    cluster.Add((candidate.Fi, candidate.W, candidate.H, sim));
                }
            }

            // A seed with no matches is simply dropped. The outer index only moves forward, so it
            // is never reconsidered as a member.
            if (cluster.Count >= 2)
            {
                groupedIndices[i] = true;
                var entries = cluster.Select(m => ToEntry(m.Fi, m.Similarity, m.W, m.H)).ToList();

                groups.Add(new DuplicateGroupInfo
                {
                    GroupId = $"sim_{gid++}",
                    DetectionMethod = "similar_images",
                    MatchLabel = minSimilarity == 100 ? "Visually Identical Images (100%)" : $"Visually Similar Images (~{minSimilarity}%+)",
                    Sha256Short = $"dHash:{current.Hash:X16}",
                    FileCategory = "Image",
                    SimilarityPercent = minSimilarity,
                    FileSizeBytes = entries.Max(e => e.SizeBytes),
                    Files = entries
                });
            }
        }

        return groups;
    }

    /// <summary>
    /// High-speed pure-C# 64-bit Difference Hash (dHash).
    /// Downscales image to 9x8 grayscale grid and compares adjacent horizontal pixel intensities.
    /// </summary>
    public static (ulong Hash, int Width, int Height)? ComputeImageDHash(string imagePath)
    {
        try
        {
            // Image.FromFile keeps the file locked until disposal, so the using statement releases
            // it before the next scan or preview.
            using var img = System.Drawing.Image.FromFile(imagePath);
            int wOrig = img.Width;
            int hOrig = img.Height;

            // Nine columns give eight adjacent pairs per row, and eight rows give 8 × 8 = 64
            // comparisons, one per bit of the ulong.
            using var tiny = new System.Drawing.Bitmap(9, 8, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(tiny))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed;
                // Drawing scales the whole image to 9×8 regardless of aspect ratio, so resized
                // copies of one picture produce nearly identical grids.
                g.DrawImage(img, 0, 0, 9, 8);
            }

            ulong hash = 0;
            int bitIndex = 0;
            // Bits fill in row-major order, so bit y*8+x is set when pixel x is brighter than its
            // right neighbour in row y.
            for (int y = 0; y < 8; y++)
            {
                for (int x = 0; x < 8; x++)
                {
                    System.Drawing.Color p1 = tiny.GetPixel(x, y);
                    System.Drawing.Color p2 = tiny.GetPixel(x + 1, y);
                    // Grayscale conversion: integer luma with weights 299/587/114 per mille. Pure
                    // white (255,255,255) gives 255.
                    int i1 = (p1.R * 299 + p1.G * 587 + p1.B * 114) / 1000;
                    int i2 = (p2.R * 299 + p2.G * 587 + p2.B * 114) / 1000;
                    if (i1 > i2) hash |= (1UL << bitIndex);
                    bitIndex++;
                }
            }

            // The original dimensions are returned alongside the hash so similar-image entries can
            // show the resolution of each copy.
            return (hash, wOrig, hOrig);
        }
        catch { return null; }
    }

    /// <summary>
    /// Computes pure-C# 64-bit Hamming distance.
    /// </summary>
    public static int HammingDistance(ulong a, ulong b)
    {
        // XOR leaves a 1 wherever the hashes differ, and PopCount counts those bits. For 0b1011
        // and 0b0010, the XOR is 0b1001, which gives 2.
        return System.Numerics.BitOperations.PopCount(a ^ b);
    }

    /// <summary>
    /// Builds a preview for one file: a scaled JPEG data URL for decodable images, the first 3 KB
    /// as UTF-8 for text types, or metadata only. Throws only when the path is blank or the file is
    /// gone. Later failures fall back to lower preview kinds.
    /// </summary>
    public DuplicateFilePreviewResult GetFilePreview(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath) || !File.Exists(fullPath))
            throw new FileNotFoundException("File no longer exists on disk.");

        var fi = new FileInfo(fullPath);
        var cat = ClassifyFileCategory(fi.Extension);

        if (DecodableImageExts.Contains(fi.Extension))
        {
            try
            {
                using var img = System.Drawing.Image.FromFile(fullPath);
                int w = img.Width, h = img.Height;
                // The image is fitted inside 420×280 without upscaling. A 1920×1080 image gets
                // scale min(420/1920, 280/1080) = 0.21875, giving 420×236. Max(1, …) guards
                // against zero dimensions.
                double scale = Math.Min(1.0, Math.Min(420.0 / Math.Max(1, w), 280.0 / Math.Max(1, h)));
                int tw = Math.Max(1, (int)Math.Round(w * scale));
                int th = Math.Max(1, (int)Math.Round(h * scale));

                using var scaled = new System.Drawing.Bitmap(tw, th, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                using (var g = System.Drawing.Graphics.FromImage(scaled))
                {
                    // The 24-bit target has no alpha channel, so clearing to white first makes
                    // transparent areas of PNG or GIF sources render white rather than black.
                    g.Clear(System.Drawing.Color.White);
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(img, 0, 0, tw, th);
                }

                using var ms = new MemoryStream();
                scaled.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
                // The JPEG bytes are embedded as a data URL, so the caller can display the preview
                // without a second file access.
                string b64 = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());

                return new DuplicateFilePreviewResult
                {
                    FullPath = fi.FullName,
                    FileName = fi.Name,
                    FileCategory = cat,
                    Extension = fi.Extension.ToLowerInvariant(),
                    SizeBytes = fi.Length,
                    LastModifiedUtc = fi.LastWriteTimeUtc,
                    PreviewKind = "image",
                    ImageDataUrl = b64,
                    ImageWidth = w,
                    ImageHeight = h,
                    Note = $"Image preview scaled to {tw}×{th} (original {w}×{h} px)."
                };
            }
            catch (Exception ex)
            {
                // Decode failures still return a result, with the error text in Note, instead of
                // throwing to the caller.
                return new DuplicateFilePreviewResult
                {
                    FullPath = fi.FullName,
                    FileName = fi.Name,
                    FileCategory = cat,
                    Extension = fi.Extension.ToLowerInvariant(),
                    SizeBytes = fi.Length,
                    LastModifiedUtc = fi.LastWriteTimeUtc,
                    PreviewKind = "metadata",
                    Note = "Could not render image preview (" + ex.Message + "). Use Show in Explorer to inspect."
                };
            }
        }

        if (TextPreviewExts.Contains(fi.Extension))
        {
            try
            {
                // FileShare.ReadWrite allows reading a file that another process has open for
                // writing, such as a live log.
                using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                int maxBytes = (int)Math.Min(3072L, fs.Length);
                byte[] buf = new byte[maxBytes];
                // A single Read may return fewer bytes than requested, so only the r bytes
                // actually read are decoded.
                int r = fs.Read(buf, 0, buf.Length);
                string text = System.Text.Encoding.UTF8.GetString(buf, 0, r);
                if (fs.Length > maxBytes) text += "\n\n… (preview truncated at 3 KB)";

                return new DuplicateFilePreviewResult
                {
                    FullPath = fi.FullName,
                    FileName = fi.Name,
                    FileCategory = cat,
                    Extension = fi.Extension.ToLowerInvariant(),
                    SizeBytes = fi.Length,
                    LastModifiedUtc = fi.LastWriteTimeUtc,
                    PreviewKind = "text",
                    TextSnippet = text,
                    Note = "Read-only UTF-8 text preview."
                };
            }
            catch { }
        }

        return new DuplicateFilePreviewResult
        {
            FullPath = fi.FullName,
            FileName = fi.Name,
            FileCategory = cat,
            Extension = fi.Extension.ToLowerInvariant(),
            SizeBytes = fi.Length,
            LastModifiedUtc = fi.LastWriteTimeUtc,
            PreviewKind = "metadata",
            Note = "Binary " + cat.ToLowerInvariant() + " file — click 'Show in Explorer' to open with its native Windows viewer."
        };
    }

    /// <summary>
    /// Moves the selected paths to the Recycle Bin after validating each against the last scan's
    /// catalog and keeping at least one copy of every group. Problems become warnings rather than
    /// exceptions, and a successful removal is written to the action log as reversible.
    /// </summary>
    public async Task<SafetyActionResult> RemoveDuplicatesAsync(List<string> filePaths, bool sendToRecycleBin = true)
    {
        if (filePaths.Count == 0)
        {
            return new SafetyActionResult { Success = false, Message = "No duplicate files selected." };
        }

        // Duplicate removals are routed into the Windows Recycle Bin.
        // General-purpose permanent deletion remains policy-disabled.
        if (!sendToRecycleBin && !_policy.AllowGeneralPermanentDeletion)
        {
            return new SafetyActionResult
            {
                Success = false,
                Message = "General-purpose permanent deletion is disabled in Telsavo to protect your personal files. " +
                          "Duplicate removals are routed safely to the Windows Recycle Bin."
            };
        }

        Dictionary<string, (string GroupId, long Size, DateTime LastMod, string Mode)> catalog;
        Dictionary<string, HashSet<string>> memberCatalog;
        // Copies are taken under the lock, so validation below works on a stable snapshot even if
        // a new scan replaces the fields meanwhile.
        lock (_scanLock)
        {
            catalog = new(_lastScannedFiles, StringComparer.OrdinalIgnoreCase);
            memberCatalog = _lastGroupMembers.ToDictionary(
                kv => kv.Key,
                kv => new HashSet<string>(kv.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase);
        }

        var existingPaths = new List<(string Path, long Size, string GroupId)>();
        var warnings = new List<string>();

        var groupRequestedPaths = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        // Duplicate request paths are collapsed case-insensitively, so one file cannot be counted
        // twice toward a group.
        foreach (var fp in filePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string norm = PathGuard.Normalize(fp);

            // An empty catalog means no scan has produced groups yet, so every requested path is
            // blocked with the same warning.
            if (catalog.Count == 0)
            {
                warnings.Add($"{Path.GetFileName(fp)}: Blocked — run a fresh duplicate scan before removing files.");
                continue;
            }

            if (!catalog.TryGetValue(norm, out var meta))
            {
                warnings.Add($"{Path.GetFileName(fp)}: Blocked — file was not part of the active verified duplicate scan.");
                continue;
            }

            if (!File.Exists(norm))
            {
                warnings.Add($"{Path.GetFileName(norm)}: File was already moved or removed.");
                continue;
            }

            // The path must also pass PathGuard's deletion rules. Its reason text is passed
            // through into the warning.
            var (isAllowed, reason) = PathGuard.ValidateDeletion(norm, true);
            if (!isAllowed)
            {
                warnings.Add($"{Path.GetFileName(norm)}: Blocked by Telsavo Safety Guard ({reason}).");
                continue;
            }

            try
            {
                var current = new FileInfo(norm);
                // A size change or a modification time more than 2 seconds off the scan's value
                // means the content may differ. A file scanned at 12:00:00 and now at 12:00:01.5
                // still passes.
                if (current.Length != meta.Size ||
                    Math.Abs((current.LastWriteTimeUtc - meta.LastMod).TotalSeconds) > 2)
                {
                    warnings.Add($"{current.Name}: Skipped because the file changed on disk after scanning. Rescan to confirm.");
                    continue;
                }

                // Requests are grouped per duplicate group so the last-copy check can look at each
                // group as a whole.
                if (!groupRequestedPaths.TryGetValue(meta.GroupId, out var reqList))
                {
                    reqList = new();
                    groupRequestedPaths[meta.GroupId] = reqList;
                }
                reqList.Add(norm);

                existingPaths.Add((norm, current.Length, meta.GroupId));
            }
            catch (Exception ex)
            {
                warnings.Add($"{Path.GetFileName(norm)}: Could not re-verify file ({ex.Message}).");
            }
        }

        // LAST COPY GUARANTEE LOCK
        var blockedLastCopies = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // For each group, counts members that still exist on disk and were not requested. If none
        // would survive, every requested member of that group is blocked.
        foreach (var kv in groupRequestedPaths)
        {
            string gid = kv.Key;
            var reqFiles = kv.Value;

            if (memberCatalog.TryGetValue(gid, out var currentMembers))
            {
                // Example: group {A, B, C} where C is already gone. Requesting A and B leaves 0,
                // so both are blocked. Requesting only A leaves B, so A is allowed.
                int remainingOnDisk = currentMembers.Where(File.Exists).Count(m => !reqFiles.Contains(m, StringComparer.OrdinalIgnoreCase));

                if (remainingOnDisk < 1)
                {
                    foreach (var m in reqFiles)
                        blockedLastCopies.Add(m);

                    warnings.Add($"Last-Copy Safety Lock (C#): Blocked removing all {reqFiles.Count} copies in group '{gid}'. Keep at least one copy.");
                }
            }
        }
        if (blockedLastCopies.Count > 0)
        {
            existingPaths = existingPaths.Where(x => !blockedLastCopies.Contains(x.Path)).ToList();
        }

        int removed = 0;
        long reclaimed = 0;

        if (existingPaths.Count > 0)
        {
            await Task.Run(() =>
            {
                // Paths go to the Recycle Bin in batches of 150, so 320 paths become calls of 150,
                // 150 and 20. Counts and warnings from each batch accumulate.
                for (int i = 0; i < existingPaths.Count; i += 150)
                {
                    var (movedCount, movedBytes, batchWarnings) = RecycleBinService.DeleteBatchToRecycleBin(
                        existingPaths.Skip(i).Take(150).Select(x => x.Path).ToList(), true);
                    removed += movedCount;
                    reclaimed += movedBytes;
                    if (batchWarnings.Count > 0)
                        warnings.AddRange(batchWarnings);
                }
            });

            // Purge removed paths from the active duplicate scan catalog
            lock (_scanLock)
            {
                // Only paths that are truly gone from disk leave the live catalog. Shrinking the
                // member sets means later last-copy checks count only copies that remain.
                foreach (var meta in existingPaths)
                {
                    if (!File.Exists(meta.Path))
                    {
                        _lastScannedFiles.Remove(meta.Path);
                        if (_lastGroupMembers.TryGetValue(meta.GroupId, out var mem))
                        {
                            mem.Remove(meta.Path);
                        }
                    }
                }
            }
        }

        if (removed > 0)
        {
            // A log entry is written only when at least one file moved.
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "Duplicates",
                ActionType = "RemoveDuplicates",
                Summary = $"Moved {removed} verified duplicate file(s) safely to the Recycle Bin",
                BytesAffected = reclaimed,
                ItemsCount = removed,
                Reversible = true
            });
        }

        // The call counts as successful when something was removed, or when nothing failed.
        // Otherwise the first warning becomes the message.
        return new SafetyActionResult
        {
            Success = removed > 0 || warnings.Count == 0,
            Message = removed > 0
                ? $"Safely moved {removed} verified duplicate file(s) to the Windows Recycle Bin."
                : warnings.FirstOrDefault() ?? "No duplicate files were removed.",
            ItemsAffected = removed,
            BytesReclaimed = reclaimed,
            CanUndo = removed > 0,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Sets are checked in a fixed order and the first hit wins. Extensions must include the dot:
    /// ".JPG" gives "Image", while "jpg" gives "Other".
    /// </summary>
    public static string ClassifyFileCategory(string ext)
    {
        if (string.IsNullOrWhiteSpace(ext)) return "Other";
        if (ImageExts.Contains(ext)) return "Image";
        if (VideoExts.Contains(ext)) return "Video";
        if (AudioExts.Contains(ext)) return "Audio";
        if (DocumentExts.Contains(ext)) return "Document";
        if (ArchiveExts.Contains(ext)) return "Archive";
        return "Other";
    }

    /// <summary>
    /// Width and height are supplied only by the similar-image path. The other matchers leave them
    /// null.
    /// </summary>
    private static DuplicateFileEntry ToEntry(FileInfo f, int similarity, int? width = null, int? height = null)
    {
        return new DuplicateFileEntry
        {
            FullPath = f.FullName,
            FileName = f.Name,
            Directory = f.DirectoryName ?? string.Empty,
            Extension = f.Extension.ToLowerInvariant(),
            FileCategory = ClassifyFileCategory(f.Extension),
            SizeBytes = f.Length,
            LastModifiedUtc = f.LastWriteTimeUtc,
            ImageWidth = width,
            ImageHeight = height,
            SimilarityPercent = similarity
        };
    }

    /// <summary>
    /// A folder is excluded when it equals an exclusion or lies beneath one. With exclusion
    /// "C:\Data", "C:\Data\x" matches but "C:\Data2" does not, thanks to the appended backslash.
    /// </summary>
    private static bool IsExcludedByUser(string folderPath, List<string> normalizedExclusions)
    {
        if (normalizedExclusions.Count == 0) return false;
        string n = PathGuard.Normalize(folderPath);
        foreach (var ex in normalizedExclusions)
        {
            if (n.Equals(ex, StringComparison.OrdinalIgnoreCase) ||
                n.StartsWith(ex + "\\", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a hex SHA-256 of the file's edges, or null on any I/O error. For a 10000-byte file,
    /// bytes 0–4095 and 5904–9999 are hashed. A file of 8192 bytes or less is hashed whole.
    /// </summary>
    private static string? ComputePartialHash(string path, long fileLength)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (fileLength <= PartialChunkSize * 2)
            {
                byte[] buf = new byte[fileLength];
                int read = fs.Read(buf, 0, buf.Length);
                return Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, read)));
            }

            byte[] partial = new byte[PartialChunkSize * 2];
            int r1 = fs.Read(partial, 0, PartialChunkSize);
            // Seeking relative to the end reads exactly the final 4096 bytes. These never overlap
            // the first chunk, because this branch runs only when the file exceeds 8192 bytes.
            fs.Seek(-PartialChunkSize, SeekOrigin.End);
            int r2 = fs.Read(partial, PartialChunkSize, PartialChunkSize);
            return Convert.ToHexString(SHA256.HashData(partial.AsSpan(0, r1 + r2)));
        }
        catch { return null; }
    }

    /// <summary>
    /// Hashes the whole file through a 64 KB buffered stream and returns uppercase hex. Returns
    /// null on failure, which removes the file from stage-3 grouping.
    /// </summary>
    private static string? ComputeFullSha256(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536);
            using var sha = SHA256.Create();
            return Convert.ToHexString(sha.ComputeHash(fs));
        }
        catch { return null; }
    }
}
