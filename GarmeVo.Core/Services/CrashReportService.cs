using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarmeVo.Core.Ai;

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
    /// <summary>Full exception type name (e.g. "System.InvalidOperationException"), or "JavaScriptError".</summary>
    public string ExceptionType { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}

/// <summary>
/// An in-app report list entry; never carries the stack trace body. Carries the identifying
/// fields of CrashReport plus a size, but no StackTrace, Route or Source.
/// </summary>
public sealed class CrashReportSummary
{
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

/// <summary>
/// Local crash/exception reports so support can ask users to send one, with three hard privacy rules:
///
/// 1. Nothing is ever sent automatically — no network code exists here. Even inside the app the user is handed a
///    prepared e-mail to send themselves (<see cref="CrashEmailPreview"/>).
/// 2. Everything is redacted first with the SAME <see cref="AiRedactor"/> the AI layer uses, against the same
///    <see cref="AiRedactionContext"/> (MAC, serial, hardware IDs, email, username, phone, Windows-SID, tokens, user
///    profile path, raw machine name, secret-bearing URLs …).
/// 3. Reports carry the exception type, the redacted message and details, the script source as a bare file name,
///    the route and the Telsavo / Windows versions.
///
/// The folder is passed in, so the storage-wipe path can find it (<see cref="Folder"/>, <see cref="ILocalDataContributor"/>).
/// Only the newest <see cref="MaxReports"/> reports (≤200 KB each) are kept; they can be listed, read and deleted
/// all at once.
///
/// The e-mail is a <c>mailto:</c> to a FIXED recipient with the report in the subject and body, with the total kept
/// under safe mail-handler limits by truncating the end of the details.
/// Sending still takes one click in the mail client (Windows has no public API to send mail for you without an SMTP
/// server, which would need a server to store credentials — no). The mailto must always name the fixed
/// <see cref="SupportEmail"/>: <see cref="BuildMailtoUri"/> is the sole mailto builder and
/// <see cref="IsFixedRecipientMailto"/> guards against any other target.
/// </summary>
public sealed partial class CrashReportService : ILocalDataContributor
{
    /// <summary>The fixed support address. The mail client only ever opens this recipient — never user-editable,
    /// never from a report, never from a rule or a URL.</summary>
    public const string SupportEmail = "support@crash-reports.example";

    public const int MaxReports = 20;
    public const int MaxReportBytes = 200 * 1024;

    /// <summary>Longest acceptable whole mailto URI ("https://stackoverflow.com/questions/812925" — the practical floor
    /// of default clients). Kept far below it so pre-filled content survives every common mail handler; reports are
    /// truncated to fit and the in-app preview says when that happened.</summary>
    public const int MaxMailtoLength = 1900;

    /// <summary>JavaScript errors auto-report at most this many times per window …</summary>
    public const int JsMaxPerWindow = 3;

    /// <summary>… and per app session (so one broken screen can't bury every log; duplicates are ignored on top).</summary>
    public const int JsMaxPerSession = 10;

    // Bounds on persisted/previewed free text.
    private const int MaxMessageChars = 2000;
    private const int MaxStackChars = 60000;

    public static readonly TimeSpan JsWindow = TimeSpan.FromSeconds(60);

    // Crash prompts on launch only look back this far.
    private static readonly TimeSpan PromptMaxAge = TimeSpan.FromDays(14);

    private const string FolderName = "crash-reports";
    private const string PromptStateFile = "prompt-state.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly object _lock = new();
    private readonly string _folder;
    private readonly string _appVersion;
    private readonly AiRedactionContext _redaction;
    private readonly Func<DateTime> _utcNow;
    private readonly DateTime _sessionStartUtc;
    private readonly HashSet<string> _jsSignatures = new(StringComparer.Ordinal);
    private readonly Queue<DateTime> _jsRecent = new();
    private readonly Queue<DateTime> _uiRecent = new();
    private int _jsSessionCount;
    private string _route = string.Empty;

