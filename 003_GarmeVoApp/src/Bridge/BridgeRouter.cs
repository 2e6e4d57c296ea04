using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarmeVo.Core;
using GarmeVo.Core.Ai;
using GarmeVo.Core.Models;
using GarmeVo.Core.PowerShell;
using GarmeVo.Core.Ram;
using GarmeVo.Core.Safety;
using GarmeVo.Core.Services;
using GarmeVo.Core.Storage;
using GarmeVo.Core.Validation;

namespace GarmeVo.App.Bridge
{
    /// <summary>
    /// The page's message shape, deserialized with BridgeRouter.JsonOptions. A request with a blank
    /// Action is dropped.
    /// </summary>
    public sealed class BridgeRequest
    {
        public string Id { get; set; } = string.Empty;
        public string Action { get; set; } = string.Empty;
        public JsonElement? Payload { get; set; }
    }

    /// <summary>
    /// Serialized with the same options and posted back to the page as a string.
    /// </summary>
    public sealed class BridgeResponse
    {
        public string Id { get; init; } = string.Empty;
        public bool Ok { get; init; }
        public object? Data { get; init; }
        public string? Error { get; init; }
    }
}
