namespace GarmeVo.Core.Models;

/// <summary>
/// Size map of one folder: its top-level items and the largest files found beneath it.
/// </summary>
public sealed class StorageMapResult
{
    public string ScannedRoot { get; set; } = string.Empty;
    public long TotalBytesMeasured { get; set; }
    public List<StorageMapNode> TopItems { get; set; } = new();
    public List<LargeFileInfo> LargestFiles { get; set; } = new();
}

/// <summary>
/// A top-level file or folder in the storage map.
/// </summary>
public sealed class StorageMapNode
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public bool IsDirectory { get; set; }
    public int FileCount { get; set; }
    public double PercentOfParent { get; set; }
}

/// <summary>
/// One of the largest files found by the storage map.
/// </summary>
public sealed class LargeFileInfo
{
    public string FullPath { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string Directory { get; set; } = string.Empty;
    public string Extension { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime LastModifiedUtc { get; set; }
}
