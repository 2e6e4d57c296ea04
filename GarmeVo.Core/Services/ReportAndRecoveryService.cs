/*
 * Builds an HTML health report from a snapshot, writes it into the backup directory of the shared
 * action log and records the export there. It also catalogues everything in that directory as
 * backup entries and gathers About-page text from files next to the executable, with built-in
 * fallbacks. The export and the listing both read the action log's BackupDirectory, so a report
 * written by the export later shows up in the listing as an HTML Health Report. Building the HTML
 * is static and does no I/O, so it can be called without a service instance.
 */
using System.IO;
using System.Text;
using System.Net;
using System.Linq;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Telsavo Report & Recovery Hub Module.
/// Features:
/// 1. Offline Health Report Exporter: Generates self-contained HTML System Health Reports.
/// 2. Backup & Restore Manager: Discovers and lists local registry .reg backups, app path backups, and driver export folders.
/// 3. About and licence information.
/// </summary>
public sealed class ReportAndRecoveryService
{
    /// <summary>
    /// Shared action log: it supplies the backup directory, records successful exports and receives
    /// errors caught while listing backups.
    /// </summary>
    private readonly ActionLogService _log;

    public ReportAndRecoveryService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Saves a self-contained HTML Health Report with embedded CSS styles to the backup directory.
    /// </summary>
    public async Task<SafetyActionResult> ExportHtmlHealthReportAsync(SystemHealthSnapshot snap)
    {
        // The name only resolves to the minute, so two exports within the same minute share one
        // path and the later write replaces the earlier file. The prefix must stay in line with
        // the "Telsavo-HealthReport" check in ListLocalBackups.
        var fileName = $"Telsavo-HealthReport-{DateTime.Now:yyyyMMdd-HHmm}.html";
        // The backup directory is not created here, so it must already exist for the write below
        // to succeed.
        var fullPath = Path.Combine(_log.BackupDirectory, fileName);

        // Building the whole string first means the file is written in a single call.
        var html = BuildSelfContainedHtmlReport(snap);
        // An exception from this write reaches the caller before anything is logged or returned.
        // UTF-8 matches the charset declared in the report's head.
        await File.WriteAllTextAsync(fullPath, html, Encoding.UTF8);

        // The size is read back from disk after the write. The entry is marked reversible, and the
        // file path is the undo data.
        await _log.RecordAsync(new ActionLogEntry
        {
            Category = "Recovery",
            ActionType = "ExportHtmlReport",
            Summary = $"Exported local System Health Report ({fileName})",
            BytesAffected = new FileInfo(fullPath).Length,
            ItemsCount = 1,
            Reversible = true,
            UndoData = fullPath
        });

        // UndoId carries the same file path as the log entry's UndoData, so either one locates the
        // written report.
        return new SafetyActionResult
        {
            Success = true,
            ItemsAffected = 1,
            UndoId = fullPath,
            Message = $"Exported local HTML System Health Report to: {fullPath}"
        };
    }

