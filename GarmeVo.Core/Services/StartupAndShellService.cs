using System.Text.Json;
using GarmeVo.Core.Helpers;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;
using Microsoft.Win32;

namespace GarmeVo.Core.Services;

/// <summary>
/// Programs Windows starts at sign-in: the Run keys (HKCU, HKLM, HKLM 32-bit) and the user and
/// common Startup folders. Items are paused the way Task Manager does it, through the
/// Explorer StartupApproved values; the entries themselves are never removed. Machine-wide items
/// go through the Elevated Helper.
/// </summary>
public sealed class StartupAndShellService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunKey32 = @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedRoot = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string QuarantineManifestSuffix = ".manifest.json";

    /// <summary>
    /// The only StartupApproved subkeys the service and the helper write.
    /// </summary>
    private static readonly string[] ApprovedSubKeys =
    {
        ApprovedRoot + "Run",
        ApprovedRoot + "Run32",
        ApprovedRoot + "StartupFolder"
    };

    /// <summary>
    /// Windows' own and its security entries, which are never paused (Run value names).
    /// </summary>
    private static readonly HashSet<string> ProtectedEntryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "SecurityHealth", "SecurityHealthSystray", "Windows Defender", "WindowsDefender", "MSASCuiL", "ctfmon"
    };

    /// <summary>
    /// Where an item lives. Location is the label items carry and the page sends back.
    /// </summary>
    private sealed record StartupSource(string Location, bool Machine, string? RunSubKey, Environment.SpecialFolder? Folder, string ApprovedSubKey);

    private sealed record StartupEntry(string Name, string Command);

    private static readonly StartupSource[] Sources =
    {
        new("HKCU Run", false, RunKey, null, ApprovedSubKeys[0]),
        new("HKLM Run", true, RunKey, null, ApprovedSubKeys[0]),
        new("HKLM Run (32-bit)", true, RunKey32, null, ApprovedSubKeys[1]),
        new("Startup Folder (User)", false, null, Environment.SpecialFolder.Startup, ApprovedSubKeys[2]),
        new("Startup Folder (All Users)", true, null, Environment.SpecialFolder.CommonStartup, ApprovedSubKeys[2])
    };

    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly ActionLogService _log;

    public StartupAndShellService(ActionLogService log)
    {
        _log = log;
    }

    /// <summary>
    /// Every startup item with its approved state, signature, impact and protection. A source
    /// that cannot be read is logged and skipped; the others are still listed.
    /// </summary>
    public Task<List<StartupItemInfo>> GetStartupItemsAsync()
    {
        return Task.Run(() =>
        {
            var items = new List<StartupItemInfo>();
            foreach (var source in Sources)
            {
                try
                {
                    var hive = source.Machine ? Registry.LocalMachine : Registry.CurrentUser;
                    using var approved = hive.OpenSubKey(source.ApprovedSubKey);
                    foreach (var entry in ReadEntries(source))
                    {
                        try
                        {
                            // No approved value means Windows never paused it; an odd first byte
                            // means paused.
                            bool enabled = approved?.GetValue(entry.Name) is not byte[] { Length: > 0 } state || (state[0] & 1) == 0;
                            var exe = SignatureVerifier.ExtractExecutablePath(entry.Command);
                            var signature = SignatureVerifier.VerifyAuthenticode(exe);
                            long size = File.Exists(exe) ? new FileInfo(exe).Length : 0;
                            bool isProtected = IsProtectedStartupEntry(entry.Name, entry.Command);
                            items.Add(new StartupItemInfo
                            {
                                Name = entry.Name,
                                Publisher = signature.Publisher ?? string.Empty,
                                IsEnabled = enabled,
                                IsProtectedOs = isProtected,
                                SignatureStatus = signature.StatusLabel,
                                ImpactEstimate = EstimateImpact(isProtected, signature.State == SignatureTrustState.Trusted, size),
                                Location = source.Location
                            });
                        }
                        catch
                        {
                            // One unreadable entry must not hide the rest.
                        }
                    }
                }
                catch (Exception ex)
                {
                    _log.LogError("StartupAndShellService", ex);
                }
            }
            return items;
        });
    }

    /// <summary>
    /// Enables or pauses one item, found again by its name and Location label. Current-user items
    /// are written here; machine-wide ones directly when elevated, otherwise through the helper's
    /// toggle_hklm_startup. Protected entries are refused.
    /// </summary>
    public async Task<SafetyActionResult> SetStartupItemEnabledAsync(string name, string location, bool enabled)
    {
        var source = Sources.FirstOrDefault(s => s.Location.Equals(location?.Trim(), StringComparison.OrdinalIgnoreCase));
        if (source == null || string.IsNullOrWhiteSpace(name))
        {
            return new SafetyActionResult { Success = false, Message = "Unknown startup item or location." };
        }

        StartupEntry? entry;
        try
        {
            entry = await Task.Run(() => ReadEntries(source).FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex)
        {
            _log.LogError("StartupAndShellService", ex);
            return new SafetyActionResult { Success = false, Message = "Could not read startup items: " + ex.Message };
        }

        if (entry == null)
        {
            return new SafetyActionResult { Success = false, Message = $"Startup item '{name}' was not found in {source.Location}." };
        }
        if (IsProtectedStartupEntry(entry.Name, entry.Command))
        {
            return new SafetyActionResult { Success = false, Message = "Blocked protected OS or antivirus startup item." };
        }

        if (!source.Machine || ElevationHelper.IsAdministrator())
        {
            try
            {
                await Task.Run(() =>
                {
                    var hive = source.Machine ? Registry.LocalMachine : Registry.CurrentUser;
                    using var key = hive.CreateSubKey(source.ApprovedSubKey, true);
                    key.SetValue(entry.Name, BuildStartupApprovedBytes(enabled), RegistryValueKind.Binary);
                });
            }
            catch (Exception ex)
            {
                _log.LogError("StartupAndShellService", ex);
                return new SafetyActionResult { Success = false, Message = $"Could not update startup item '{entry.Name}': {ex.Message}" };
            }
        }
        else
        {
            var helper = await ElevatedHelperClient.InvokeAsync(new ElevatedHelperRequest
            {
                Action = ElevatedActions.ToggleHklmStartup,
                Parameters =
                {
                    ["approvedSubKey"] = source.ApprovedSubKey,
                    ["valueName"] = entry.Name,
                    ["enable"] = enabled ? "true" : "false",
                    [ActionLogService.ElevatedDataDirParameter] = _log.BaseDirectory
                }
            });
            if (!helper.Success)
            {
                return new SafetyActionResult { Success = false, RequiresElevation = helper.UserCancelledUac, Message = helper.Message };
            }
        }

        var verb = enabled ? "Enabled" : "Disabled";
        await _log.RecordAsync(new ActionLogEntry
        {
            Category = "Startup",
            ActionType = enabled ? "EnableStartupItem" : "DisableStartupItem",
            Summary = $"{verb} startup item '{entry.Name}' ({source.Location})",
            ItemsCount = 1,
            Reversible = true
        });

        return new SafetyActionResult
        {
            Success = true,
            ItemsAffected = 1,
            CanUndo = true,
            Message = $"{verb} startup item '{entry.Name}'. It takes effect at the next sign-in."
        };
    }

    /// <summary>
    /// True only for the three StartupApproved subkeys (Run, Run32, StartupFolder), given
    /// relative to HKLM exactly as the service sends them.
    /// </summary>
    public static bool IsAllowedApprovedSubKey(string subKey)
        => !string.IsNullOrWhiteSpace(subKey) && ApprovedSubKeys.Contains(subKey, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Windows' own startup entries that are never paused: the names in ProtectedEntryNames, and
    /// any command whose program lies in %windir%\System32 and is signed by Microsoft.
    /// </summary>
    public static bool IsProtectedStartupEntry(string name, string command)
    {
        if (!string.IsNullOrWhiteSpace(name) && ProtectedEntryNames.Contains(name.Trim()))
        {
            return true;
        }
        if (string.IsNullOrWhiteSpace(command))
        {
            return false;
        }

        var system32 = Environment.GetFolderPath(Environment.SpecialFolder.System);
        var exe = SignatureVerifier.ExtractExecutablePath(command);
        if (string.IsNullOrWhiteSpace(system32) || !PathGuard.IsPathWithin(exe, system32))
        {
            return false;
        }

        var signature = SignatureVerifier.VerifyAuthenticode(exe);
        return signature.State == SignatureTrustState.Trusted &&
               (signature.Publisher ?? string.Empty).StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The 12-byte StartupApproved value: 0x02 and zeros when enabled; 0x03, three zeros and the
    /// FILETIME (UTC) of the change when disabled, as Windows writes it.
    /// </summary>
    public static byte[] BuildStartupApprovedBytes(bool enable)
    {
        var bytes = new byte[12];
        bytes[0] = enable ? (byte)0x02 : (byte)0x03;
        if (!enable)
        {
            BitConverter.TryWriteBytes(bytes.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        }
        return bytes;
    }

    /// <summary>
    /// True for the manifest file kept beside a quarantined startup file ("name.manifest.json").
    /// </summary>
    public static bool IsQuarantineManifestFile(string path)
        => !string.IsNullOrWhiteSpace(path) &&
           Path.GetFileName(path).EndsWith(QuarantineManifestSuffix, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the manifest beside a quarantined startup file; null when it is missing or unreadable.
    /// </summary>
    public static StartupQuarantineManifest? ReadQuarantineManifest(string path)
    {
        try
        {
            var manifestPath = path + QuarantineManifestSuffix;
            return File.Exists(manifestPath)
                ? JsonSerializer.Deserialize<StartupQuarantineManifest>(File.ReadAllText(manifestPath), JsonOpts)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Protected entries and missing programs are Low; a program of 25 MB or more is High; one of
    /// 5 MB or more, or without a trusted signature, is Medium; the rest are Low.
    /// </summary>
    private static string EstimateImpact(bool isProtected, bool trusted, long sizeBytes)
    {
        if (isProtected || sizeBytes == 0) return "Low";
        if (sizeBytes >= 25L * 1024 * 1024) return "High";
        return sizeBytes >= 5L * 1024 * 1024 || !trusted ? "Medium" : "Low";
    }

    /// <summary>
    /// The entries of one source: Run values with their command lines, or Startup folder files by
    /// file name with their shortcut target (the file itself when it is no shortcut).
    /// </summary>
    private static List<StartupEntry> ReadEntries(StartupSource source)
    {
        var entries = new List<StartupEntry>();
        if (source.RunSubKey != null)
        {
            var hive = source.Machine ? Registry.LocalMachine : Registry.CurrentUser;
            using var run = hive.OpenSubKey(source.RunSubKey);
            if (run == null) return entries;
            foreach (var valueName in run.GetValueNames())
            {
                if (!string.IsNullOrWhiteSpace(valueName) && run.GetValue(valueName) is string command && !string.IsNullOrWhiteSpace(command))
                {
                    entries.Add(new StartupEntry(valueName, command));
                }
            }
            return entries;
        }

        var folder = Environment.GetFolderPath(source.Folder!.Value);
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return entries;
        foreach (var file in Directory.EnumerateFiles(folder))
        {
            var fileName = Path.GetFileName(file);
            if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
            var target = fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                ? ShortcutResolver.ResolveTargetPath(file) ?? file
                : file;
            entries.Add(new StartupEntry(fileName, target));
        }
        return entries;
    }
}
