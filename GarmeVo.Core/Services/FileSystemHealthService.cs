using System.Text;
using System.Text.Json;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Outcome of a read-only Windows integrity check. Round-trips through the Elevated Helper as JSON.
/// </summary>
public sealed class IntegrityCheckResult
{
    /// <summary>"dism" or "sfc".</summary>
    public string Mode { get; set; } = string.Empty;
    /// <summary>True when the check ran to the end and gave a verdict, whatever the verdict.</summary>
    public bool Success { get; set; }
    public bool RequiresElevation { get; set; }
    public int ExitCode { get; set; }
    public string Summary { get; set; } = string.Empty;
    public string RawOutput { get; set; } = string.Empty;
}

/// <summary>
/// Read-only Windows integrity checks: DISM /CheckHealth on the component store and SFC /verifyonly
/// on protected system files. Neither repairs anything.
/// </summary>
public sealed class FileSystemHealthService
{
    private const int MaxRawOutputChars = 4000;

    private readonly ActionLogService _log;

    public FileSystemHealthService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Runs the check here as Administrator, or through the Elevated Helper (UAC) otherwise.
    /// </summary>
    public async Task<IntegrityCheckResult> RunIntegrityCheckAsync(string mode)
    {
        var normalized = NormalizeMode(mode);
        if (normalized == null) return Refused(mode);
        if (ElevationHelper.IsAdministrator()) return await RunIntegrityCheckLocalElevatedAsync(normalized);

        var action = normalized == "dism" ? ElevatedActions.RunDismCheckHealth : ElevatedActions.RunSfcVerifyOnly;
        var helper = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest { Action = action },
            TimeSpan.FromMinutes(normalized == "dism" ? 10 : 30));
        // The helper's JSON is read case-insensitively; anything else falls back to its message.
        if (!string.IsNullOrWhiteSpace(helper.DataJson))
        {
            try
            {
                var result = JsonSerializer.Deserialize<IntegrityCheckResult>(helper.DataJson,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (result is not null) return result;
            }
            catch (JsonException) { }
        }
        return new IntegrityCheckResult { Mode = normalized, Success = false, RequiresElevation = helper.UserCancelledUac, Summary = helper.Message };
    }

    /// <summary>
    /// Runs the check in this (already elevated) process.
    /// </summary>
    public async Task<IntegrityCheckResult> RunIntegrityCheckLocalElevatedAsync(string mode)
    {
        var normalized = NormalizeMode(mode);
        if (normalized == null) return Refused(mode);
        var tool = normalized == "dism" ? "Microsoft DISM" : "System File Checker";
        if (!ElevationHelper.IsAdministrator())
        {
            return new IntegrityCheckResult { Mode = normalized, RequiresElevation = true, Summary = $"{tool} needs Administrator approval to check Windows." };
        }

        try
        {
            // SFC writes UTF-16 when redirected and has no English switch; DISM is forced to English.
            var run = normalized == "dism"
                ? await ProcessRunner.RunAsync("dism.exe", new[] { "/Online", "/Cleanup-Image", "/CheckHealth", "/English" }, TimeSpan.FromMinutes(10))
                : await ProcessRunner.RunAsync("sfc.exe", new[] { "/verifyonly" }, TimeSpan.FromMinutes(30), default, Encoding.Unicode);
            if (!run.Completed)
            {
                return new IntegrityCheckResult { Mode = normalized, ExitCode = run.ExitCode, Summary = run.FailureDescription(tool) + " Nothing was changed." };
            }

            var output = run.StandardOutput.Replace("\0", string.Empty).Trim();
            var verdict = normalized == "dism" ? DismVerdict(output) : SfcVerdict(output);
            return new IntegrityCheckResult
            {
                Mode = normalized,
                Success = verdict?.Success ?? run.ExitCode == 0,
                ExitCode = run.ExitCode,
                Summary = verdict?.Summary ?? (run.ExitCode == 0
                    ? $"{tool} finished; its output below gives the result."
                    : $"{tool} exited with code {run.ExitCode}. Nothing was changed."),
                RawOutput = output.Length > MaxRawOutputChars ? output[^MaxRawOutputChars..] : output
            };
        }
        catch (Exception ex)
        {
            _log.LogError("FileSystemHealthService", ex);
            return new IntegrityCheckResult { Mode = normalized, Summary = ex.Message };
        }
    }

    private static string? NormalizeMode(string? mode)
    {
        var m = mode?.Trim().ToLowerInvariant();
        return m is "dism" or "sfc" ? m : null;
    }

    private static IntegrityCheckResult Refused(string? mode)
        => new() { Mode = mode ?? string.Empty, Summary = $"Unknown integrity check '{mode}'. Use 'dism' or 'sfc'." };

    /// <summary>The check's own verdict line in plain words; null when none is recognised.</summary>
    internal static (bool Success, string Summary)? DismVerdict(string output)
    {
        if (output.Contains("No component store corruption detected", StringComparison.OrdinalIgnoreCase))
            return (true, "DISM found no corruption in the Windows component store.");
        if (output.Contains("component store is repairable", StringComparison.OrdinalIgnoreCase))
            return (true, "DISM found damage in the Windows component store that can be repaired (DISM /Online /Cleanup-Image /RestoreHealth).");
        if (output.Contains("component store is not repairable", StringComparison.OrdinalIgnoreCase))
            return (true, "DISM found damage in the Windows component store that it cannot repair; an in-place Windows repair install may be needed.");
        return null;
    }

    private static (bool Success, string Summary)? SfcVerdict(string output)
    {
        // Only English wording is recognised; other languages fall back to the exit code.
        if (output.Contains("did not find any integrity violations", StringComparison.OrdinalIgnoreCase))
            return (true, "System File Checker found no damaged Windows system files.");
        if (output.Contains("found integrity violations", StringComparison.OrdinalIgnoreCase))
            return (true, @"System File Checker found damaged Windows system files (details in %windir%\Logs\CBS\CBS.log). Running 'sfc /scannow' as Administrator repairs them.");
        if (output.Contains("system repair pending", StringComparison.OrdinalIgnoreCase))
            return (false, "A Windows repair is waiting for a restart. Restart the PC, then run the check again.");
        if (output.Contains("could not perform the requested operation", StringComparison.OrdinalIgnoreCase))
            return (false, "System File Checker could not run the check. Restart the PC and try again.");
        return null;
    }
}
