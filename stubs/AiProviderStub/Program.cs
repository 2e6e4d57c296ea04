// AiProviderStub: a stand-in for the Ollama and OpenAI-compatible servers that the AI assistant
// calls, for tests only. It is not a model. Each reply is computed from the request: it gives the
// number of messages and characters received and quotes the last user message back. When that
// message says "open <screen>", the reply ends with a telsavo-actions block that proposes that
// screen.
//
// Start:  dotnet run --project stubs/AiProviderStub -- <port>   (serves http://127.0.0.1:<port>/)
// Ollama:             GET {prefix}/api/tags, POST {prefix}/api/pull, POST {prefix}/api/chat
// OpenAI-compatible:  GET {prefix}/models,   POST {prefix}/chat/completions (e.g. prefix /v1)
// Models are kept per path prefix and start empty, so a test that puts its own prefix in the
// address sees a fresh server. Ollama lists only the models pulled under that prefix. The
// OpenAI-compatible side serves any model and lists the ones it has answered for.

using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

if (args.Length != 1 || !int.TryParse(args[0], out int port))
{
    Console.Error.WriteLine("usage: AiProviderStub <port>");
    return 2;
}

var models = new Dictionary<string, SortedSet<string>>(StringComparer.Ordinal);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"AiProviderStub listening on http://127.0.0.1:{port}/");
while (true)
{
    HttpListenerContext ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    int status;
    object reply;
    try
    {
        JsonNode? body = ctx.Request.HttpMethod == "POST" ? JsonNode.Parse(ctx.Request.InputStream) : null;
        (status, reply) = Answer(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath.TrimEnd('/'), body);
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
    {
        (status, reply) = (400, new { error = "bad request: " + ex.Message });
    }
    byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
    ctx.Response.StatusCode = status;
    ctx.Response.ContentType = "application/json";
    ctx.Response.ContentLength64 = bytes.Length;
    ctx.Response.OutputStream.Write(bytes);
    ctx.Response.Close();
}

(int, object) Answer(string method, string path, JsonNode? body)
{
    if (method == "GET" && Split(path, "/api/tags") is string tagsAt)
        return (200, new { models = List("ollama" + tagsAt).Select(n => new { name = n, model = n }) });

    if (method == "POST" && Split(path, "/api/pull") is string pullAt)
    {
        string name = Required(body, "model");
        lock (models) Models("ollama" + pullAt).Add(name.Contains(':') ? name : name + ":latest");
        return (200, new { status = "success" });
    }

    if (method == "POST" && Split(path, "/api/chat") is string chatAt)
    {
        string model = Required(body, "model");
        bool known;
        lock (models) known = Models("ollama" + chatAt).Overlaps([model, model + ":latest"]);
        if (!known)
            return (404, new { error = $"model '{model}' not found" });
        return (200, new { model, created_at = DateTime.UtcNow, message = new { role = "assistant", content = Compose(model, body!) }, done = true });
    }

    if (method == "GET" && Split(path, "/models") is string listAt)
        return (200, new { @object = "list", data = List("openai" + listAt).Select(id => new { id, @object = "model", owned_by = "stub" }) });

    if (method == "POST" && Split(path, "/chat/completions") is string completeAt)
    {
        string model = Required(body, "model");
        lock (models) Models("openai" + completeAt).Add(model);
        var message = new { role = "assistant", content = Compose(model, body!) };
        return (200, new { id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", model,
            choices = new[] { new { index = 0, message, finish_reason = "stop" } } });
    }

    return (404, new { error = $"no such endpoint: {method} {path}" });
}

// The prefix before the endpoint when the path ends with it, else null.
static string? Split(string path, string endpoint) =>
    path.EndsWith(endpoint, StringComparison.Ordinal) ? path[..^endpoint.Length] : null;

static string Required(JsonNode? body, string name) =>
    body?[name]?.GetValue<string>() is { Length: > 0 } value ? value : throw new InvalidOperationException($"'{name}' is required");

SortedSet<string> Models(string key) =>
    models.TryGetValue(key, out var set) ? set : models[key] = new SortedSet<string>(StringComparer.Ordinal);

List<string> List(string key)
{
    lock (models) return [.. Models(key)];
}

static string Compose(string model, JsonNode body)
{
    JsonArray messages = body["messages"]?.AsArray() ?? throw new InvalidOperationException("'messages' is required");
    int chars = messages.Sum(m => m?["content"]?.GetValue<string>().Length ?? 0);
    string lastUser = messages.LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
    var text = new StringBuilder($"Stand-in reply from {model}: received {messages.Count} messages, {chars} characters. You said: \"{lastUser}\"");
    Match open = Regex.Match(lastUser, @"\bopen\s+([A-Za-z]+)", RegexOptions.IgnoreCase);
    if (open.Success)
    {
        string route = open.Groups[1].Value.ToLowerInvariant();
        string proposals = JsonSerializer.Serialize(new[] { new { type = "navigate", route, label = "Open " + route, reason = "You asked for it." } });
        text.Append("\n\n```telsavo-actions\n").Append(proposals).Append("\n```");
    }
    return text.ToString();
}
