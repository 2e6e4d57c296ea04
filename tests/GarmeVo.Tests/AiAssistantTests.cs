using System.Net;
using System.Text;
using GarmeVo.Core.Ai;
using GarmeVo.Core.Licensing;

namespace GarmeVo.Tests;

/// <summary>
/// The assistant against the provider stand-in (stubs/AiProviderStub, address in GARMEVO_AI_STUB_URL),
/// and Anthropic through an injected handler. Premium is granted by the test's own gate.
/// </summary>
public class AiAssistantTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("garmevo-ai-").FullName;
    private readonly AiAssistantService _ai;

    /// <summary>
    /// The gate's function returns true, so premium checks inside the service pass.
    /// </summary>
    public AiAssistantTests() => _ai = new AiAssistantService(_folder, new PremiumGate(() => true));

    public void Dispose()
    {
        _ai.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>The stand-in's address under a path of this test's own, so its model list starts empty.</summary>
    private static string StubAddress()
    {
        string? url = Environment.GetEnvironmentVariable("GARMEVO_AI_STUB_URL");
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("GARMEVO_AI_STUB_URL is not set: start the AI provider stand-in (README, Stand-ins) or run bash .ci/run.");
        return url.TrimEnd('/') + "/" + Guid.NewGuid().ToString("N")[..8];
    }

    [Fact]
    public async Task Ollama_TestPullAndChatWithProposals()
    {
        _ai.Configure("ollama", StubAddress(), "llama3.2", null, null);
        // Nothing has been pulled under this prefix yet, so the probe reports that a model is
        // needed.
        Assert.Equal("needs_model", (await _ai.TestProviderAsync(null, null, null)).State);

        var pulled = await _ai.PullOllamaModelAsync("llama3.2");
        Assert.Equal(("ready", true), (pulled.State, pulled.Ok));
        Assert.Contains("llama3.2:latest", pulled.Models);

        var chat = await _ai.ChatAsync("My disk is full, please open cleanup", null);
        Assert.True(chat.Success, chat.Message);
        Assert.StartsWith("Stand-in reply from llama3.2: received 2 messages", chat.Reply);
        Assert.EndsWith("You said: \"My disk is full, please open cleanup\"", chat.Reply);
        var proposal = Assert.Single(chat.Proposals);
        Assert.Equal(("navigate", "cleanup", "Open cleanup"), (proposal.Type, proposal.Route, proposal.Label));
    }

    [Fact]
    public async Task OpenAiCompatible_ChatsThroughTheStandIn()
    {
        _ai.Configure("openai_compatible", StubAddress() + "/v1", "stub-model", null, null);
        // The OpenAI-compatible side answers for any model, so no pull is needed before it reports
        // ready.
        Assert.Equal("ready", (await _ai.TestProviderAsync(null, null, null)).State);

        await _ai.ChatAsync("What uses my disk?", null);
        var second = await _ai.ChatAsync("And my memory?", null);
        Assert.True(second.Success, second.Message);
        // A first turn sends two messages; the second request carries two more, so the earlier
        // exchange goes along with it.
        Assert.StartsWith("Stand-in reply from stub-model: received 4 messages", second.Reply);
        Assert.EndsWith("You said: \"And my memory?\"", second.Reply);
        Assert.Empty(second.Proposals);
    }

    [Fact]
    public async Task Anthropic_RequestAndReplyShapes()
    {
        // Replies are used in order: the first has a tool_use block between two text blocks, which
        // the provider skips while joining the texts with a newline; the second stops with a
        // refusal.
        var replies = new Queue<string>([
            """{"content":[{"type":"text","text":"First."},{"type":"tool_use","id":"t"},{"type":"text","text":"Second."}],"stop_reason":"end_turn"}""",
            """{"content":[{"type":"text","text":"No."}],"stop_reason":"refusal"}"""]);
        var server = new FakeServer(replies);
        var claude = new AnthropicProvider(new HttpClient(server));
        var request = new AiRequest
        {
            Config = new AiProviderConfig { ApiKey = "test-anthropic-key", Model = "claude-test" },
            SystemPrompt = "Be brief.",
            Messages = [new AiChatMessage { Role = "user", Content = "Hello" }],
            MaxOutputTokens = 300,
        };

        var reply = await claude.ChatAsync(request, default);
        Assert.Equal(("First.\nSecond.", "claude-test"), (reply.Text, reply.Model));
        var (url, headers, body) = server.Seen.Single();
        Assert.Equal("https://api.anthropic.com/v1/messages", url);
        Assert.Equal(("test-anthropic-key", "2026-10-21"), (headers["x-api-key"], headers["anthropic-version"]));
        // The whole body is compared as a string, so field order and omitted fields matter.
        Assert.Equal("""{"model":"claude-test","max_tokens":300,"system":"Be brief.","messages":[{"role":"user","content":"Hello"}]}""", body);

        var refused = await Assert.ThrowsAsync<AiProviderException>(() => claude.ChatAsync(request, default));
        // A refusal stop reason surfaces as an exception with the code "refused" rather than as a
        // reply.
        Assert.Equal("refused", refused.Code);
    }

    [Theory]
    [InlineData("ollama")]
    [InlineData("openai_compatible")]
    public void Configure_RefusesPlainHttpOffThisPc(string providerId)
    {
        var ex = Assert.Throws<AiProviderException>(() => _ai.Configure(providerId, "http://10.1.2.3:11434", "llama3.2", null, null));
        Assert.Equal("invalid_url", ex.Code);
    }

    [Fact]
    public async Task Router_RefusesChatWithoutPremium()
    {
        using var app = new RouterFixture();
        var (response, data) = await app.Send("ai.assistant.chat", new { message = "hi" });
        Assert.Equal((false, "premium_required:ai_port"), (response.Ok, response.Error));
        Assert.Equal("ai_port", data.GetProperty("feature").GetString());
    }

    /// <summary>
    /// Records URL, headers with values joined by commas, and body for each request, then returns
    /// the next queued reply; Dequeue throws once the queue runs out.
    /// </summary>
    private sealed class FakeServer(Queue<string> replies) : HttpMessageHandler
    {
        public List<(string Url, Dictionary<string, string> Headers, string Body)> Seen { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add((request.RequestUri!.ToString(), request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value)),
                await request.Content!.ReadAsStringAsync(ct)));
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(replies.Dequeue(), Encoding.UTF8, "application/json") };
        }
    }
}