    public CrashReportService(string dataDirectory, string appVersion,
        AiRedactionContext? redaction = null, Func<DateTime>? utcNow = null)
    {
        _folder = Path.Combine(dataDirectory, FolderName);
        // A blank version is stored as "unknown".
        _appVersion = string.IsNullOrWhiteSpace(appVersion) ? "unknown" : appVersion.Trim();
        _redaction = redaction ?? AiRedactionContext.Current;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Captured once and used to tell reports from this launch apart from earlier ones.
        _sessionStartUtc = _utcNow();
    }

    /// <summary>Absolute path of the reports folder.</summary>
    public string Folder => _folder;

    // ---- Route -------------------------------------------------------------------

    /// <summary>Screen ids are lowercase ASCII like "cpu-temps" / "cpu-power" — anything else is rejected, so a
    /// URL path or file path can never ride along.</summary>
    [GeneratedRegex(@"^[a-z][a-z0-9._\-]{0,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex RouteRegex();

    /// <summary>Keeps only a well-formed screen id; "" otherwise (never a URL or path).</summary>
    public static string SanitizeRoute(string? route)
    {
        var v = (route ?? string.Empty).Trim();
        // Must start with a lowercase letter and be at most 32 chars. "Cpu" and "/settings" both
        // give "".
        return RouteRegex().IsMatch(v) ? v : string.Empty;
    }

    /// <summary>Records the screen the user is on. Invalid → ignored.</summary>
    public void NoteRoute(string? route)
    {
        var r = SanitizeRoute(route);
        // An invalid route leaves the previous route in place rather than clearing it.
        if (r.Length > 0)
        {
            lock (_lock) _route = r;
        }
    }

    public string CurrentRoute
    {
        get { lock (_lock) return _route; }
    }

    // ---- .NET / WPF reporting ----------------------------------------------------

    /// <summary>
    /// Whether the app may survive the exception: not once UI exceptions keep coming back (3+ in 10 s), and never
    /// for a corruption-class exception anywhere in the inner-exception chain.
    /// </summary>
    public static bool ShouldKeepAlive(Exception ex, int recentUiErrorCount)
    {
        if (recentUiErrorCount >= 3)
        {
            return false;
        }
        // The whole chain is walked, so a wrapped corruption-class exception still ends the app. A
        // failed type initializer leaves that type unusable for the rest of the process.
        for (var cur = ex; cur != null; cur = cur.InnerException)
        {
            if (cur is OutOfMemoryException or InsufficientExecutionStackException or AccessViolationException
                or InvalidProgramException or BadImageFormatException or TypeInitializationException
                or System.Runtime.InteropServices.SEHException)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Counts a UI exception and returns how many landed in the last 10 seconds (feeds <see cref="ShouldKeepAlive"/>).</summary>
    public int RegisterUiError()
    {
        lock (_lock)
        {
            var now = _utcNow();
            _uiRecent.Enqueue(now);
            // The count includes the current error. The third UI error within 10 s returns 3, and
            // ShouldKeepAlive then refuses.
            while (_uiRecent.Count > 0 && now - _uiRecent.Peek() > TimeSpan.FromSeconds(10))
            {
                _uiRecent.Dequeue();
            }
            return _uiRecent.Count;
        }
    }

    /// <summary>Records a .NET / WPF exception report. <paramref name="kind"/> names the source: "ui", "domain" or "task".</summary>
    public CrashReport? RecordException(Exception? ex, string kind, bool fatal)
    {
        // Called from exception handlers, so any failure here returns null instead of throwing a
        // second exception.
        try
        {
            if (ex == null)
            {
                return null;
            }
            var report = new CrashReport
            {
                Kind = kind,
                Fatal = fatal,
                ExceptionType = ex.GetType().FullName ?? ex.GetType().Name,
                Message = ex.Message ?? string.Empty,
                StackTrace = ex.ToString(),
            };
            return Save(report);
        }
        catch
        {
            return null;
        }
    }

    // ---- JavaScript reporting ----------------------------------------------------

    /// <summary>Records a JavaScript error reported by the embedded renderer.
    /// Throttled to 3/min + 10/session and de-duplicated by (message, source, line): an error in a hot path can fire
    /// hundreds of times a second and must not drown out real reports.</summary>
    public JsErrorResult ReportJsError(string? message, string? source, int line, int column, string? stack, string? route)
    {
        var msg = (message ?? string.Empty).Trim();
        if (msg.Length == 0 && string.IsNullOrWhiteSpace(stack))
        {
            return new JsErrorResult { Reason = "empty" };
        }
        var src = SanitizeScriptSource(source);
        // Column is not part of the key, and only the first 300 chars of the message count. Two
        // errors that differ only by column, or after char 300, are treated as one.
        var signature = $"{Truncate(msg, 300)}|{src}|{line}";
        lock (_lock)
        {
            // A signature is remembered only once the error is recorded. An error rejected by the
            // throttle can therefore still be recorded later, once the window frees up.
            if (_jsSignatures.Contains(signature))
            {
                return new JsErrorResult { Reason = "duplicate" };
            }
            var now = _utcNow();
            // Entries older than JsWindow leave the window; one exactly 60 s old still counts.
            // Example: errors recorded at t=0, 10 and 20 s throttle a 4th at t=30. At t=61 the t=0
            // entry drops, so one more is allowed.
            while (_jsRecent.Count > 0 && now - _jsRecent.Peek() > JsWindow)
            {
                _jsRecent.Dequeue();
            }
            if (_jsSessionCount >= JsMaxPerSession || _jsRecent.Count >= JsMaxPerWindow)
            {
                return new JsErrorResult { Reason = "throttled" };
            }
            if (_jsSignatures.Count < 500)
            {
                _jsSignatures.Add(signature);
            }
            // The window and session counters advance before Save, so a report whose save fails
            // still uses up quota.
            _jsRecent.Enqueue(now);
            _jsSessionCount++;
        }
        // The route is noted before Save, so the report picks it up through CurrentRoute.
        if (!string.IsNullOrWhiteSpace(route))
        {
            NoteRoute(route);
        }
        var report = Save(new CrashReport
        {
            Kind = "js",
            Fatal = false,
            ExceptionType = "JavaScriptError",
            Message = msg,
            StackTrace = stack ?? string.Empty,
            Source = src.Length == 0 ? string.Empty : $"{src}:{Math.Max(0, line)}:{Math.Max(0, column)}",
        });
        return report != null ? new JsErrorResult { Recorded = true, Reason = "recorded", Id = report.Id }
                              : new JsErrorResult { Reason = "failed" };
    }

    /// <summary>Report source shown to the user: the path of an http(s) URL or a bare file name —
    /// never an OS path or absolute URL.</summary>
    public static string SanitizeScriptSource(string? source)
    {
        var v = (source ?? string.Empty).Trim();
        if (v.Length == 0)
        {
            return string.Empty;
        }
        if (Uri.TryCreate(v, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
        {
            v = uri.AbsolutePath.TrimStart('/'); // drops host + query + fragment
        }
        else if (v.Contains(':') || v.Contains('\\'))
        {
            v = Path.GetFileName(v.Replace('\\', '/'));
        }
        // Spaces are stripped too, so "my file.js" becomes "myfile.js".
        v = Regex.Replace(v, @"[^A-Za-z0-9._/\-]", ""); // keep only file-name-safe characters
        return Truncate(v, 120);
    }

    // ---- Persistence -------------------------------------------------------------

    private CrashReport? Save(CrashReport report)
    {
        try
        {
            var now = _utcNow();
            report.CreatedUtc = now;
            report.AppVersion = _appVersion;
            report.WindowsVersion = SafeWindowsVersion();
            report.Architecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString();
            // A route already set on the report wins; otherwise the current screen is used.
            if (string.IsNullOrEmpty(report.Route))
            {
                report.Route = CurrentRoute;
            }
            // Runs before the lock and before serialising, so only redacted text ever reaches
            // disk.
            Redact(report);

            lock (_lock)
            {
                // The id is chosen and the file written under one lock. NewId only checks
                // File.Exists, so two saves in the same millisecond get distinct ids only because
                // of this.
                Directory.CreateDirectory(_folder);
                report.Id = NewId(now);
                var json = SerializeWithinLimit(report);
                var path = Path.Combine(_folder, report.Id + ".json");
                // Writing to .tmp and then moving means readers never see half-written JSON. The
                // "crash-*.json" pattern does not match ".json.tmp", so listing skips leftovers.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, json, Encoding.UTF8);
                File.Move(tmp, path, overwrite: true);
                // Prune runs after the write, so the folder holds at most MaxReports reports
                // counting the new one.
                PruneLocked();
            }
            return report;
        }
        catch
        {
            return null;
        }
    }

    private void Redact(CrashReport r)
    {
        // Truncate after redacting, so the redactor sees the whole text and never gets a half-cut
        // secret at the boundary. Truncate can return max+1 chars because it appends "…".
        r.Message = Truncate(AiRedactor.Redact(r.Message, _redaction), MaxMessageChars);
        r.StackTrace = Truncate(AiRedactor.Redact(r.StackTrace, _redaction), MaxStackChars);
        r.ExceptionType = Truncate(AiRedactor.Redact(r.ExceptionType, _redaction), 200);
        r.Source = AiRedactor.Redact(r.Source, _redaction);
        // The route is re-sanitised rather than redacted, since its pattern already rules out free
        // text.
        r.Route = SanitizeRoute(r.Route);
    }

    private static string SerializeWithinLimit(CrashReport report)
    {
        var json = JsonSerializer.Serialize(report, JsonOptions);
        while (Encoding.UTF8.GetByteCount(json) > MaxReportBytes && report.StackTrace.Length > 0)
        {
            // Each pass halves the details: 60000 chars, then 30000, then 15000, and so on.
            var keep = Math.Max(0, report.StackTrace.Length / 2);
            report.StackTrace = report.StackTrace[..keep] + (keep > 0 ? "\n[…shortened]" : string.Empty);
            // At zero the marker is left off, so the length reaches 0 and the loop condition ends.
            if (keep == 0)
            {
                report.StackTrace = string.Empty;
            }
            json = JsonSerializer.Serialize(report, JsonOptions);
        }
        // Reached only when the report is still too large with no details at all. The message is
        // then cut to 500 chars.
        if (Encoding.UTF8.GetByteCount(json) > MaxReportBytes)
        {
            report.Message = Truncate(report.Message, 500);
            json = JsonSerializer.Serialize(report, JsonOptions);
        }
        return json;
    }

    /// <summary>Sortable, collision-safe id: "crash-yyyyMMdd-HHmmss-fff" + optional "-XXXX".</summary>
    private string NewId(DateTime now)
    {
        var baseId = $"crash-{now:yyyyMMdd-HHmmss-fff}";
        var id = baseId;
        var n = 1;
        while (File.Exists(Path.Combine(_folder, id + ".json")))
        {
            // The suffix starts at "-0001" and uses lowercase hex, the form IdRegex accepts.
            id = $"{baseId}-{n++:x4}";
        }
        return id;
    }

    private void PruneLocked()
    {
        try
        {
            // Ordinal name order equals creation order because the timestamp is fixed-width. A
            // suffixed id sorts after its base id, which it also follows in time.
            var files = Directory.GetFiles(_folder, "crash-*.json")
                .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal)
                .ToList();
            foreach (var extra in files.Skip(MaxReports))
            {
                try { File.Delete(extra); } catch { }
            }
        }
        catch { }
    }

    private static string SafeWindowsVersion()
    {
        try { return Environment.OSVersion.Version.ToString(); } catch { return "unknown"; }
    }

    // ---- Listing / reading -------------------------------------------------------

    /// <summary>Our ids only (checked before an id joins a filename).</summary>
    [GeneratedRegex(@"^crash-\d{8}-\d{6}-\d{3}(-[0-9a-f]{4})?$", RegexOptions.CultureInvariant)]
    private static partial Regex IdRegex();

    public static bool IsValidId(string? id) => !string.IsNullOrWhiteSpace(id) && IdRegex().IsMatch(id);

    /// <summary>Reports newest first.</summary>
    public List<CrashReportSummary> List()
    {
        var list = new List<CrashReportSummary>();
        lock (_lock)
        {
            if (!Directory.Exists(_folder))
            {
                return list;
            }
            foreach (var file in Directory.GetFiles(_folder, "crash-*.json")
                         .OrderByDescending(f => Path.GetFileName(f), StringComparer.Ordinal))
            {
                var r = ReadFile(file);
                if (r == null)
                {
                    continue;
                }
                long size = 0;
                try { size = new FileInfo(file).Length; } catch { }
                list.Add(new CrashReportSummary
                {
                    Id = r.Id,
                    CreatedUtc = r.CreatedUtc,
                    Kind = r.Kind,
                    Fatal = r.Fatal,
                    ExceptionType = r.ExceptionType,
                    Message = Truncate(r.Message, 200),
                    AppVersion = r.AppVersion,
                    SizeBytes = size,
                });
            }
        }
        return list;
    }

    /// <summary>The full report, or null (unknown / invalid id / unreadable). Path traversal is impossible:
    /// the id must match <see cref="IdRegex"/> before it joins a filename.</summary>
    public CrashReport? Get(string? id)
    {
        if (!IsValidId(id))
        {
            return null;
        }
        lock (_lock)
        {
            var path = Path.Combine(_folder, id + ".json");
            return File.Exists(path) ? ReadFile(path) : null;
        }
    }

    private static CrashReport? ReadFile(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Anything over 400 KB is rejected without being read.
            if (fi.Length > MaxReportBytes * 2) // a file this large is not one of ours
            {
                return null;
            }
            var json = File.ReadAllText(path);
            var report = JsonSerializer.Deserialize<CrashReport>(json, JsonOptions);
            if (report == null)
            {
                return null;
            }
            // The id comes from the file name rather than the JSON, so it always names the file
            // that Get and DeleteAll act on.
            report.Id = Path.GetFileNameWithoutExtension(path);
            return report;
        }
        catch
        {
            return null;
        }
    }

    // ---- Deletion ----------------------------------------------------------------

    /// <summary>Deletes all reports and the prompt bookkeeping, then the folder if it is empty. Returns (deleted, skipped).</summary>
    public (int deleted, int skipped) DeleteAll()
    {
        var deleted = 0;
        var skipped = 0;
        lock (_lock)
        {
            if (!Directory.Exists(_folder))
            {
                return (0, 0);
            }
            // The trailing "*" also removes leftover ".json.tmp" files. The prompt state is
            // deleted too, so its high-water mark resets.
            var files = Directory.GetFiles(_folder, "crash-*.json*").Append(Path.Combine(_folder, PromptStateFile));
            foreach (var file in files)
            {
                try
                {
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                        // Only report files count as deleted. Temp files and the prompt state do
                        // not.
                        if (file.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                            && !file.EndsWith(PromptStateFile, StringComparison.OrdinalIgnoreCase))
                        {
                            deleted++;
                        }
                    }
                }
                catch
                {
                    skipped++;
                }
            }
            try
            {
                // The folder is removed only when empty, so files that could not be deleted, or
                // that belong to something else, keep it in place.
                if (!Directory.EnumerateFileSystemEntries(_folder).Any())
                {
                    Directory.Delete(_folder);
                }
            }
            catch { }
        }
        return (deleted, skipped);
    }

    // ---- Launch prompt bookkeeping ----------------------------------------------

    private sealed class PromptState
    {
        public DateTime HandledUpToUtc { get; set; }
    }

    /// <summary>
    /// The fatal report the launch prompt should ask about, if any: one that really happened and was not already
    /// decided. "Already decided" = seen before (created ≤ the high-water mark set by <see cref="DismissPrompt"/>) OR
    /// created during THIS session (a report written on a previous launch therefore still prompts on the next one).
    /// null when opt-in is off or there is nothing recent.
    /// </summary>
    public CrashReportSummary? GetPendingPrompt(bool optedIn)
    {
        if (!optedIn)
        {
            return null;
        }
        var handled = LoadPromptState().HandledUpToUtc;
        var now = _utcNow();
        // List is newest first, so this picks the newest fatal report that qualifies. The strict
        // "<" on session start excludes reports made in this session. Example: session starts at
        // 10:00, a crash was saved at 09:58 on the last launch, nothing is handled yet, so it
        // prompts.
        return List().FirstOrDefault(r =>
            r.Fatal
            && r.CreatedUtc < _sessionStartUtc
            && r.CreatedUtc > handled
            && now - r.CreatedUtc <= PromptMaxAge);
    }

    /// <summary>Marks a report decided so the next launch does not ask again.</summary>
    public void DismissPrompt(string? id)
    {
        // An unknown or invalid id falls back to the session start, which marks every earlier
        // report as handled.
        var created = Get(id)?.CreatedUtc ?? _sessionStartUtc;
        lock (_lock)
        {
            try
            {
                var state = LoadPromptState();
                // The high-water mark only moves forward, so dismissing an older report never
                // re-opens a newer one already decided.
                if (created > state.HandledUpToUtc)
                {
                    state.HandledUpToUtc = created;
                }
                Directory.CreateDirectory(_folder);
                File.WriteAllText(Path.Combine(_folder, PromptStateFile), JsonSerializer.Serialize(state, JsonOptions));
            }
            catch { }
        }
    }

    private PromptState LoadPromptState()
    {
        try
        {
            var path = Path.Combine(_folder, PromptStateFile);
            if (File.Exists(path))
            {
                return JsonSerializer.Deserialize<PromptState>(File.ReadAllText(path), JsonOptions) ?? new PromptState();
            }
        }
        catch { }
        return new PromptState();
    }

    // ---- Email -------------------------------------------------------------------

    public static string BuildSubject(CrashReport r) => $"Telsavo crash report {r.AppVersion} ({r.Id})";

    /// <summary>Full (untruncated) body; the caller gets the truncated version from
    /// <see cref="BuildEmail"/>.</summary>
    private static string BuildFullBody(CrashReport r)
    {
        var sb = new StringBuilder();
        sb.AppendLine("What were you doing when it happened? (optional):");
        sb.AppendLine();
        sb.AppendLine("--- Anonymised Telsavo crash report ---");
        sb.AppendLine($"Report: {r.Id}");
        sb.AppendLine($"Time (UTC): {r.CreatedUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Telsavo: {r.AppVersion}");
        sb.AppendLine($"Windows: {r.WindowsVersion} {r.Architecture}");
        sb.AppendLine($"Kind: {r.Kind}{(r.Fatal ? " (Telsavo closed)" : string.Empty)}");
        if (!string.IsNullOrEmpty(r.Route))
        {
            sb.AppendLine($"Screen: {r.Route}");
        }
        if (!string.IsNullOrEmpty(r.Source))
        {
            sb.AppendLine($"Script: {r.Source}");
        }
        sb.AppendLine($"Error: {r.ExceptionType}");
        sb.AppendLine($"Message: {r.Message}");
        sb.AppendLine();
        sb.AppendLine("Details:");
        sb.Append(r.StackTrace);
        // Normalised to "\n" here because ComposeMailto turns every "\n" into "\r\n". Without
        // this, an exception text that already holds "\r\n" would be encoded as "\r\r\n".
        return sb.ToString().Replace("\r\n", "\n");
    }

    /// <summary>The prepared e-mail. Total URI bounded by <see cref="MaxMailtoLength"/> using an exact,
    /// percent-encoding-aware fit (percent-encoding inflates the body; a character guess would not fit), dropping the
    /// end of the body and explaining it. Always the fixed recipient.</summary>
    public static CrashEmailPreview BuildEmail(CrashReport r)
    {
        var subject = BuildSubject(r);
        var body = BuildFullBody(r);
        // Fast path: the whole body fits, so no truncation note is added.
        if (ComposeMailto(subject, body).Length <= MaxMailtoLength)
        {
            return new CrashEmailPreview { To = SupportEmail, Subject = subject, Body = body };
        }

        // Binary-search how much of the body fits once the truncation note is added (monotone in kept length).
        var lo = 0;
        var hi = body.Length;
        while (lo < hi)
        {
            // Rounding the midpoint up is what lets the loop end. With lo=4 and hi=5, mid is 5;
            // rounding down would give mid=4, so a passing test would set lo=4 again and loop
            // forever. Every prefix length that lo moves to has been checked to fit together with
            // the note.
            var mid = (lo + hi + 1) / 2;
            if (ComposeMailto(subject, body[..mid] + TruncationNote).Length <= MaxMailtoLength)
            {
                lo = mid;
            }
            else
            {
                hi = mid - 1;
            }
        }
        var kept = body[..lo];
        // Dropping one more char can only shorten the encoded URI, so the fit found above still
        // holds.
        if (kept.Length > 0 && char.IsHighSurrogate(kept[^1]))
        {
            kept = kept[..^1]; // don't split a surrogate pair
        }
        return new CrashEmailPreview
        {
            To = SupportEmail,
            Subject = subject,
            Body = kept + TruncationNote,
            Truncated = true,
        };
    }

    private const string TruncationNote =
        "\n\n[…shortened to fit an e-mail. The full report stays on your PC: Settings → Preferences → Crash reports.]";

    /// <summary>The mailto URI to the fixed recipient. Sole builder — always names <see cref="SupportEmail"/>.</summary>
    public static string BuildMailtoUri(CrashReport r)
    {
        var e = BuildEmail(r);
        return ComposeMailto(e.Subject, e.Body);
    }

    /// <summary>"mailto:" + percent-encoded fixed address, before any supported field. Guards compare
    /// start-of-string against this, so no request can ever retarget the recipient.</summary>
    public static string MailtoPrefix => "mailto:" + Uri.EscapeDataString(SupportEmail) + "?";

    /// <summary>CRLF everywhere (RFC 6068 / mail-client convention; mail apps render CRLF fine). UTF-8 percent-encoded
    /// with <see cref="Uri.EscapeDataString(string)"/>, applied only to already-redacted text.</summary>
    private static string ComposeMailto(string subject, string body) =>
        MailtoPrefix +
        "subject=" + Uri.EscapeDataString(subject) +
        "&body=" + Uri.EscapeDataString(body.Replace("\n", "\r\n"));

    /// <summary>True for a mailto aimed at exactly <see cref="SupportEmail"/>, ≤ <see cref="MaxMailtoLength"/>, with
    /// only subject/body fields (no newlines/controls).</summary>
    public static bool IsFixedRecipientMailto(string? uri)
    {
        if (string.IsNullOrEmpty(uri) || uri.Length > MaxMailtoLength)
        {
            return false;
        }
        // The prefix includes the '?', so anything appended to the address before the query fails
        // the match.
        if (!uri.StartsWith(MailtoPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        // EscapeDataString output never contains whitespace or control chars, so any raw one means
        // the URI was not built here.
        if (uri.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            return false;
        }
        var query = uri[MailtoPrefix.Length..];
        foreach (var field in query.Split('&'))
        {
            // Field names are compared case-insensitively. Any other field, such as to, cc or bcc,
            // fails, and so does an empty one from a stray '&'.
            var name = field.Split('=')[0].ToLowerInvariant();
            if (name is not ("subject" or "body"))
            {
                return false;
            }
        }
        return true;
    }

    // ---- ILocalDataContributor ---------------------------------------------------

    public LocalDataItem? DescribeSharedData()
    {
        try
        {
            if (!Directory.Exists(_folder))
            {
                return null;
            }
            var files = Directory.GetFiles(_folder, "crash-*.json");
            if (files.Length == 0)
            {
                return null;
            }
            long bytes = 0;
            foreach (var f in files)
            {
                try { bytes += new FileInfo(f).Length; } catch { }
            }
            return new LocalDataItem { Id = "crashReports", Name = "Crash reports", Bytes = bytes, Files = files.Length };
        }
        catch
        {
            return null;
        }
    }

    public IReadOnlyList<string> EraseSharedData()
    {
        var (_, skipped) = DeleteAll();
        // Returns the item name only when some file could not be deleted.
        return skipped > 0 ? ["Crash reports"] : Array.Empty<string>();
    }

    public IReadOnlyList<(string RelativePath, string Content)> ExportSharedData()
    {
        var list = new List<(string RelativePath, string Content)>();
        foreach (var summary in List())
        {
            var report = Get(summary.Id);
            if (report != null)
            {
                // Re-serialised from the parsed report, so the exported id matches the file name.
                list.Add(($"crash-reports/{report.Id}.json", JsonSerializer.Serialize(report, JsonOptions)));
            }
        }
        return list;
    }

    // ---- Helpers -----------------------------------------------------------------

    private static string Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s))
        {
            return string.Empty;
        }
        // Null or empty gives "". A cut result is max+1 chars long, with "…" appended.
        return s.Length <= max ? s : s[..max] + "…";
    }
}
