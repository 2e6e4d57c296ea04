/*
 * Unit tests feed hand-built text to three parsers and a registry backup validator and check only
 * what they return. The proposal parser splits an assistant reply into display text and vetted
 * action proposals. The winget parser reads fixed-width upgrade tables, and the driver parser
 * reads pnputil enumeration blocks.
 */
using GarmeVo.Core.Ai;
using GarmeVo.Core.Services;

namespace GarmeVo.Tests;

public class ParserTests
{
    [Fact]
    public void ProposalParser_TakesTaggedBlockAndDropsItsLeadIn()
    {
        // Prose comes first, then a fenced block tagged telsavo-actions holding two entries with
        // the same type and route.
        var raw = "Your disk is nearly full.\n\nHere are the steps:\n```telsavo-actions\n" +
                  """[{"type":"navigate","route":"cleanup","label":"Clean up","reason":"Frees space"},{"type":"navigate","route":"cleanup"}]""" +
                  "\n```";
        var (text, proposals) = AiProposalParser.Parse(raw);
        // Only one proposal is expected back, and it is the first entry, the one with a label.
        var p = Assert.Single(proposals);
        Assert.Equal(("navigate", "cleanup", "Clean up"), (p.Type, p.Route, p.Label));
        // The text keeps the prose before the fence, without the newline that precedes it.
        Assert.Equal("Your disk is nearly full.\n\nHere are the steps:", text);
    }

    /// <summary>
    /// Each payload breaks one rule: a filesystem path as the route, a type other than navigate, an
    /// extra command property, or a label that reads as a shell command. Any one of these must
    /// leave no proposals.
    /// </summary>
    [Theory]
    [InlineData("""[{"type":"navigate","route":"C:\\Windows"}]""")]
    [InlineData("""[{"type":"run","route":"cleanup"}]""")]
    [InlineData("""[{"type":"navigate","route":"cleanup","command":"x"}]""")]
    [InlineData("""[{"type":"navigate","route":"cleanup","label":"run powershell -c x"}]""")]
    public void ProposalParser_RejectsUnsafeProposals(string json)
    {
        var (_, proposals) = AiProposalParser.Parse("Try this:\n```telsavo-actions\n" + json + "\n```");
        Assert.Empty(proposals);
    }

    [Theory]
    [InlineData("```\nreg delete HKLM\\Software /f\n```")]
    [InlineData("```reg delete HKLM\\Software /f```")]
    public void ProposalParser_RemovesDangerousCodeAndFallsBackToDefaultLabel(string block)
    {
        // The array follows the fence bare, with no tag, and one proposal is still expected. The
        // multi-line and single-line fence forms must both be stripped from the text.
        var (text, proposals) = AiProposalParser.Parse("Run this:\n" + block + "\n" +
                                                       """[{"type":"suggest","route":"startup"}]""");
        Assert.DoesNotContain("reg delete", text);
        // The entry has no label, so the expected label comes from the startup route.
        Assert.Equal("Open Startup", Assert.Single(proposals).Label);
    }

    [Fact]
    public void WingetParser_ReadsFixedColumnsAndStopsAtSecondTable()
    {
        // The widths 19, 22, 10 and 11 fix each column's start, for example Id at character 19 and
        // Version at 41.
        static string Row(string name, string id, string version, string available, string source) =>
            name.PadRight(19) + id.PadRight(22) + version.PadRight(10) + available.PadRight(11) + source;
        var output = string.Join("\r\n",
            Row("Name", "Id", "Version", "Available", "Source"),
            new string('-', 67),
            Row("Mozilla Firefox", "Mozilla.Firefox", "120.0", "121.0", "winget"),
            Row("Tool Without Dot", "NoDotId", "1.0", "2.0", "winget"),
            Row("7-Zip", "7zip.7zip", "22.01", "23.01", "winget"),
            "2 upgrades available.",
            new string('-', 67),
            Row("Other App", "Other.App", "1.0", "2.0", "winget"));
        // The row whose id has no dot is skipped, and so is everything after the summary line and
        // the second dash rule. That leaves two of the four data rows.
        var updates = WingetUpdateService.ParseUpgradeOutput(output);
        Assert.Equal(new[] { "Mozilla.Firefox", "7zip.7zip" }, updates.Select(u => u.PackageId));
        var firefox = updates[0];
        Assert.Equal(("Mozilla Firefox", "120.0", "121.0", "winget"), (firefox.Name, firefox.InstalledVersion, firefox.AvailableVersion, firefox.Source));
        Assert.False(string.IsNullOrEmpty(firefox.UpdatePriority));
    }

    [Fact]
    public void PnpUtilParser_FlagsOnlyOlderUnboundVersions()
    {
        static string Block(string oem, string version) =>
            $"Published Name:     {oem}\nOriginal Name:      netdrv.inf\nProvider Name:      Contoso\nClass Name:         Net\nDriver Version:     01/02/2023 {version}\nSigner Name:        Microsoft\n";
        var output = "Microsoft PnP Utility\n\n" + Block("oem1.inf", "9.15.0.0") + "\n" + Block("oem2.inf", "10.2.0.0") + "\n" +
                     Block("oem3.inf", "8.0.0.0") + "\n" + Block("oem4.inf", "7.0.0.0");
        var packages = DriverManagerService.ParsePnpUtilEnumOutput(output, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "oem3.inf" });

        Assert.Equal(4, packages.Count);
        var byName = packages.ToDictionary(p => p.PublishedName);
        Assert.False(byName["oem2.inf"].IsSupersededOld);
        Assert.True(byName["oem1.inf"].IsSupersededOld);
        Assert.False(byName["oem3.inf"].IsSupersededOld);
        Assert.True(byName["oem4.inf"].IsSupersededOld);
        // The date ahead of the version in the Driver Version line is read month first.
        Assert.Equal(new DateTime(2023, 1, 2), byName["oem2.inf"].DriverDate);
        Assert.Equal(("netdrv.inf", "Contoso", "Net", "10.2.0.0"), (byName["oem2.inf"].OriginalName, byName["oem2.inf"].ProviderName, byName["oem2.inf"].ClassName, byName["oem2.inf"].Version));
    }

    /// <summary>
    /// Accepted documents have a Version 5.00 header, with or without a byte order mark, followed
    /// by the user Run key or a machine App Paths key. Rejected are REGEDIT4, key deletion marked
    /// by a leading minus, the machine Run key, class root keys, a header with no key, and empty
    /// text.
    /// </summary>
    [Theory]
    [InlineData("Windows Registry Editor Version 5.00\n\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run]\n\"x\"=\"y\"", true)]
    [InlineData("\uFEFFWindows Registry Editor Version 5.00\r\n[HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\a.exe]", true)]
    [InlineData("REGEDIT4\n[HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run]", false)]
    [InlineData("Windows Registry Editor Version 5.00\n[-HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\CurrentVersion\\Run]", false)]
    [InlineData("Windows Registry Editor Version 5.00\n[HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Windows\\CurrentVersion\\Run]", false)]
    [InlineData("Windows Registry Editor Version 5.00\n[HKEY_CLASSES_ROOT\\exefile\\shell\\open\\command]", false)]
    [InlineData("Windows Registry Editor Version 5.00\n", false)]
    [InlineData("", false)]
    public void RegBackupValidator_AcceptsOnlyWhitelistedKeys(string content, bool valid) =>
        Assert.Equal(valid, RegistryRepairService.ValidateRegBackupDocument(content).IsValid);
}
