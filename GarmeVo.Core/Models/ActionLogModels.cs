namespace GarmeVo.Core.Models;

/// <summary>
/// One entry of the local action history, stored newest first as camelCase JSON.
/// </summary>
public sealed class ActionLogEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime TimestampUtc { get; set; } = DateTime.UtcNow;
    public string Category { get; set; } = string.Empty;
    public string ActionType { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public long BytesAffected { get; set; }
    public int ItemsCount { get; set; }
    public bool Reversible { get; set; }
    /// <summary>What an undo needs, such as a backup path; null when there is none.</summary>
    public string? UndoData { get; set; }
    public List<string>? Details { get; set; }
}

/// <summary>
/// Outcome of a maintenance action, as returned to the page and the elevated helper.
/// </summary>
public sealed class SafetyActionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int ItemsAffected { get; set; }
    public long BytesReclaimed { get; set; }
    public bool CanUndo { get; set; }
    public List<string> Warnings { get; set; } = new();
    /// <summary>True when the action needs Administrator rights that were not granted.</summary>
    public bool RequiresElevation { get; set; }
    /// <summary>A path or helper payload that identifies what was written, if anything.</summary>
    public string? UndoId { get; set; }
}

/// <summary>
/// A backup file or folder found in the local backup directory.
/// </summary>
public sealed class BackupArtifactInfo
{
    public string Name { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public long SizeBytes { get; set; }
    public bool IsDirectory { get; set; }
}
