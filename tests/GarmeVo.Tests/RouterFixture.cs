/*
 * Send wraps a payload in a request, runs it through the router, and returns the response with its
 * data as JSON. Ok adds a success check. Router events and tray settings are collected into lists
 * for assertions.
 */
using System.Text.Json;
using GarmeVo.App.Bridge;
using GarmeVo.Core.Safety;

namespace GarmeVo.Tests;

/// <summary>A router on a temporary data folder, wired to recording delegates as the window wires it.</summary>
public sealed class RouterFixture : IDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("garmevo-router-").FullName;
    public ActionLogService Log { get; }
    public BridgeRouter Router { get; }
    public List<bool> TraySettings { get; } = new();
    public List<(string Event, object Data)> Events { get; } = new();

    public RouterFixture()
    {
        Log = new ActionLogService(customBaseDirectory: Folder);
        // Both async callbacks always answer null. Events are appended under a lock so concurrent
        // raisers cannot corrupt the list.
        Router = new BridgeRouter(Log, _ => Task.FromResult<string?>(null), (_, _) => Task.FromResult<string?>(null),
            (name, data) => { lock (Events) Events.Add((name, data)); }, () => { }, TraySettings.Add, () => { });
    }

    public async Task<(BridgeResponse Response, JsonElement Data)> Send(string action, object? payload = null)
    {
        // The payload is serialized with the router's own options so property naming matches. A
        // fresh id lets the echo check tie the response to this request.
        var request = new BridgeRequest
        {
            Id = Guid.NewGuid().ToString("N"),
            Action = action,
            Payload = payload is null ? null : JsonSerializer.SerializeToElement(payload, BridgeRouter.JsonOptions)
        };
        var response = await Router.HandleAsync(request);
        Assert.Equal(request.Id, response.Id);
        return (response, JsonSerializer.SerializeToElement(response.Data, BridgeRouter.JsonOptions));
    }

    public async Task<JsonElement> Ok(string action, object? payload = null)
    {
        var (response, data) = await Send(action, payload);
        Assert.True(response.Ok, action + ": " + response.Error);
        return data;
    }

    public void Dispose()
    {
        Router.DisposeBackgroundServices();
        // Background services are stopped before the delete. Only IOException is swallowed, so a
        // folder still in use stays in temp.
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}