    /// <summary>
    /// Every text value from the snapshot goes through HtmlEncode before it is inserted. Only numbers and
    /// Fmt output are inserted raw. Any new text field must be encoded the same way.
    /// </summary>
    public static string BuildSelfContainedHtmlReport(SystemHealthSnapshot snap)
    {
        // Picks the unit from the base-1024 logarithm. For example, 1536 bytes gives floor(log₁₀₂₄
        // 1536) = 1, and 1536 / 1024 prints as "1.5 KB". Zero or negative input returns "0 B"
        // before Math.Log, which would otherwise give -Infinity or NaN.
        static string Fmt(long bytes)
        {
            if (bytes <= 0) return "0 B";
            string[] suffix = { "B", "KB", "MB", "GB", "TB" };
            int i = (int)Math.Floor(Math.Log(bytes, 1024));
            // Caps the unit at TB, so values of 1024 TB or more print as large TB numbers instead
            // of indexing past the end of the suffix array.
            i = Math.Min(i, suffix.Length - 1);
            return $"{(bytes / Math.Pow(1024, i)):F1} {suffix[i]}";
        }

        var sb = new StringBuilder();
        // The charset declared here lets the file open correctly on its own, because the export
        // writes it as UTF-8.
        sb.AppendLine("<!DOCTYPE html><html lang='en'><head><meta charset='UTF-8'>");
        sb.AppendLine($"<title>Telsavo System Health Report — {HtmlEncode(snap.MachineName)}</title>");
        sb.AppendLine("<style>body{font-family:'Segoe UI',sans-serif;background:#F5F8FC;color:#14213D;max-width:960px;margin:28px auto;padding:0 20px;line-height:1.5}");
        sb.AppendLine(".card{background:#fff;border:1px solid #E2EAF3;border-radius:14px;padding:18px 22px;margin-bottom:18px}");
        sb.AppendLine("h1{margin:0 0 4px}h2{margin:0 0 12px;font-size:17px}.muted{color:#5B6B82;font-size:13px}");
        sb.AppendLine("table{width:100%;border-collapse:collapse;font-size:13.5px}th,td{text-align:left;padding:8px 10px;border-bottom:1px solid #E2EAF3}");
        sb.AppendLine(".badge{display:inline-block;padding:2px 9px;border-radius:999px;font-size:12px;font-weight:700}");
        // These class names must match the SeverityTier enum names, because each badge's class is
        // Severity.ToString(). Any other value gets no badge colour.
        sb.AppendLine(".Healthy{background:#ECFDF5;color:#059669}.OptionalSuggestion{background:#F0F9FF;color:#0284C7}.PotentialIssue{background:#FFFBEB;color:#D97706}.VerifiedProblem{background:#FEF2F2;color:#DC2626}");
        sb.AppendLine("</style></head><body>");

        // Header
        sb.AppendLine($"<div class='card'><h1>⚓ Telsavo — System Health Report</h1><div class='muted'>Generated locally on {HtmlEncode(snap.CapturedAtUtc.ToLocalTime().ToString("f"))} • Machine: {HtmlEncode(snap.MachineName)} • Zero telemetry transmitted</div>");
        // OverallScore is a number and goes in raw; the headline is text and is encoded.
        sb.AppendLine($"<p><strong>Health Score: {snap.OverallScore}/100</strong> — {HtmlEncode(snap.HeadlineMessage)}</p>");
        sb.AppendLine($"<p class='muted'>{HtmlEncode(snap.OsCaption)} (Build {HtmlEncode(snap.OsVersion)}) • CPU: {HtmlEncode(snap.CpuName)} ({snap.CpuCores} cores) • RAM: {Fmt(snap.UsedRamBytes)} / {Fmt(snap.TotalRamBytes)} ({snap.RamUsagePercent}%)</p></div>");

        // Findings
        sb.AppendLine("<div class='card'><h2>Honest Checkup Findings</h2><table><thead><tr><th>Severity</th><th>Module</th><th>Finding</th><th>Recommendation</th></tr></thead><tbody>");
        foreach (var f in snap.Findings)
        {
            // The severity name is used twice: as the CSS class that colours the badge and as the
            // badge's visible text.
            sb.AppendLine($"<tr><td><span class='badge {HtmlEncode(f.Severity.ToString())}'>{HtmlEncode(f.Severity.ToString())}</span></td><td>{HtmlEncode(f.Module)}</td><td><strong>{HtmlEncode(f.Title)}</strong><div class='muted'>{HtmlEncode(f.Explanation)}</div></td><td>{HtmlEncode(f.Recommendation)}</td></tr>");
        }
        sb.AppendLine("</tbody></table></div>");

        // Storage & SMART
        sb.AppendLine("<div class='card'><h2>Storage &amp; Physical Disk SMART Health</h2><table><thead><tr><th>Disk / Volume</th><th>Details</th><th>Health</th></tr></thead><tbody>");
        // Volumes and physical disks share one table body, with every volume row placed before
        // every disk row.
        foreach (var v in snap.Volumes)
        {
            sb.AppendLine($"<tr><td><strong>{HtmlEncode(v.Name)} ({HtmlEncode(v.Label)})</strong></td><td>{Fmt(v.FreeBytes)} free of {Fmt(v.TotalBytes)} ({v.UsedPercent}% used • {HtmlEncode(v.DriveFormat)})</td><td><span class='badge {HtmlEncode(v.Severity.ToString())}'>{HtmlEncode(v.Severity.ToString())}</span></td></tr>");
        }
        foreach (var pd in snap.PhysicalDisks)
        {
            // The badge colour follows the disk's severity, but its text is the HealthStatus
            // string, so the two can differ.
            sb.AppendLine($"<tr><td><strong>{HtmlEncode(pd.Model)}</strong></td><td>{HtmlEncode(pd.MediaType)} • {HtmlEncode(pd.BusType)} • {Fmt(pd.SizeBytes)} • {HtmlEncode(pd.PlainEnglishSummary)}</td><td><span class='badge {HtmlEncode(pd.Severity.ToString())}'>{HtmlEncode(pd.HealthStatus)}</span></td></tr>");
        }
        sb.AppendLine("</tbody></table></div>");

        // Battery
        if (snap.Battery.HasBattery)
        {
            // A missing charge shows "?" and missing cycles show "N/A". The whole card is left out
            // when the machine reports no battery.
            sb.AppendLine($"<div class='card'><h2>Battery Health</h2><p>{HtmlEncode(snap.Battery.PlainEnglishSummary)} (Charge: {snap.Battery.ChargePercent?.ToString() ?? "?"}%, Cycles: {snap.Battery.CycleCount?.ToString() ?? "N/A"})</p></div>");
        }

        // This footer is a raw literal that is not passed through HtmlEncode, so its ampersand is
        // written pre-escaped as &amp;.
        sb.AppendLine("<p class='muted' style='text-align:center'>Report generated locally by Telsavo (Windows PC Maintenance &amp; Diagnostics).</p></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Discovers all local Telsavo safety backups (.reg exports, PATH logs, driver folders).
    /// </summary>
    public List<BackupArtifactInfo> ListLocalBackups()
    {
        var results = new List<BackupArtifactInfo>();
        // A missing directory gives an empty list rather than an error.
        if (!Directory.Exists(_log.BackupDirectory)) return results;

        // One catch wraps both scans. If enumeration fails partway, the error is logged and the
        // entries already collected are still sorted and returned.
        try
        {
            // 1. Scan files
            foreach (var file in Directory.EnumerateFiles(_log.BackupDirectory))
            {
                var fi = new FileInfo(file);
                var kind = "Local Backup";
                var legacyReportPrefix = "GarmeVo-HealthReport";
                var legacyBlueprintPrefix = "GarmeVo-AppBlueprint";
                // Prefixes are checked in order with case ignored, and the first match wins. A
                // file that matches none keeps the "Local Backup" kind.
                if (fi.Name.StartsWith("Telsavo-HealthReport", StringComparison.OrdinalIgnoreCase) || fi.Name.StartsWith(legacyReportPrefix, StringComparison.OrdinalIgnoreCase)) kind = "HTML Health Report";
                else if (fi.Name.StartsWith("Telsavo-AppBlueprint", StringComparison.OrdinalIgnoreCase) || fi.Name.StartsWith(legacyBlueprintPrefix, StringComparison.OrdinalIgnoreCase)) kind = "PC Reinstall Blueprint";
                else if (fi.Name.StartsWith("user-path-backup", StringComparison.OrdinalIgnoreCase)) kind = "User PATH Backup";
                else if (fi.Name.StartsWith("reg-backup-", StringComparison.OrdinalIgnoreCase)) kind = "Registry Repair Backup (.reg)";

                // Files get their real length. CreationTimeUtc drives the final sort order.
                results.Add(new BackupArtifactInfo
                {
                    Name = fi.Name,
                    FullPath = fi.FullName,
                    Kind = kind,
                    CreatedUtc = fi.CreationTimeUtc,
                    SizeBytes = fi.Length,
                    IsDirectory = false
                });
            }

            // 2. Scan subdirectories (e.g. drivers-...)
            foreach (var dir in Directory.EnumerateDirectories(_log.BackupDirectory))
            {
                // Only folder names starting with "drivers-" are labelled as driver exports. Any
                // other folder becomes a generic Backup Folder.
                var di = new DirectoryInfo(dir);
                results.Add(new BackupArtifactInfo
                {
                    Name = di.Name,
                    FullPath = di.FullName,
                    Kind = di.Name.StartsWith("drivers-", StringComparison.OrdinalIgnoreCase) ? "Driver Export Backup" : "Backup Folder",
                    CreatedUtc = di.CreationTimeUtc,
                    SizeBytes = 0, // Skip deep directory size walking to keep UI list instantaneous
                    IsDirectory = true
                });
            }
        }
        catch (Exception ex) { _log.LogError("ReportAndRecoveryService", ex); }

        // Newest first by creation time, with files and folders interleaved.
        return results.OrderByDescending(x => x.CreatedUtc).ToList();
    }

    /// <summary>
    /// Product, licence and third-party notice information for the About page.
    /// </summary>
    public static object GetAboutAndLicenses()
    {
        // Both files are looked up next to the running executable, not in the backup directory.
        var baseDir = AppContext.BaseDirectory;
        var eulaPath = Path.Combine(baseDir, "EULA.txt");
        var noticesPath = Path.Combine(baseDir, "THIRD_PARTY_NOTICES.md");
        // Returns an anonymous type, so callers reach its members only through dynamic, reflection
        // or serialization. Each full-text member reads its file if present and otherwise falls
        // back to a short built-in string.
        return new
        {
            ProductName = "Telsavo",
            ProductVersion = AppUpdaterService.GetRunningAssemblyVersion(),
            LicenceTitle = "Telsavo Commercial End-User Licence Agreement (Free & Pro Editions)",
            LicenceText = "Local-first execution with zero telemetry and zero advertising. Outbound connections occur only for verified software/driver/app update checks or explicit user actions.",
            RiskPledge = "Backups and Windows System Restore improve recovery safety, but are not substitutes for personal file backups.",
            VerificationPledge = "Telsavo verifies update manifests via HTTPS, anti-downgrade rules, SHA-256 checksums, and Windows Authenticode (WinVerifyTrust) before execution.",
            FullEulaText = File.Exists(eulaPath) ? File.ReadAllText(eulaPath) : "Telsavo End-User Licence Agreement — Copyright (c) 2026 Telsavo. All rights reserved.",
            FullNoticesText = File.Exists(noticesPath) ? File.ReadAllText(noticesPath) : "Uses .NET 10 Runtime (MIT) and Microsoft Edge WebView2 SDK (BSD-3-Clause)."
        };
    }

    /// <summary>
    /// Null becomes an empty string before encoding, so missing snapshot text renders as blank.
    /// Encoding escapes angle brackets, ampersands and both quote characters, which keeps values
    /// inside the single-quoted class attributes.
    /// </summary>
    internal static string HtmlEncode(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
