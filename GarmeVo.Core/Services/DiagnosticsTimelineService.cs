/*
 * Builds a diagnostics snapshot on a thread-pool task. It reads the newest boot-performance events
 * with ID 100 from the Windows event log and recent reliability records from WMI, then combines
 * them with an elevation check into one DiagnosticsTimelineResult. Each reader catches its own
 * exceptions and returns what it had collected, so a failing source gives an empty or partial list
 * rather than failing the whole load. The summary text reports crashes first and falls back to the
 * average boot time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.Threading.Tasks;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Diagnostics Timeline.
/// Queries precise millisecond boot-time telemetry (Event ID 100) and system
/// reliability records over the last 21 days (crashes, warnings, hardware fails).
/// </summary>
public sealed class DiagnosticsTimelineService
{
    /// <summary>
    /// Records exceptions that the two readers catch and otherwise swallow.
    /// </summary>
    private readonly ActionLogService _log;

    public DiagnosticsTimelineService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Async background timeline query (never blocks UI).
    /// </summary>
    public Task<DiagnosticsTimelineResult> LoadTimelineAsync()
    {
        // Both reads are blocking calls, so they run in sequence on a pool thread and the caller
        // only awaits the finished result.
        return Task.Run(() =>
        {
            bool isAdmin = ElevationHelper.IsAdministrator();
            var (bootEvents, bootNote) = ReadBootPerformanceEvents();
            var reliabilityEvents = ReadReliabilityEvents();

            // Converts the mean of the millisecond totals to seconds with one decimal. For
            // example, 23456 and 30544 ms average to 27000 ms, which gives 27.0. The value stays
            // null when there are no boot events, so the summary cannot use it.
            double? avgBootSec = bootEvents.Count == 0
                ? null
                : Math.Round(bootEvents.Average(b => b.TotalBootMs) / 1000.0, 1);

            // Only entries that ReadReliabilityEvents classified as crashes carry VerifiedProblem,
            // so this counts crashes alone.
            int crashCount = reliabilityEvents.Count(e =>
                e.Severity == SeverityTier.VerifiedProblem);

            string summary;
            // Crashes take precedence, so the boot-time message appears only when the crash count
            // is zero.
            if (crashCount > 0)
            {
                summary = $"Detected {crashCount} recent app or system crash event(s) in Windows Reliability history.";
            }
            else if (avgBootSec.HasValue)
            {
                summary = $"Recent average Windows boot time is {avgBootSec:F1}s with no critical crash spikes.";
            }
            else
            {
                summary = "No recent critical crash events reported in Windows Reliability history.";
            }

            return new DiagnosticsTimelineResult
            {
                IsAdministrator = isAdmin,
                BootEvents = bootEvents,
                ReliabilityEvents = reliabilityEvents,
                AverageBootSeconds = avgBootSec,
                Summary = summary,
                BootAccessNote = bootNote
            };
        });
    }

    /// <summary>
    /// Query Microsoft-Windows-Diagnostics-Performance/Operational Event ID 100 for millisecond boot times.
    /// Named BootTime, MainPathBootTime, BootPostBootTime, BootDriverInitTime.
    /// </summary>
    private (List<BootEventInfo> Events, string? Note) ReadBootPerformanceEvents()
    {
        var events = new List<BootEventInfo>();
        try
        {
            var query = new EventLogQuery(
                "Microsoft-Windows-Diagnostics-Performance/Operational",
                PathType.LogName,
                "*[System[(EventID=100)]]");
            // Reading newest-first means the loop below takes the most recent records.
            query.ReverseDirection = true;

            using (var reader = new EventLogReader(query))
            {
                // Reads at most eight records. Records without a positive BootTime are dropped
                // later, so fewer than eight may be returned even when more exist.
                for (int i = 0; i < 8; i++)
                {
                    using EventRecord? ev = reader.ReadEvent();
                    if (ev == null) break;

                    // Boot durations are read from the event XML's Data elements, matched by their
                    // Name attribute.
                    var xmlDoc = new System.Xml.XmlDocument();
                    xmlDoc.LoadXml(ev.ToXml());
                    var nodes = xmlDoc.GetElementsByTagName("Data");

                    int bootTime = 0, mainTime = 0, postTime = 0, driverTime = 0;
                    foreach (System.Xml.XmlNode node in nodes)
                    {
                        string? name = node.Attributes?["Name"]?.Value;
                        // Values that do not parse leave their field at 0. Names not listed are
                        // ignored.
                        if (int.TryParse(node.InnerText, out int val))
                        {
                            switch (name)
                            {
                                case "BootTime": bootTime = val; break;
                                case "MainPathBootTime": mainTime = val; break;
                                case "BootPostBootTime": postTime = val; break;
                                case "BootDriverInitTime": driverTime = val; break;
                            }
                        }
                    }

                    // An entry needs a positive total boot time. The other three durations may
                    // stay 0.
                    if (bootTime > 0)
                    {
                        // Timestamp falls back to the current local time when the record has no
                        // creation time.
                        events.Add(new BootEventInfo
                        {
                            Timestamp = ev.TimeCreated ?? DateTime.Now,
                            TotalBootMs = bootTime,
                            MainPathMs = mainTime,
                            PostBootMs = postTime,
                            DriverInitMs = driverTime
                        });
                    }
                }
            }

            // The note is set only when no usable boot entry was found.
            return (events,
                events.Count == 0
                    ? "No recent Event ID 100 boot telemetry entries recorded yet."
                    : null);
        }
        catch (UnauthorizedAccessException)
        {
            // An access denial is not logged. It returns an elevation hint along with any entries
            // read before the failure.
            return (events, "Run Telsavo as Administrator to read Windows millisecond boot-time telemetry (Event ID 100).");
        }
        catch (Exception ex)
        {
            // Any other failure is logged and still returns the partial list.
            _log.LogError("DiagnosticsTimelineService", ex);
            return (events, "Boot performance event log is currently unavailable on this PC.");
        }
    }

    /// <summary>
    /// Query Win32_ReliabilityRecords for the last 21 days, categorized as Crash, Warning, or System Event.
    /// </summary>
    private List<ReliabilityEventInfo> ReadReliabilityEvents()
    {
        var events = new List<ReliabilityEventInfo>();
        try
        {
            // WQL compares TimeGenerated as a DMTF string, so the 21-day cutoff is converted to
            // that format.
            string cutoffStr = ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-21));
            string query = "SELECT SourceName, ProductName, Message, TimeGenerated, EventIdentifier " +
                           "FROM Win32_ReliabilityRecords WHERE TimeGenerated >= '" + cutoffStr + "'";

            foreach (var row in WmiQuery.Select(
                null, query, obj =>
                {
                    string? time = obj["TimeGenerated"]?.ToString();
                    uint id = 0;
                    // Keeps only the low 16 bits. For example, 0x400003E8 becomes 1000. If the
                    // conversion throws, the id stays 0.
                    try { id = Convert.ToUInt32(obj["EventIdentifier"] ?? 0u) & 0xFFFF; } catch { }
                    return (Time: time, Source: obj["SourceName"]?.ToString() ?? "Windows",
                        Product: obj["ProductName"]?.ToString(),
                        Message: obj["Message"]?.ToString()?.Trim() ?? string.Empty, Id: id);
                }, TimeSpan.FromSeconds(20), 5000))
            {
                string? timeStr = row.Time;
                // A missing time becomes DateTime.MinValue, which the cutoff check below then
                // skips.
                DateTime time = !string.IsNullOrEmpty(timeStr)
                    ? ManagementDateTimeConverter.ToDateTime(timeStr)
                    : DateTime.MinValue;
                // Applies the 21-day window again to the converted times, using a fresh current
                // time.
                if (time < DateTime.Now.AddDays(-21)) continue;

                string source = row.Source;
                string? prod = row.Product;
                string msg = row.Message;
                uint evId = row.Id;

                // A record counts as a crash when it has a listed event id or an error-reporting
                // source name. It counts as a warning only when it is not already a crash.
                bool isCrash = evId is 41 or 1000 or 1001 or 1026 or 6008
                    || source.Contains("Application Error", StringComparison.OrdinalIgnoreCase)
                    || source.Contains("Windows Error Reporting", StringComparison.OrdinalIgnoreCase);
                bool isWarning = !isCrash && (evId is 1002 or 2004
                    || source.Contains("Hang", StringComparison.OrdinalIgnoreCase));

                // ProductName falls back to the source name, and messages longer than 240
                // characters are cut and given an ellipsis. Each classification maps to one
                // severity tier.
                events.Add(new ReliabilityEventInfo
                {
                    Timestamp = time,
                    SourceName = source,
                    ProductName = string.IsNullOrWhiteSpace(prod) ? source : prod,
                    EventType = isCrash ? "Crash / Failure" : isWarning ? "Warning" : "System Event",
                    Message = msg.Length > 240 ? msg[..240] + "..." : msg,
                    Severity = isCrash ? SeverityTier.VerifiedProblem
                             : isWarning ? SeverityTier.PotentialIssue : SeverityTier.OptionalSuggestion
                });
            }

            // Returns the 25 newest records, newest first.
            return events.OrderByDescending(e => e.Timestamp).Take(25).ToList();
        }
        catch (Exception ex)
        {
            _log.LogError("DiagnosticsTimelineService", ex);
            // On failure, the list is returned unsorted and uncapped.
            return events;
        }
    }
}
