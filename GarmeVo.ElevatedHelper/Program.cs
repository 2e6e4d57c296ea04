/*
 * Runs as a separate elevated process that connects as a client to a named pipe given by the
 * "--pipe" argument, reads one framed JSON request, performs one allowlisted administrative action
 * and writes one framed JSON reply before exiting. Main handles the argument check, the
 * administrator check and the pipe I/O. ExecuteAllowlistedAsync checks the action against
 * ElevatedActions, then builds an ActionLogService, rooted at a validated caller-supplied folder
 * when one is given, and dispatches to one handler per action. Each handler maps its service
 * result into an ElevatedHelperResponse, and the exit code follows that response's Success flag.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;

namespace GarmeVo.ElevatedHelper;

public static class Program
{
    /// <summary>
    /// Replies are written with camelCase names and requests are matched case-insensitively;
    /// handlers reuse these options for their DataJson payloads, so nested data follows the same
    /// naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public static async Task<int> Main(string[] args)
    {
        string? pipeName = null;
        // The loop stops one short of the end so args[i + 1] always exists; a trailing "--pipe"
        // with no value leaves pipeName null, and only the first "--pipe" counts.
        for (int i = 0; i < args.Length - 1; i++)
        {
            if (args[i] == "--pipe")
            {
                pipeName = args[i + 1];
                break;
            }
        }

        // The prefix check is ordinal and case-sensitive; a missing or mismatched name exits with
        // 2 before any pipe is opened.
        if (string.IsNullOrWhiteSpace(pipeName) || !pipeName.StartsWith("Telsavo_Elev_", StringComparison.Ordinal))
        {
            return 2;
        }

        // A non-administrator run exits with 5 without connecting, so the other end never receives
        // a reply.
        if (!ElevationHelper.IsAdministrator())
        {
            return 5;
        }

        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            // This 4-minute token covers connecting and reading the request. The action takes no token,
            // and the reply's write gets its own, so a DISM or SFC run longer than 4 minutes is still answered.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(4));

            // The connect waits at most 15000 ms; a timeout or cancellation throws into the catch
            // below and exits with 1.
            await pipe.ConnectAsync(15000, cts.Token);

            // Request frames are capped at 64 KB.
            byte[] reqPayload = await ElevatedHelperClient.ReadFramedAsync(pipe, 64 * 1024, cts.Token);

            string json = Encoding.UTF8.GetString(reqPayload);
            // Deserialize yields null only for a JSON null literal, which still gets a reply;
            // malformed JSON throws instead and ends with exit 1 and no reply.
            var req = JsonSerializer.Deserialize<ElevatedHelperRequest>(json, JsonOpts);

            ElevatedHelperResponse resp;
            if (req == null)
            {
                resp = new ElevatedHelperResponse { Success = false, Message = "Malformed helper request." };
            }
            else
            {
                // An exception escaping any handler also skips the reply write and lands in the
                // catch below.
                resp = await ExecuteAllowlistedAsync(req);
            }

            byte[] respBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(resp, JsonOpts));

            using var writeCts = new CancellationTokenSource(TimeSpan.FromMinutes(4));
            await ElevatedHelperClient.WriteFramedAsync(pipe, respBytes, writeCts.Token);

            // A refused or failed action exits with 1, the same code as a crash, so only the
            // written reply tells the two apart.
            return resp.Success ? 0 : 1;
        }
        catch
        {
            // Every exception, including the 4-minute cancellation, maps to 1; the using
            // declarations still dispose the pipe and token sources.
            return 1;
        }
    }

    /// <summary>
    /// Checks run in a fixed order: allowlist first, then the data folder, then dispatch, so a
    /// refused request creates no log service and makes no change.
    /// </summary>
    public static async Task<ElevatedHelperResponse> ExecuteAllowlistedAsync(ElevatedHelperRequest req)
    {
        if (!ElevatedActions.IsAllowed(req.Action))
        {
            return new ElevatedHelperResponse { Success = false, Message = $"Action '{req.Action}' is not on the Elevated Helper allowlist." };
        }

        // The supplied data directory is not trusted: validate it before any write.
        ActionLogService log;
        // A missing or blank folder parameter falls through to the default ActionLogService
        // constructor; only a non-blank value is validated.
        if (req.Parameters.TryGetValue(ActionLogService.ElevatedDataDirParameter, out var suppliedDataDir) &&
            !string.IsNullOrWhiteSpace(suppliedDataDir))
        {
            if (!ActionLogService.TryValidateElevatedDataDirectory(
                    suppliedDataDir, out var validatedDataDir, out var dataDirReason))
            {
                return new ElevatedHelperResponse
                {
                    Success = false,
                    Message = $"Elevated Helper refused the request: invalid Telsavo data folder ({dataDirReason}) No changes were made."
                };
            }
            // The log is rooted at the validated path returned by the check, not at the raw
            // supplied string.
            log = new ActionLogService(validatedDataDir);
        }
        else
        {
            log = new ActionLogService();
        }
        // An action that IsAllowed accepts but no case matches reaches the default branch and is
        // refused.
        switch (req.Action)
        {
            case ElevatedActions.CreateRestorePoint:
                return await HandleCreateRestorePointAsync(log, req);
            case ElevatedActions.CleanWindowsTemp:
                // The temp-cleanup and both HKLM handlers take no log service.
                return HandleCleanWindowsTemp(req);
            case ElevatedActions.AnalyzeWinSxS:
                return await HandleAnalyzeWinSxSAsync(log);
            case ElevatedActions.CleanWinSxS:
                return await HandleCleanWinSxSAsync(log);
            case ElevatedActions.RunDismCheckHealth:
                return await HandleIntegrityCheckAsync(log, "dism");
            case ElevatedActions.RunSfcVerifyOnly:
                return await HandleIntegrityCheckAsync(log, "sfc");
            case ElevatedActions.ReadBootTimeline:
                return await HandleReadBootTimelineAsync(log);
            case ElevatedActions.RepairHklmAppPaths:
                return HandleRepairHklmAppPaths(req);
            case ElevatedActions.ToggleHklmStartup:
                return HandleToggleHklmStartup(req);
            case ElevatedActions.ExportDriverBackup:
                return await HandleExportDriverBackupAsync(log);
            default:
                return new ElevatedHelperResponse { Success = false, Message = "Unsupported elevated action." };
        }
    }

    private static async Task<ElevatedHelperResponse> HandleCreateRestorePointAsync(ActionLogService log, ElevatedHelperRequest req)
    {
        // The default applies only when the key is absent; a present but empty description is
        // passed through unchanged.
        string description = req.Parameters.TryGetValue("description", out var desc) ? desc : "Telsavo Safety Point";
        var restoreSvc = new RestorePointService(log);
        var result = await restoreSvc.CreateRestorePointLocalElevatedAsync(description, 12);
        return new ElevatedHelperResponse { Success = result.Success, ItemsAffected = result.ItemsAffected, Message = result.Message };
    }

    private static ElevatedHelperResponse HandleCleanWindowsTemp(ElevatedHelperRequest req)
    {
        string windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
        // Only files last written at or before this cutoff are removed: run at 14:00 UTC, a file
        // written at 01:00 is deleted while one written at 09:00 is skipped.
        var cutoff = DateTime.UtcNow.AddHours(-12);
        int removed = 0;
        long bytes = 0;
        var warnings = new List<string>();

        // Case-insensitive Distinct processes a path listed twice in different casing only once.
        foreach (string target in req.Targets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // The warning shows only the file name, not the full blocked path.
            if (!PathGuard.IsPathWithin(target, windowsTemp))
            {
                warnings.Add($"Blocked path outside Windows Temp: {Path.GetFileName(target)}");
                continue;
            }

            // Missing files are skipped without a warning, and so are directories, since
            // File.Exists is false for them.
            if (!File.Exists(target)) continue;
            try
            {
                var fi = new FileInfo(target);
                if (fi.LastWriteTimeUtc > cutoff) continue;
                // The size is read before deletion so the byte total can still include it
                // afterwards.
                long size = fi.Length;
                var (success, error) = RecycleBinService.DeleteSafe(target, recursive: false, isFile: true, protectStartup: false);
                if (success)
                {
                    removed++;
                    bytes += size;
                }
                else
                {
                    warnings.Add($"{fi.Name}: {error}");
                }
            }
            catch (Exception ex)
            {
                warnings.Add($"{Path.GetFileName(target)}: {ex.Message}");
            }
        }

        // Success is true even when every target was blocked or failed; the details are in
        // Warnings.
        return new ElevatedHelperResponse
        {
            Success = true,
            ItemsAffected = removed,
            BytesAffected = bytes,
            Warnings = warnings,
            Message = $"Cleaned {removed} expired file(s) from Windows Temp."
        };
    }

    private static async Task<ElevatedHelperResponse> HandleAnalyzeWinSxSAsync(ActionLogService log)
    {
        var diskSvc = new DiskCleanupService(log);
        var report = await diskSvc.AnalyzeWinSxSLocalElevatedAsync();
        // The whole report is serialized into DataJson, while Summary doubles as the message.
        return new ElevatedHelperResponse { Success = report.Success, Message = report.Summary, DataJson = JsonSerializer.Serialize(report, JsonOpts) };
    }

    private static async Task<ElevatedHelperResponse> HandleCleanWinSxSAsync(ActionLogService log)
    {
        var diskSvc = new DiskCleanupService(log);
        var result = await diskSvc.RunSafeWinSxSCleanupLocalElevatedAsync();
        return new ElevatedHelperResponse { Success = result.Success, ItemsAffected = result.ItemsAffected, Message = result.Message };
    }

    private static async Task<ElevatedHelperResponse> HandleIntegrityCheckAsync(ActionLogService log, string mode)
    {
        var svc = new FileSystemHealthService(log);
        var result = await svc.RunIntegrityCheckLocalElevatedAsync(mode);
        // The mode string ("dism" or "sfc") is passed straight through, and the full result goes
        // into DataJson.
        return new ElevatedHelperResponse { Success = result.Success, Message = result.Summary, DataJson = JsonSerializer.Serialize(result, JsonOpts) };
    }

    private static async Task<ElevatedHelperResponse> HandleReadBootTimelineAsync(ActionLogService log)
    {
        var svc = new DiagnosticsTimelineService(log);
        var result = await svc.LoadTimelineAsync();
        // Success is always true here; an exception from LoadTimelineAsync propagates up to Main
        // instead.
        return new ElevatedHelperResponse { Success = true, DataJson = JsonSerializer.Serialize(result, JsonOpts) };
    }

    private static ElevatedHelperResponse HandleRepairHklmAppPaths(ElevatedHelperRequest req)
    {
        int fixedCount = 0;
        var warnings = new List<string>();
        foreach (string subKey in req.Targets.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Defense in depth: never trust the caller's scope blindly.
            if (!RegistryRepairService.IsWhitelistedRepairSubKey("HKLM", subKey))
            {
                warnings.Add($"Blocked non-whitelisted HKLM subkey: {subKey}");
                continue;
            }
            try
            {
                // The whole subtree is removed, and a subkey that is already missing does not
                // throw, so it is counted as fixed too.
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
                fixedCount++;
            }
            catch (Exception ex)
            {
                warnings.Add($"{subKey}: {ex.Message}");
            }
        }
        // Success requires at least one deletion, so an empty Targets list or all-blocked input
        // reports failure.
        return new ElevatedHelperResponse
        {
            Success = fixedCount > 0,
            ItemsAffected = fixedCount,
            Warnings = warnings,
            Message = fixedCount > 0 ? $"Safely repaired {fixedCount} HKLM App Path(s)." : "No HKLM App Paths were modified."
        };
    }

    private static ElevatedHelperResponse HandleToggleHklmStartup(ElevatedHelperRequest req)
    {
        string approvedSubKey = req.Parameters.TryGetValue("approvedSubKey", out var s) ? s : string.Empty;
        string valueName = req.Parameters.TryGetValue("valueName", out var v) ? v : string.Empty;
        // Enable is true only when the parameter exists and parses as true; a missing or
        // unparsable value disables the entry.
        bool enable = req.Parameters.TryGetValue("enable", out var es) && bool.TryParse(es, out var en) && en;

        // Defense in depth: allowlist only the StartupApproved families the service uses.
        if (!StartupAndShellService.IsAllowedApprovedSubKey(approvedSubKey))
        {
            return new() { Success = false, Message = "Blocked non-whitelisted StartupApproved registry key." };
        }
        // A blank value name is refused along with protected entries; the second argument to the
        // protection check is always empty here.
        if (string.IsNullOrWhiteSpace(valueName) || StartupAndShellService.IsProtectedStartupEntry(valueName, string.Empty))
        {
            return new() { Success = false, Message = "Blocked protected OS or antivirus startup item." };
        }

        try
        {
            // CreateSubKey opens the key writable, or creates it when absent, before the binary
            // value is written.
            using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(approvedSubKey, true);
            key.SetValue(valueName, StartupAndShellService.BuildStartupApprovedBytes(enable), Microsoft.Win32.RegistryValueKind.Binary);
            return new() { Success = true, ItemsAffected = 1, Message = $"Updated machine startup item '{valueName}' ({(enable ? "enabled" : "disabled")})." };
        }
        catch (Exception ex)
        {
            return new() { Success = false, Message = ex.Message };
        }
    }

    private static async Task<ElevatedHelperResponse> HandleExportDriverBackupAsync(ActionLogService log)
    {
        var driverSvc = new DriverManagerService(log, null);
        var result = await driverSvc.ExportDriverBackupLocalElevatedAsync();
        // DataJson carries the undo id as a plain string rather than JSON, or empty when the
        // result has none.
        return new ElevatedHelperResponse { Success = result.Success, ItemsAffected = result.ItemsAffected, Message = result.Message, DataJson = result.UndoId ?? string.Empty };
    }
}
