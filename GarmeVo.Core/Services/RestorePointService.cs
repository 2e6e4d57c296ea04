using System.Management;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// Creates Windows System Restore points through WMI (SystemRestore in root\default), via the
/// Elevated Helper when the app is not running as Administrator.
/// </summary>
public sealed class RestorePointService
{
    /// <summary>RestorePointType MODIFY_SETTINGS, the type the Elevated Helper also uses.</summary>
    private const int ModifySettings = 12;
    /// <summary>EventType BEGIN_SYSTEM_CHANGE.</summary>
    private const int BeginSystemChange = 100;
    private const string DefaultDescription = "Telsavo Safety Point";

    private readonly ActionLogService _log;

    public RestorePointService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Creates a restore point, asking for Administrator approval (UAC) through the Elevated Helper
    /// when needed.
    /// </summary>
    public async Task<SafetyActionResult> CreateRestorePointAsync(string description)
    {
        if (ElevationHelper.IsAdministrator())
        {
            return await CreateRestorePointLocalElevatedAsync(description, ModifySettings);
        }

        // The helper records the action in this log's folder, so nothing is recorded here.
        var helper = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest
        {
            Action = ElevatedActions.CreateRestorePoint,
            Parameters =
            {
                ["description"] = string.IsNullOrWhiteSpace(description) ? DefaultDescription : description.Trim(),
                [ActionLogService.ElevatedDataDirParameter] = _log.BaseDirectory
            }
        });
        return new SafetyActionResult { Success = helper.Success, RequiresElevation = helper.UserCancelledUac, ItemsAffected = helper.ItemsAffected, Message = helper.Message };
    }

    /// <summary>
    /// Creates the restore point in this (already elevated) process.
    /// </summary>
    public async Task<SafetyActionResult> CreateRestorePointLocalElevatedAsync(string description, int restorePointType)
    {
        if (!ElevationHelper.IsAdministrator())
        {
            return new SafetyActionResult { Success = false, RequiresElevation = true, Message = "Creating a System Restore point requires Administrator approval." };
        }

        var name = string.IsNullOrWhiteSpace(description) ? DefaultDescription : description.Trim();
        var result = await Task.Run(() =>
        {
            try
            {
                // Windows makes at most one restore point per 24 hours by default and still returns 0
                // when it skips one, so the newest sequence number is compared before and after.
                var before = LatestSequenceNumber();

                using var restore = new ManagementClass(new ManagementScope(@"\\.\root\default"), new ManagementPath("SystemRestore"), null);
                using var input = restore.GetMethodParameters("CreateRestorePoint");
                input["Description"] = name;
                input["RestorePointType"] = restorePointType;
                input["EventType"] = BeginSystemChange;
                using var output = restore.InvokeMethod("CreateRestorePoint", input, null);
                var code = Convert.ToUInt32(output["ReturnValue"] ?? 1u);
                if (code != 0)
                {
                    return new SafetyActionResult
                    {
                        Success = false,
                        Message = $"Windows did not create the restore point (code {code}). Check that System Protection is turned on for the Windows drive."
                    };
                }

                var after = LatestSequenceNumber();
                if (before.HasValue && after == before)
                {
                    return new SafetyActionResult
                    {
                        Success = false,
                        Message = "Windows skipped the new restore point because one was already created in the last 24 hours. That earlier point can still be used."
                    };
                }

                return new SafetyActionResult { Success = true, ItemsAffected = 1, Message = $"Created the System Restore point '{name}'." };
            }
            catch (Exception ex)
            {
                _log.LogError("RestorePointService", ex);
                return new SafetyActionResult { Success = false, Message = $"Could not create a System Restore point: {ex.Message}" };
            }
        });

        if (result.Success)
        {
            await _log.RecordAsync(new ActionLogEntry
            {
                Category = "Recovery",
                ActionType = "CreateRestorePoint",
                Summary = $"Created Windows System Restore point '{name}'",
                ItemsCount = 1,
                Reversible = false
            });
        }
        return result;
    }

    /// <summary>
    /// The newest restore point's sequence number; null when none exists or it cannot be read.
    /// </summary>
    private static uint? LatestSequenceNumber()
    {
        try
        {
            var numbers = WmiQuery.Select(@"\\.\root\default", "SELECT SequenceNumber FROM SystemRestore",
                o => Convert.ToUInt32(o["SequenceNumber"] ?? 0u));
            return numbers.Count == 0 ? null : numbers.Max();
        }
        catch
        {
            return null;
        }
    }
}
