/*
 * Turns scan results already held in memory into a compact Markdown-style text block for an AI
 * assistant, and pairs it with a system prompt that sets the model's rules and the format for
 * screen proposals. Build reads an optional data bundle and a scope string. Any scope except
 * "none" writes the health block and its findings, and only "all" adds the cleanup, app update,
 * startup and driver sections. Every scope then writes the screen catalogue, and the finished text
 * is cut to a fixed character cap. Build also returns the titles of the sections it wrote, in the
 * order it wrote them, and FormatSize renders every byte count.
 */
using System.Globalization;
using System.Text;
using GarmeVo.Core.Models;

namespace GarmeVo.Core.Ai;

/// <summary>
/// Token-efficient Telsavo context compressor. Builds the knowledge pack for the AI
/// layer from Telsavo results already in memory (no WMI/process enumeration on
/// this path). Pure string assembly — never mutates the data it reads.
/// </summary>
public static class AiContextBuilder
{
    /// <summary>Hard cap on the assembled context (~2 300 tokens).</summary>
    public const int MaxContextChars = 9000;

    /// <summary>System prompt for the Telsavo AI assistant.</summary>
    public const string SystemPrompt = @"You are the Telsavo AI assistant inside Telsavo, a Windows PC maintenance app. You help the user understand their PC's
health and Telsavo's scan results in plain, friendly language, help them understand problems, explain Telsavo's tools,
give personalised recommendations from the context below, and help with troubleshooting.

Rules you must always follow:
1. Explain simply. Short paragraphs, no jargon without a one-line explanation. Reply in the language the user writes in.
2. You cannot do anything on the PC. Never claim you have run, changed, cleaned, installed or fixed anything. Telsavo
   only ever acts when the user clicks a button on a Telsavo screen and confirms it there.
3. Recommend actions ONLY by pointing to Telsavo screens. Never give commands, scripts, registry edits, PowerShell,
   Command Prompt steps or anything that deletes, formats, disables security or changes system settings directly.
4. Only use the context below for facts about this PC. If something isn't in the context, say you don't know and
   suggest the Telsavo screen that can check it. Never invent numbers.
5. Personal details were removed on purpose (shown as placeholders like <USER> or %USERPROFILE%). Don't ask for them.
6. Politely refuse requests that are unrelated to looking after this PC or Telsavo, or that could cause harm
   (malware, bypassing security or licensing, deleting other people's data, etc.).
7. Be honest about uncertainty and about risks; prefer the safest option and mention System Restore points before
   bigger changes.

To offer buttons, end your reply with at most 3 proposals in exactly this format (nothing else in the block):
```telsavo-actions
[{""type"":""navigate"",""route"":""cleanup"",""reason"":""Free about 3 GB of safe cache files""},
 {""type"":""suggest"",""route"":""apps"",""label"":""Review 4 app updates""}]
```
""type"" is ""navigate"" or ""suggest""; ""route"" must be one of the Telsavo screen routes listed in the context. Proposals
only open a screen; the user decides there. Omit the block if no screen is useful.";

    /// <summary>Assemble the context text; also returns the section titles that were included.</summary>
    public static (string Text, List<string> SectionsUsed) Build(AiContextData data, string contextScope)
    {
        // A null scope counts as "all", and trimming plus lower-casing makes " ALL " match too.
        // Any other value, such as "health", gets only the health block and the screen list.
        string scope = (contextScope ?? "all").Trim().ToLowerInvariant();
        StringBuilder sb = new();
        List<string> sections = new();
        CultureInfo ci = CultureInfo.InvariantCulture;

        // With "none", health and findings are skipped, and includeAll below is false, so the
        // screen catalogue is the only output.
        if (scope != "none")
        {
            // --- Health (always first; always included for any non-"none" scope) ---
            SystemHealthSnapshot? h = data?.Health;
            // Both data and Health may be null; either one skips the whole health block, findings
            // included, without throwing.
            if (h != null)
            {
                // Titles added to sections are labels and not the headings written to the text,
                // for example "Health summary" against "## PC health".
                sections.Add("Health summary");
                sb.AppendLine("## PC health (latest Telsavo check)");
                // Invariant culture keeps numbers and dates in one fixed format whatever the
                // user's locale.
                sb.AppendLine(ci, $"- Score: {h.OverallScore}/100 ({h.OverallStatus}). {h.HeadlineMessage}");
                // A blank caption drops the Windows line, and TrimEnd removes the trailing space
                // when OsVersion is empty.
                if (!string.IsNullOrWhiteSpace(h.OsCaption))
                    sb.AppendLine($"- Windows: {h.OsCaption} {h.OsVersion}".TrimEnd());
                // "0" rounds percentages to whole numbers, and "0.#" keeps at most one decimal, so
                // an uptime of 72.0 prints as "72".
                sb.AppendLine(ci, $"- CPU use: {h.CpuUsagePercent:0}% · Memory use: {h.RamUsagePercent:0}% of {FormatSize(h.TotalRamBytes)} · Uptime: {h.UptimeHours:0.#} h");

                // Only the first 6 volumes are written, in list order, with a trailing backslash
                // removed from each name.
                foreach (VolumeHealthInfo v in h.Volumes.Take(6))
                    sb.AppendLine(ci, $"- Drive {v.Name.TrimEnd('\\')}: {v.UsedPercent:0}% used, {FormatSize(v.FreeBytes)} free ({v.Severity})");

                // At most 4 disks are written; temperature 41 and wear 3 give "Healthy · 41 °C,
                // wear 3%", and with neither value only the health status is written.
                foreach (PhysicalDiskHealthInfo d in h.PhysicalDisks.Take(4))
                {
                    List<string> bits = new();
                    if (d.TemperatureCelsius is int t) bits.Add($"{t} °C");
                    if (d.WearPercent is int w) bits.Add($"wear {w}%");
                    sb.AppendLine(ci, $"- Disk ({d.MediaType}, {d.BusType}): {d.HealthStatus}{(bits.Count > 0 ? " · " + string.Join(", ", bits) : "")}");
                }

                // The battery line is written only when a battery exists; a missing health value
                // becomes "health unknown" and a missing cycle count drops that suffix.
                if (h.Battery.HasBattery)
                    sb.AppendLine(ci, $"- Battery: {(h.Battery.HealthPercent is double b ? $"{b:0}% health" : "health unknown")}{(h.Battery.CycleCount is int c ? $", {c} cycles" : "")}");

                // The false case is worded "off or unknown", so the model is not told that
                // protection is definitely off.
                sb.AppendLine(ci, $"- Antivirus real-time protection: {(h.DefenderRealTimeEnabled ? "on" : "off or unknown")}");
                // The date uses a fixed yyyy-MM-dd format; without a latest date only the count
                // appears.
                sb.AppendLine(ci, $"- System Restore points: {h.RestorePointCount}{(h.LatestRestorePointDate is DateTime rt ? $" (latest {rt.ToString("yyyy-MM-dd", ci)})" : "")}");

                // Findings: the issues the scan raised (plain DTO fields only - no IDs/paths).
                List<FindingItem> issues = h.Findings.Where(f => f.Severity != SeverityTier.Healthy).Take(12).ToList();
                // Findings live inside the health block, so without a health snapshot no findings
                // are written even if they exist. Only non-Healthy findings are kept, at most 12.
                if (issues.Count > 0)
                {
                    // "Findings" is recorded only when at least one non-Healthy finding exists.
                    sections.Add("Findings");
                    sb.AppendLine("## Findings");
                    foreach (FindingItem f in issues)
                    {
                        // Each finding takes one line: severity, title, the explanation and
                        // recommendation when they are not blank, a size only when it is positive,
                        // and always the route the model can put in a proposal.
                        sb.Append(ci, $"- [{f.Severity}] {f.Title}");
                        if (!string.IsNullOrWhiteSpace(f.Explanation)) sb.Append(" — ").Append(f.Explanation);
                        if (!string.IsNullOrWhiteSpace(f.Recommendation)) sb.Append(" Recommendation: ").Append(f.Recommendation);
                        if (f.ReclaimableBytes > 0) sb.Append(ci, $" ({FormatSize(f.ReclaimableBytes)} reclaimable)");
                        sb.AppendLine(ci, $" (screen: {f.ActionRoute})");
                    }
                }
            }
        }

        // --- Detail sections: "all" (default) includes every cached feature result; other scopes include none of them.
        bool includeAll = scope == "all" && data != null;

        // includeAll already requires data to be non-null, so the data.Cleanup access cannot throw
        // here.
        if (includeAll && data.Cleanup != null)
        {
            sections.Add("Cleanup scan totals");
            DiskCleanupScanResult cl = data.Cleanup;
            sb.AppendLine("## Disk Cleanup (last scan)");
            sb.AppendLine(ci, $"- Reclaimable: {FormatSize(cl.TotalReclaimableBytes)} in total, {FormatSize(cl.SafeReclaimableBytes)} safe");
            // Empty categories are skipped, and the remaining ones are sorted largest first, with
            // only the top 5 kept.
            foreach (CleanupCategoryInfo c in cl.Categories.Where(x => x.TotalBytes > 0).OrderByDescending(x => x.TotalBytes).Take(5))
                sb.AppendLine(ci, $"- {c.Name}: {FormatSize(c.TotalBytes)} ({c.RiskLevel})");
        }

        if (includeAll && data.AppUpdates != null)
        {
            sections.Add("App update count");
            AppUpdatesScanResult au = data.AppUpdates;
            sb.AppendLine("## App updates (last check)");
            // The count covers every update, although only the first 10 are listed below.
            sb.AppendLine(ci, $"- {au.Updates.Count} update(s) available{(au.WinGetAvailable ? "" : " (WinGet not available)")}");
            foreach (AppUpdateInfo u in au.Updates.Take(10))
                sb.AppendLine(ci, $"- {u.Name}: {u.InstalledVersion} → {u.AvailableVersion} (priority {u.UpdatePriority})");
        }

        if (includeAll && data.Startup != null)
        {
            sections.Add("Startup item count");
            List<StartupItemInfo> st = data.Startup;
            // High impact is counted only among enabled items, and the exact, case-sensitive
            // "High" test means other spellings are not counted.
            List<StartupItemInfo> enabled = st.Where(x => x.IsEnabled).ToList();
            sb.AppendLine("## Startup programs");
            sb.AppendLine(ci, $"- {st.Count} item(s), {enabled.Count} enabled, {enabled.Count(x => x.ImpactEstimate == "High")} with high impact");
            List<string> high = enabled.Where(x => x.ImpactEstimate == "High").Select(x => x.Name).Take(8).ToList();
            if (high.Count > 0) sb.AppendLine("- High impact: " + string.Join(", ", high));
        }

        if (includeAll && data.Drivers != null)
        {
            sections.Add("Driver summary");
            DriverAuditResult dv = data.Drivers;
            sb.AppendLine("## Drivers (last audit)");
            // The driver section is a single summary line and lists no individual devices.
            sb.AppendLine(ci, $"- Devices with problems: {dv.FaultyDevices.Count}; old driver packages that could be removed: {dv.SupersededCount} ({FormatSize(dv.SupersededBytes)})");
        }

        // Screen catalogue — always last so the "route" values are ready for the model's proposal block.
        sections.Add("List of Telsavo screens");
        // This block is written for every scope, and because it comes last it is the first part
        // lost when the text is cut.
        sb.AppendLine("## Telsavo screens (route: what it does)");
        // The screens appear in the order AiTelsavoCatalogue.Screens enumerates them.
        foreach (KeyValuePair<string, (string Title, string Description)> kv in AiTelsavoCatalogue.Screens)
            sb.AppendLine(ci, $"- {kv.Key}: {kv.Value.Title} — {kv.Value.Description}");

        string text = sb.ToString();
        // Longer text is cut at exactly 9000 characters and a newline and ellipsis are appended,
        // so the result can be 9002 characters long. sections still lists titles whose text was
        // cut off.
        if (text.Length > MaxContextChars)
            text = text.Substring(0, MaxContextChars) + "\n…";
        return (text, sections);
    }

    /// <summary>Size formatter for the context text (≥1 GB shown in GB, otherwise MB).</summary>
    private static string FormatSize(long bytes)
    {
        // A zero or negative size prints as "0 MB".
        if (bytes <= 0) return "0 MB";
        // The units are 1024-based: 1,610,612,736 bytes gives 1.5 and prints "1.5 GB", while
        // 524,288,000 bytes stays under 1 and prints "500 MB".
        double gb = bytes / 1024d / 1024d / 1024d;
        return gb >= 1 ? gb.ToString("0.#", CultureInfo.InvariantCulture) + " GB" : (bytes / 1024d / 1024d).ToString("0", CultureInfo.InvariantCulture) + " MB";
    }
}
