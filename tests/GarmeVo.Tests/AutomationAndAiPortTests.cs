/*
 * Tests the automation scheduler and the AI tool port together. Each test instance builds them
 * over its own temporary folder and action log. Every service the tests create goes into _owned
 * and is disposed before the folder is deleted. Every event either service raises is captured into
 * _events through Record. The AI port gets its own AutomationService, auto-start off and a premium
 * check that always answers true. The tests therefore drive its token check, tool filtering,
 * approval wait and loopback HTTP listener directly.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using GarmeVo.Core.Models;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;

namespace GarmeVo.Tests;

/// <summary>The services built by the test, with Premium given by the test's own delegate.</summary>
public sealed class AutomationAndAiPortTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance a uniquely named folder, so preferences,
    /// logs and task state written by one test are not seen by another.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("garmevo-auto-").FullName;
    private readonly ActionLogService _log;
    /// <summary>
    /// Record adds to this list under a lock on the list itself, so callbacks arriving from
    /// different threads add one entry at a time.
    /// </summary>
    private readonly List<(string Event, object? Data)> _events = new();
    /// <summary>
    /// Services that need disposing; Dispose runs them in the order they were created, before the
    /// folder is removed.
    /// </summary>
    private readonly List<IDisposable> _owned = new();

    public AutomationAndAiPortTests() => _log = new ActionLogService(customBaseDirectory: _folder);

    public void Dispose()
    {
        // Services are disposed first so they let go of files in the folder. An IOException from
        // the recursive delete is then swallowed so cleanup cannot fail a test.
        _owned.ForEach(o => o.Dispose());
        try { Directory.Delete(_folder, recursive: true); } catch (IOException) { }
    }

    private void Record(string name, object? data)
    {
        lock (_events) _events.Add((name, data));
    }

    private AutomationService NewAutomation()
    {
        // startBackgroundScheduler false keeps tasks from running on a timer, so only explicit
        // RunTaskNowAsync calls run anything. Each call builds a new instance over the same
        // folder, which the persistence test relies on.
        var automation = new AutomationService(_log, new PreferencesService(_folder), new SystemHealthService(_log), new WingetUpdateService(_log),
            new DriverManagerService(_log), new DiskCleanupService(_log), new StartupAndShellService(_log), new DuplicateFinderService(_log),
            new ReportAndRecoveryService(_log), Record, startBackgroundScheduler: false);
        _owned.Add(automation);
        return automation;
    }

    private AiMcpServerService NewAiPort()
    {
        // isPremiumActive always returns true so premium checks pass, and allowAutoStart false
        // keeps the listener off until SetEnabledAndPort. The inner NewAutomation call also
        // registers its service in _owned.
        var aiPort = new AiMcpServerService(_log, new SystemHealthService(_log), new DiskCleanupService(_log), new WingetUpdateService(_log),
            new AppInventoryAndUnusedService(_log), new DriverManagerService(_log), new RegistryRepairService(_log), new StartupAndShellService(_log),
            new DuplicateFinderService(_log), new RestorePointService(_log), NewAutomation(), Record, _folder, allowAutoStart: false,
            isPremiumActive: () => true);
        _owned.Add(aiPort);
        return aiPort;
    }

    private static string Rpc(string method, object? @params = null) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 7, method, @params });

    private static JsonElement Json(object payload) => JsonSerializer.SerializeToElement(payload);

    /// <summary>
    /// Tool results carry their output as JSON text in result.content[0].text; this reads that
    /// string and parses it into its own element.
    /// </summary>
    private static JsonElement ToolText(object payload) =>
        JsonDocument.Parse(Json(payload).GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement;

    [Fact]
    public async Task RunTaskNow_RecordsHistoryAndRaisesStatus()
    {
        var automation = NewAutomation();
        // The scan result depends on the machine it runs on, so either outcome status is accepted.
        var entry = await automation.RunTaskNowAsync("scheduled_system_scan");

        Assert.Contains(entry.Status, new[] { "Completed", "Attention Needed" });
        Assert.StartsWith("Health Score", entry.Summary);
        // With a single run the dashboard history holds only this entry. The same run is also
        // written to the shared action log under the action type Run:scheduled_system_scan.
        Assert.Equal("scheduled_system_scan", automation.GetDashboardState().History[0].TaskId);
        Assert.Equal(2, _events.Count(e => e.Event == "automation.status"));
        Assert.Contains(await _log.GetHistoryAsync(), h => h.ActionType == "Run:scheduled_system_scan");
    }

    [Fact]
    public void ProfileAndTaskChanges_PersistAcrossAServiceOnTheSameFolder()
    {
        var first = NewAutomation();
        first.ApplyProfile("proactive_care");
        first.UpdateTask("scheduled_health_report", enabled: true, frequency: "Every3Days");

        // The second instance only reads the folder, so the profile and task values asserted here
        // can only come from what the first instance saved.
        var settings = NewAutomation().GetDashboardState().Settings;
        Assert.Equal("proactive_care", settings.ActiveProfileId);
        var task = settings.Tasks.Single(t => t.Id == "scheduled_health_report");
        Assert.Equal((true, "Every3Days"), (task.Enabled, task.Frequency));
        // Enabling the task with a frequency gives it a next run time even though no background
        // scheduler is running.
        Assert.NotNull(task.NextRunUtc);
    }

    [Fact]
    public async Task Agent_TokenOpensTheToolsAndAWrongTokenIsRefused()
    {
        var aiPort = NewAiPort();
        // The agent is granted only read_health and navigate_ui. The bearer token is handed out
        // once at creation, so the test keeps it for every later call.
        var created = aiPort.CreateAgent("Test agent", "test", new List<string> { "read_health", "navigate_ui" });
        Assert.True(created.Success);
        var token = created.OneTimeBearerToken!;

        var (status, list) = await aiPort.ProcessMcpRequestAsync(token, Rpc("tools/list"));
        Assert.Equal(200, status);
        // The listed tools follow the granted permissions: navigate_ui exposes
        // garmevo_navigate_view, while the disk cleanup request tool is absent for this permission
        // set.
        var tools = Json(list).GetProperty("result").GetProperty("tools").EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
        Assert.Contains("garmevo_navigate_view", tools);
        Assert.DoesNotContain("garmevo_request_disk_cleanup", tools);

        var (_, navigated) = await aiPort.ProcessMcpRequestAsync(token, Rpc("tools/call", new { name = "garmevo_navigate_view", arguments = new { view = "Cleanup" } }));
        // The requested view Cleanup comes back lower-cased as cleanup, and the navigation is also
        // raised as an ai.navigate event.
        Assert.Equal("cleanup", ToolText(navigated).GetProperty("navigatedTo").GetString());
        Assert.Contains(_events, e => e.Event == "ai.navigate");

        // Appending one character makes the token wrong. The port then answers 401 instead of the
        // tool list and records a Blocked (Auth) audit entry.
        var (denied, _) = await aiPort.ProcessMcpRequestAsync(token + "x", Rpc("tools/list"));
        Assert.Equal(401, denied);
        Assert.Contains(aiPort.GetDashboardState().AuditLog, a => a.Decision == "Blocked (Auth)");
    }

    [Fact]
    public async Task SensitiveTool_WaitsForTheUsersDecision()
    {
        var aiPort = NewAiPort();
        var token = aiPort.CreateAgent("Test agent", "test", new List<string> { "install_updates" }).OneTimeBearerToken!;

        // The call is started but not awaited, so the test can see it parked on a pending
        // approval.
        var call = aiPort.ProcessMcpRequestAsync(token, Rpc("tools/call", new { name = "garmevo_request_create_restore_point", arguments = new { description = "before test" } }));
        // WaitFor polls the dashboard until exactly one pending approval shows up. Only then is
        // the call checked as still unfinished.
        var pending = await WaitFor(() => aiPort.GetDashboardState().PendingApprovals.SingleOrDefault());
        Assert.False(call.IsCompleted);
        Assert.Contains(_events, e => e.Event == "ai.approvalRequired");

        // Denying the approval releases the waiting call. WaitAsync bounds the wait to ten
        // seconds, so a call that never wakes fails the test instead of hanging it.
        aiPort.ResolveApproval(pending.ApprovalId, approved: false);
        var (status, payload) = await call.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(200, status);
        // A denial still returns status 200; the refusal is carried as isError inside the JSON-RPC
        // result, and the audit log records Denied by User.
        Assert.True(Json(payload).GetProperty("result").GetProperty("isError").GetBoolean());
        Assert.Contains(aiPort.GetDashboardState().AuditLog, a => a.Decision == "Denied by User");
    }

    [Fact]
    public async Task LoopbackListener_AnswersHealthAndMcpOverHttp()
    {
        var aiPort = NewAiPort();
        var token = aiPort.CreateAgent("Test agent", "test", new List<string> { "read_health" }).OneTimeBearerToken!;
        int port = FreePort();
        // Enabling with a port starts the loopback listener; if it did not start, the assert
        // message shows LastServerError.
        var state = aiPort.SetEnabledAndPort(true, port);
        Assert.True(state.ServerRunning, state.LastServerError);

        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
        // /health is fetched without any token and reports the MCP endpoint URL built from the
        // loopback address and chosen port.
        var health = JsonDocument.Parse(await http.GetStringAsync("/health")).RootElement;
        Assert.Equal($"http://127.0.0.1:{port}/mcp", health.GetProperty("endpoint").GetString());

        using var request = new HttpRequestMessage(HttpMethod.Post, "/mcp") { Content = new StringContent(Rpc("tools/list"), System.Text.Encoding.UTF8, "application/json") };
        // Over HTTP the bearer token travels in the Authorization header, where the direct
        // ProcessMcpRequestAsync calls take it as an argument.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("garmevo_get_system_health", await response.Content.ReadAsStringAsync());

        // Disabling is called without a port and must leave the listener stopped.
        Assert.False(aiPort.SetEnabledAndPort(false).ServerRunning);
    }

    private static int FreePort()
    {
        // Binding port 0 lets the OS choose a free loopback port. The port is read back and the
        // probe stopped so the service can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<T> WaitFor<T>(Func<T?> read) where T : class
    {
        // Polls up to 200 times at 25 ms, about five seconds in all, and returns the first
        // non-null value. The class constraint lets the is-pattern treat null as not yet arrived,
        // and running out throws TimeoutException.
        for (int i = 0; i < 200; i++)
        {
            if (read() is T value) return value;
            await Task.Delay(25);
        }
        throw new TimeoutException("Nothing arrived.");
    }
}
