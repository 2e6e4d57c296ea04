/*
 * Each test gets a temporary folder holding the action log the services write to, removed on
 * dispose with any error ignored. The snapshot test compares against values the test reads itself
 * from DriveInfo and Environment. The score, integrity and DISM tests call the service helpers
 * directly with made-up inputs.
 */
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;

namespace GarmeVo.Tests;

/// <summary>
/// The health snapshot with what .NET reads portably (WMI probes stay unknown off Windows), the
/// score rule, the integrity check's refusal of unknown modes, and its reading of DISM's verdict.
/// </summary>
public sealed class HealthServicesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garmevo-health-").FullName;
    private readonly ActionLogService _log;

    /// <summary>
    /// The action log lives in a data subfolder of the test's temporary folder.
    /// </summary>
    public HealthServicesTests() => _log = new ActionLogService(Path.Combine(_dir, "data"));

    public void Dispose()
    {
        // Any cleanup error is swallowed so a file still held open cannot fail a test.
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    [Fact]
    public async Task CaptureSnapshot_FillsThisMachinesVolumesMemoryUptimeAndScore()
    {
        var snap = await new SystemHealthService(_log).CaptureSnapshotAsync();

        // Every reported volume must be one of the fixed, ready drives DriveInfo lists, matched by
        // drive name, with a usage percentage from 0 to 100.
        var fixedDrives = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.Name);
        Assert.Equal(Environment.MachineName, snap.MachineName);
        Assert.NotEmpty(snap.Volumes);
        Assert.All(snap.Volumes, v => Assert.Contains(v.Name, fixedDrives));
        Assert.All(snap.Volumes, v => Assert.InRange(v.UsedPercent, 0, 100));
        Assert.True(snap.TotalRamBytes > 0);
        Assert.True(snap.UptimeHours > 0);
        // The overall score must equal ComputeScore over the snapshot's own findings, so the
        // snapshot adds no adjustment of its own.
        Assert.Equal(SystemHealthService.ComputeScore(snap.Findings), snap.OverallScore);
        Assert.False(string.IsNullOrEmpty(snap.OverallStatus));
        Assert.False(string.IsNullOrEmpty(snap.HeadlineMessage));
        if (!OperatingSystem.IsWindows())
        {
            // WMI-only values stay unknown rather than invented.
            Assert.Equal((string.Empty, 0.0, 0, false), (snap.CpuName, snap.CpuUsagePercent, snap.PhysicalDisks.Count, snap.Battery.HasBattery));
            Assert.DoesNotContain(snap.Findings, f => f.Module is "Security" or "Recovery");
        }
    }

    /// <summary>
    /// Worked cases: no findings, or only Healthy, give 100. One OptionalSuggestion costs 3, giving
    /// 97. VerifiedProblem, PotentialIssue and OptionalSuggestion together cost 38, giving 62. Four
    /// verified problems plus a potential issue exceed 100 and clamp to 0.
    /// </summary>
    [Theory]
    [InlineData(100)]
    [InlineData(100, SeverityTier.Healthy)]
    [InlineData(97, SeverityTier.OptionalSuggestion)]
    [InlineData(62, SeverityTier.VerifiedProblem, SeverityTier.PotentialIssue, SeverityTier.OptionalSuggestion)]
    [InlineData(0, SeverityTier.VerifiedProblem, SeverityTier.VerifiedProblem, SeverityTier.VerifiedProblem, SeverityTier.VerifiedProblem, SeverityTier.PotentialIssue)]
    public void Score_Is100MinusPenaltiesPerFinding_ClampedAtZero(int expected, params SeverityTier[] severities) =>
        Assert.Equal(expected, SystemHealthService.ComputeScore(severities.Select(s => new FindingItem { Severity = s })));

    [Theory]
    [InlineData("chkdsk")]
    [InlineData("")]
    [InlineData(null)]
    public async Task IntegrityCheck_RefusesAnUnknownMode(string? mode)
    {
        var svc = new FileSystemHealthService(_log);
        // Both the normal and the local elevated entry points are checked with the same mode, null
        // included through the null-forgiving operator.
        foreach (var result in new[] { await svc.RunIntegrityCheckAsync(mode!), await svc.RunIntegrityCheckLocalElevatedAsync(mode!) })
        {
            Assert.False(result.Success);
            Assert.StartsWith("Unknown integrity check", result.Summary);
        }
    }

    [Theory]
    [InlineData("No component store corruption detected.", "found no corruption")]
    [InlineData("The component store is repairable.", "can be repaired")]
    [InlineData("The component store is not repairable.", "cannot repair")]
    public void DismVerdict_ReadsDismsOwnVerdictLine(string verdictLine, string expected)
    {
        // Only the verdict line varies. The surrounding header and closing line are included so
        // DismVerdict must pick the verdict out of the full output.
        var output = "Deployment Image Servicing and Management tool\r\nVersion: 10.0.19041.3636\r\n\r\n" +
                     "Image Version: 10.0.19045.5247\r\n\r\n" + verdictLine + "\r\nThe operation completed successfully.";
        var verdict = FileSystemHealthService.DismVerdict(output);
        // DismVerdict returns a nullable value, so Value is read only after the null check.
        Assert.NotNull(verdict);
        Assert.Contains(expected, verdict.Value.Summary);
    }
}
