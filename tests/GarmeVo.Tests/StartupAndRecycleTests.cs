/*
 * Tests cover static helpers of the startup and shell service: the allowed StartupApproved
 * subkeys, protected startup entries, the enable/disable byte value, and how quarantine manifests
 * are recognised and read.
 */
using GarmeVo.Core.Services;

namespace GarmeVo.Tests;

public class StartupAndRecycleTests
{
    private const string Approved = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>
    /// Only the Run, Run32 and StartupFolder keys pass, compared case-insensitively. Traversal
    /// segments, deeper subkeys, a hive prefix, the plain Run key and the bare base path all fail.
    /// </summary>
    [Theory]
    [InlineData(Approved + "Run", true)]
    [InlineData(Approved + "Run32", true)]
    [InlineData(Approved + "StartupFolder", true)]
    [InlineData(@"SOFTWARE\MICROSOFT\WINDOWS\CURRENTVERSION\EXPLORER\STARTUPAPPROVED\RUN", true)]
    [InlineData(Approved + @"Run\..\..\..\Policies", false)]
    [InlineData(Approved + @"Run\Sub", false)]
    [InlineData(@"HKLM\" + Approved + "Run", false)]
    [InlineData(@"Software\Microsoft\Windows\CurrentVersion\Run", false)]
    [InlineData(Approved, false)]
    [InlineData("", false)]
    public void ApprovedSubKey_OnlyTheThreeStartupApprovedKeys(string subKey, bool allowed) =>
        Assert.Equal(allowed, StartupAndShellService.IsAllowedApprovedSubKey(subKey));

    /// <summary>
    /// Names must match whole, ignoring case, so SecurityHealthX fails. A roaming-profile program
    /// with arguments is not protected.
    /// </summary>
    [Theory]
    [InlineData("SecurityHealth", "", true)]
    [InlineData("securityhealth", "", true)]
    [InlineData("Windows Defender", "", true)]
    [InlineData("ctfmon", @"C:\Windows\System32\ctfmon.exe", true)]
    [InlineData("Spotify", @"""C:\Users\u\AppData\Roaming\Spotify\Spotify.exe"" /minimized", false)]
    [InlineData("SecurityHealthX", "", false)]
    [InlineData("", "", false)]
    public void ProtectedEntry_ByWindowsNames(string name, string command, bool protectedOs) =>
        Assert.Equal(protectedOs, StartupAndShellService.IsProtectedStartupEntry(name, command));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ApprovedBytes_TwelveBytesWithStateAndFiletimeWhenDisabled(bool enable)
    {
        var before = DateTime.UtcNow.AddSeconds(-1);
        var bytes = StartupAndShellService.BuildStartupApprovedBytes(enable);

        // Byte 0 is 2 when enabled and 3 when disabled, and bytes 1 to 3 are zero. Bytes 4 to 11
        // hold a FILETIME: zero when enabled, the current UTC time (within a second) when
        // disabled.
        Assert.Equal(12, bytes.Length);
        Assert.Equal(enable ? 0x02 : 0x03, bytes[0]);
        Assert.All(bytes[1..4], b => Assert.Equal(0, b));
        long fileTime = BitConverter.ToInt64(bytes, 4);
        if (enable)
            Assert.Equal(0, fileTime);
        else
            Assert.InRange(DateTime.FromFileTimeUtc(fileTime), before, DateTime.UtcNow.AddSeconds(1));
    }

    /// <summary>
    /// The match is on the .manifest.json suffix, ignoring case. Empty input is passed as is,
    /// because combining it with the temp path would give the temp folder itself.
    /// </summary>
    [Theory]
    [InlineData("Zoom.lnk.manifest.json", true)]
    [InlineData("ZOOM.LNK.MANIFEST.JSON", true)]
    [InlineData("Zoom.lnk", false)]
    [InlineData("manifest.json.lnk", false)]
    [InlineData("", false)]
    public void QuarantineManifest_IsRecognisedByItsSuffix(string fileName, bool isManifest) =>
        Assert.Equal(isManifest, StartupAndShellService.IsQuarantineManifestFile(
            fileName.Length == 0 ? fileName : Path.Combine(Path.GetTempPath(), fileName)));

    /// <summary>
    /// The manifest sits beside the item, at its path plus .manifest.json. Property names match in
    /// any case, and malformed JSON or a missing manifest both give null.
    /// </summary>
    [Theory]
    [InlineData("""{"originalFileName":"Zoom.lnk"}""", "Zoom.lnk")]
    [InlineData("""{"OriginalFileName":"Teams.exe"}""", "Teams.exe")]
    [InlineData("not json", null)]
    [InlineData(null, null)]
    public void QuarantineManifest_IsReadFromBesideTheItem(string? manifestJson, string? expected)
    {
        var dir = Directory.CreateTempSubdirectory("startup-quarantine-");
        try
        {
            var item = Path.Combine(dir.FullName, "item-0001");
            File.WriteAllText(item, "x");
            if (manifestJson != null) File.WriteAllText(item + ".manifest.json", manifestJson);

            Assert.Equal(expected, StartupAndShellService.ReadQuarantineManifest(item)?.OriginalFileName);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
