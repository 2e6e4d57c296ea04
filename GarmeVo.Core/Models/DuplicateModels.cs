namespace GarmeVo.Core.Models;

/// <summary>
/// Result of a duplicate scan of one folder. The totals are computed from <see cref="Groups"/>.
/// </summary>
public sealed class DuplicateScanResult
{
    public string ScannedRoot { get; set; } = string.Empty;
    /// <summary>"exact", "name_size" or "similar_images".</summary>
    public string DetectionMethod { get; set; } = string.Empty;
    public int TotalFilesScanned { get; set; }
    public int SkippedProtectedCount { get; set; }
    public int ExcludedByUserCount { get; set; }
    public long DurationMs { get; set; }
    public List<DuplicateGroupInfo> Groups { get; set; } = new();

    public int TotalDuplicateGroups => Groups.Count;
    /// <summary>Every file that belongs to a duplicate group, the copy that would be kept included.</summary>
    public int TotalDuplicateFiles => Groups.Sum(g => g.Files.Count);
    /// <summary>Sum of the groups' <see cref="DuplicateGroupInfo.PotentialSavingsBytes"/>.</summary>
    public long TotalReclaimableBytes => Groups.Sum(g => g.PotentialSavingsBytes);
}

/// <summary>
/// A set of files that match each other by content, by name and size, or visually.
/// </summary>
public sealed class DuplicateGroupInfo
{
    /// <summary>"dup_N", "ns_N" or "sim_N"; only meaningful for the latest scan.</summary>
    public string GroupId { get; set; } = string.Empty;
    public string DetectionMethod { get; set; } = string.Empty;
    public string MatchLabel { get; set; } = string.Empty;
    public string Sha256Short { get; set; } = string.Empty;
    public string FileCategory { get; set; } = string.Empty;
    public int SimilarityPercent { get; set; }
    public long FileSizeBytes { get; set; }
    public List<DuplicateFileEntry> Files { get; set; } = new();

    /// <summary>
    /// Bytes freed by keeping only the largest file of the group: the sum of all sizes minus the
    /// largest one. For identical copies this is (count - 1) × size.
    /// </summary>
    public long PotentialSavingsBytes => Files.Count < 2 ? 0 : Files.Sum(f => f.SizeBytes) - Files.Max(f => f.SizeBytes);
}

/// <summary>
/// One file in a duplicate group.
/// </summary>
public sealed class DuplicateFileEntry
{
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Directory { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public string FileCategory { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    /// <summary>Set only in similar-image mode.</summary>
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public int SimilarityPercent { get; set; }
}

/// <summary>
/// A read-only preview of one file: a scaled image, a text snippet or metadata only.
/// </summary>
public sealed class DuplicateFilePreviewResult
{
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string FileCategory { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModifiedUtc { get; set; }
    /// <summary>"image", "text" or "metadata".</summary>
    public string PreviewKind { get; set; } = string.Empty;
    public string? ImageDataUrl { get; set; }
    public int? ImageWidth { get; set; }
    public int? ImageHeight { get; set; }
    public string? TextSnippet { get; set; }
    public string Note { get; set; } = string.Empty;
}
