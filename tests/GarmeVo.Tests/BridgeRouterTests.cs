/*
 * Drives the bridge router through a RouterFixture, sending named actions with anonymous payloads
 * and reading back the data of each reply. Tests create their own folders under the fixture's
 * folder. They check storage measurement, duplicate detection, recovery history, crash reports,
 * licence status, preferences, and the router's error and premium refusals.
 */
using GarmeVo.Core.Models;
using GarmeVo.Core.Services;

namespace GarmeVo.Tests;

public class BridgeRouterTests : IDisposable
{
    /// <summary>
    /// One fixture per test instance; Dispose hands all cleanup to it.
    /// </summary>
    private readonly RouterFixture _app = new();

    public void Dispose() => _app.Dispose();

    private string MakeFolder(params (string Name, string Content)[] files)
    {
        // Each call makes a new folder named from the first eight hex digits of a GUID. Each file
        // is then written after creating any subfolder its relative name contains, such as sub for
        // sub/b.bin.
        var folder = Directory.CreateDirectory(Path.Combine(_app.Folder, "data-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        foreach (var (name, content) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, name))!);
            File.WriteAllText(Path.Combine(folder, name), content);
        }
        return folder;
    }

    [Fact]
    public async Task StorageScan_MeasuresTheFolder()
    {
        // Single-byte characters make sizes exact: 3000 plus 5000 bytes gives the 8000 total. The
        // sub folder holds the larger file, so it ranks first with one file, and a.txt ranks
        // second.
        var folder = MakeFolder(("a.txt", new string('a', 3000)), ("sub/b.bin", new string('b', 5000)));
        var map = await _app.Ok("storage.scan", new { rootPath = folder });
        Assert.Equal(8000, map.GetProperty("totalBytesMeasured").GetInt64());
        var top = map.GetProperty("topItems");
        Assert.Equal(("sub", 5000L, 1), (top[0].GetProperty("name").GetString(), top[0].GetProperty("sizeBytes").GetInt64(), top[0].GetProperty("fileCount").GetInt32()));
        Assert.Equal("a.txt", top[1].GetProperty("name").GetString());
    }

    [Fact]
    public async Task StorageMap_StopsABranchAtItsFileCap()
    {
        var folder = MakeFolder(("big/1.txt", "a"), ("big/2.txt", "b"), ("big/3.txt", "c"));
        // Three files in one branch with a cap of two: the branch reports a FileCount of 2, so
        // counting stops at the cap.
        var map = await new StorageMapService().ScanFolderMapAsync(folder, maxFilesPerBranch: 2);
        Assert.Equal(2, Assert.Single(map.TopItems).FileCount);
    }

    [Fact]
    public async Task DuplicatesScanAndPreview_FindIdenticalFiles()
    {
        var content = new string('x', 20000);
        // one.txt and two/copy.txt share content, while other.txt only matches their size. Exact
        // mode therefore finds one group of two, and the reclaimable total is one extra copy of
        // 20000 bytes.
        var folder = MakeFolder(("one.txt", content), ("two/copy.txt", content), ("other.txt", new string('y', 20000)));
        var scan = await _app.Ok("duplicates.scan", new { rootFolder = folder, minSizeBytes = 1024, mode = "exact" });
        var group = Assert.Single(scan.GetProperty("groups").EnumerateArray());
        Assert.Equal(2, group.GetProperty("files").GetArrayLength());
        Assert.Equal(20000, scan.GetProperty("totalReclaimableBytes").GetInt64());

        var preview = await _app.Ok("duplicates.preview", new { fullPath = Path.Combine(folder, "one.txt") });
        Assert.Equal("one.txt", preview.GetProperty("fileName").GetString());
        Assert.Equal(20000, preview.GetProperty("sizeBytes").GetInt64());
    }

    [Fact]
    public async Task RecoveryHistoryAndBackups_ListWhatWasLogged()
    {
        // The entry is written straight through the fixture's log, so recovery.history must read
        // from that same store.
        await _app.Log.RecordAsync(new ActionLogEntry { Category = "DiskCleanup", ActionType = "Clean", Summary = "Removed 3 files", ItemsCount = 3 });
        var history = await _app.Ok("recovery.history", new { limit = 10 });
        Assert.Equal("Removed 3 files", Assert.Single(history.EnumerateArray()).GetProperty("summary").GetString());

        var backups = await _app.Ok("recovery.listBackups");
        // Nothing was backed up in this folder, so only the array shape of the reply is checked.
        Assert.Equal(System.Text.Json.JsonValueKind.Array, backups.ValueKind);
    }

    [Fact]
    public async Task CrashListAndGet_ShowARecordedException()
    {
        // The window's own crash service records into the same data folder.
        var recorder = new CrashReportService(_app.Log.BaseDirectory, "1.0.0");
        // RecordException returns the report it wrote, whose Id both crash.list and crash.get must
        // answer with.
        var report = recorder.RecordException(new InvalidOperationException("boom"), "ui", fatal: false);
        Assert.NotNull(report);

        var list = await _app.Ok("crash.list");
        Assert.Equal(report.Id, Assert.Single(list.EnumerateArray()).GetProperty("id").GetString());
        var full = await _app.Ok("crash.get", new { id = report.Id });
        // EndsWith accepts the exception type whether or not it is stored with its namespace.
        Assert.EndsWith("InvalidOperationException", full.GetProperty("exceptionType").GetString());
    }

    [Fact]
    public async Task LicenceStatus_OnAFreshFolderIsTheProvisionalTrialWithAccess()
    {
        // A fresh folder holds no licence or trial, so status is the provisional trial: access
        // granted, premium not.
        var status = await _app.Ok("licence.status");
        Assert.True(status.GetProperty("hasAccess").GetBoolean());
        Assert.False(status.GetProperty("isPremium").GetBoolean());
        Assert.Equal("provisional", status.GetProperty("trialState").GetString());
    }

    [Fact]
    public async Task AppAbout_AnswersTheProgramsDetails()
    {
        var about = await _app.Ok("app.about");
        Assert.Equal(System.Text.Json.JsonValueKind.Object, about.ValueKind);
        Assert.NotEmpty(about.EnumerateObject());
    }

    [Fact]
    public async Task PreferencesSave_IsReadBackAndAppliesTheTrayMonitor()
    {
        // The settings go under a nested preferences object. After saving, the router applies the
        // language and the tray monitor flag, which the fixture captures in TraySettings.
        await _app.Ok("preferences.save", new { preferences = new { language = "fr", trayMonitorEnabled = true, excludedAppUpdateIds = new[] { "Mozilla.Firefox" } } });

        var prefs = await _app.Ok("preferences.get");
        Assert.Equal("fr", prefs.GetProperty("language").GetString());
        Assert.Equal("Mozilla.Firefox", prefs.GetProperty("excludedAppUpdateIds")[0].GetString());
        Assert.Equal("fr", _app.Router.GetCurrentLanguage());
        // The most recent tray setting recorded must be the enabled value from this save.
        Assert.True(_app.TraySettings.Last());
    }

    [Fact]
    public async Task ErrorPaths_UnknownActionAndMissingPayload()
    {
        // An unknown action name fails with the unknown_action code; crash.get sent with no
        // payload fails with a message naming the required id field.
        var (unknown, _) = await _app.Send("cleanup.explode");
        Assert.Equal((false, "unknown_action"), (unknown.Ok, unknown.Error));

        var (blank, _) = await _app.Send("crash.get");
        Assert.False(blank.Ok);
        Assert.Contains("'id' is required", blank.Error);
    }

    [Theory]
    [InlineData("automation.runTaskNow", "automation")]
    [InlineData("ai.createAgent", "ai_port")]
    public async Task PremiumActions_AreRefusedWithoutPremium(string action, string feature)
    {
        // One payload carries the fields both actions need. Without premium in the fixture, each
        // action is refused with premium_required: plus the feature name, which is also returned
        // in data.feature.
        var (response, data) = await _app.Send(action, new { taskId = "scheduled_system_scan", name = "Agent", permissions = new[] { "read_health" } });
        Assert.Equal((false, "premium_required:" + feature), (response.Ok, response.Error));
        Assert.Equal(feature, data.GetProperty("feature").GetString());
    }
}
