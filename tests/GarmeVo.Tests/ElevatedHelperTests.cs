/*
 * Calls the elevated helper's Main and its allowlisted executor in-process to check what it
 * refuses before acting on the system. Run builds a request with a case-insensitive parameter map
 * and the given targets, so each test states only an action, its parameters and paths.
 */
using GarmeVo.Core.Safety;
using HelperProgram = GarmeVo.ElevatedHelper.Program;

namespace GarmeVo.Tests;

public class ElevatedHelperTests
{
    /// <summary>
    /// A missing parameter map is replaced by an empty one that compares keys ignoring case.
    /// </summary>
    private static Task<ElevatedHelperResponse> Run(string action, Dictionary<string, string>? parameters = null, params string[] targets) =>
        HelperProgram.ExecuteAllowlistedAsync(new ElevatedHelperRequest
        {
            Action = action,
            Parameters = parameters ?? new(StringComparer.OrdinalIgnoreCase),
            Targets = targets.ToList()
        });

    /// <summary>
    /// Main exits with code 2 for no arguments, a pipe flag with no value, an unaccepted pipe name,
    /// or a blank one.
    /// </summary>
    [Theory]
    [InlineData()]
    [InlineData("--pipe")]
    [InlineData("--pipe", "Other_Pipe")]
    [InlineData("--pipe", " ")]
    public async Task Main_ExitsTwoWithoutAValidPipeName(params string[] args) =>
        Assert.Equal(2, await HelperProgram.Main(args));

    [Fact]
    public async Task RefusesAnUnlistedActionAndAnInvalidDataFolderBeforeRunning()
    {
        var unlisted = await Run("format_disk");
        Assert.False(unlisted.Success);
        Assert.Contains("not on the Elevated Helper allowlist", unlisted.Message);

        // A UNC share given as the data folder parameter is refused even though a target path is
        // supplied.
        var badFolder = await Run("clean_windows_temp", new() { ["telsavoDataDir"] = @"\\server\share\Telsavo" }, "/tmp/x.tmp");
        Assert.False(badFolder.Success);
        Assert.Contains("invalid Telsavo data folder", badFolder.Message);
    }

    [Theory]
    [InlineData(@"Software\Microsoft\Windows\CurrentVersion\Run", "Zoom", "Blocked non-whitelisted StartupApproved")]
    [InlineData(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run\..\..\Policies", "Zoom", "Blocked non-whitelisted StartupApproved")]
    [InlineData(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "SecurityHealth", "Blocked protected")]
    [InlineData(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", "", "Blocked protected")]
    public async Task ToggleHklmStartup_RefusesKeysOutsideTheAllowlistAndProtectedEntries(string subKey, string valueName, string expected)
    {
        // Each case is either a subkey outside the StartupApproved key, including one that climbs
        // out through .. segments, or a protected value name, including the empty one. enable is
        // false, so any case that passed would disable a startup entry.
        var response = await Run("toggle_hklm_startup", new() { ["approvedSubKey"] = subKey, ["valueName"] = valueName, ["enable"] = "false" });
        Assert.False(response.Success);
        Assert.Contains(expected, response.Message);
    }

    [Fact]
    public async Task RepairHklmAppPaths_BlocksSubKeysOutsideTheWhitelist()
    {
        // Both targets fall outside the whitelist and each gets its own warning, so the count is 2
        // and the action reports failure.
        var response = await Run("repair_hklm_app_paths", null, @"Software\Microsoft\Windows\CurrentVersion\Run", @"Software\Microsoft\Windows\CurrentVersion\App Paths");
        Assert.False(response.Success);
        Assert.Equal(2, response.Warnings.Count(w => w.StartsWith("Blocked non-whitelisted HKLM subkey")));
    }

    [Fact]
    public async Task CleanWindowsTemp_BlocksPathsOutsideWindowsTemp()
    {
        // The file sits in the user temp folder, not Windows Temp, so the helper must leave it in
        // place; the finally block removes it whatever the outcome.
        var outside = Path.Combine(Path.GetTempPath(), "garmevo-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllText(outside, "keep");
        try
        {
            var response = await Run("clean_windows_temp", null, outside);
            Assert.Equal(0, response.ItemsAffected);
            Assert.Contains(response.Warnings, w => w.StartsWith("Blocked path outside Windows Temp"));
            Assert.True(File.Exists(outside));
        }
        finally
        {
            File.Delete(outside);
        }
    }
}
