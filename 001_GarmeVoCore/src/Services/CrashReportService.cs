namespace GarmeVo.Core.Services;

/// <summary>One stored crash report.</summary>
public sealed class CrashReport
{
    /// <summary>
    /// Starts at 1 for every newly built report; a deserialized report keeps whatever value was
    /// stored.
    /// </summary>
    public int Schema { get; set; } = 1;
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public string AppVersion { get; set; } = string.Empty;
    public string WindowsVersion { get; set; } = string.Empty;
    public string Architecture { get; set; } = string.Empty;
    public bool Fatal { get; set; }
    /// <summary>Exception type name (e.g. "InvalidOperationException").</summary>
    public string ExceptionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

/// <summary>An in-app report list entry; never carries the stack trace body.</summary>
public sealed class CrashReportSummary
{
    /// <summary>
    /// Carries the identifying fields of CrashReport plus a size, but no StackTrace, Route or
    /// Source.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; }
    public bool Fatal { get; set; }
    public string ExceptionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
}

/// <summary>A prefilled crash-report email.</summary>
public sealed class CrashEmailPreview
{
    public string To { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string Body { get; set; } = string.Empty;
    public bool Truncated { get; set; }
}

/// <summary>Outcome of reporting a script error.</summary>
public sealed class JsErrorResult
{
    public bool Recorded { get; set; }
    /// <summary>
    /// Nullable, unlike Reason, which defaults to an empty string.
    /// </summary>
    public string? Id { get; set; }
    public string Reason { get; set; } = string.Empty;
}
