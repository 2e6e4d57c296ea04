/*
 * Each test builds a LicensingService over a temporary folder, with its clock read from the
 * mutable _now field, so moving _now moves time for every status check. The fake handler records
 * each request's path and body and answers with Reply, or throws as if unreachable when Reply is
 * null. Token signs entitlements with _key, which the service trusts under KeyId. Varying signer,
 * key id, device, plan or times produces each refusal and timing case.
 */
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using GarmeVo.Core.Licensing;
using GarmeVo.Core.Safety;

namespace GarmeVo.Tests;

/// <summary>
/// Licensing through LicensingService with the real API client over a fake handler, tokens signed
/// with the test's own key, and a test clock. Saving the licence/trial needs DPAPI, so off Windows
/// activation reports "storage" while the verified licence stays in memory.
/// </summary>
public sealed class LicensingTests : IDisposable
{
    private const string KeyId = "test-key-1";
    private const string LicenceKey = "HRP-2345-6789-ABCD-EFGH";
    /// <summary>
    /// A 64-character device id; the other-device case builds a different one the same way from
    /// 'b'.
    /// </summary>
    private static readonly string Device = new('a', 64);
    private static readonly DateTime T0 = new(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Expected error code after a good activation: empty where the licence can be saved, storage
    /// where it cannot.
    /// </summary>
    private static readonly string StorageCode = OperatingSystem.IsWindows() ? string.Empty : "storage";

    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _dir = Directory.CreateTempSubdirectory("garmevo-lic-").FullName;
    private readonly FakeServer _server = new();
    private readonly ActionLogService _log;
    /// <summary>
    /// Read through LicensingOptions.UtcNow; every test starts at T0 because each test gets a new
    /// instance.
    /// </summary>
    private DateTime _now = T0;

    public LicensingTests() => _log = new ActionLogService(Path.Combine(_dir, "data"));

    public void Dispose()
    {
        _key.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch { }
    }

    [Fact]
    public void FreshInstall_GetsProvisionalTrial_ThatEndsAfter14Days()
    {
        using var svc = NewService();
        var gate = AccessGate.For(svc);

        var status = svc.GetStatus();
        // A fresh install reports a provisional trial with 14 days left, ending at T0 plus 14
        // days, with access but no premium.
        Assert.Equal(("trial", "provisional", 14, (DateTime?)T0.AddDays(14)), (status.Plan, status.TrialState, status.TrialDaysLeft, status.TrialEndsUtc));
        Assert.True(status.HasAccess && gate.HasAccess);
        Assert.False(svc.IsPremiumActive);

        // One second past the trial end is enough: the plan falls to none, the trial reads as
        // ended and RequireAccess throws.
        _now = T0.AddDays(14).AddSeconds(1);
        status = svc.GetStatus();
        Assert.Equal(("none", "ended", false), (status.Plan, status.TrialState, status.HasAccess));
        Assert.Throws<SubscriptionRequiredException>(gate.RequireAccess);
    }

    [Theory]
    [InlineData("premium", true)]
    [InlineData("standard", false)]
    public async Task Activation_WithGoodToken_GrantsPlan(string plan, bool premium)
    {
        using var svc = NewService();
        // Every request gets the same signed entitlement for the given plan. Its default validity
        // of T0 plus 30 days is what ValidUntilUtc reports.
        _server.Reply = _ => Ok(Token(plan));

        var r = await svc.ActivateAsync(LicenceKey);

        Assert.Equal(StorageCode, r.ErrorCode);
        Assert.Equal(("/v1/activate", plan, "active", true), (_server.Paths[0], r.Status.Plan, r.Status.State, r.Status.HasAccess));
        Assert.Equal(premium, svc.IsPremiumActive);
        // Only the premium plan opens premium features such as automation; standard still grants
        // access.
        Assert.Equal(premium, PremiumGate.For(svc).IsAllowed(PremiumFeatures.Automation));
        Assert.Equal(T0.AddDays(30), r.Status.ValidUntilUtc);
    }

    [Theory]
    [InlineData("other-device", "another device")]
    [InlineData("bad-signature", "signature does not verify")]
    [InlineData("unknown-key", "unknown key")]
    [InlineData("hrpr1", "HRPR1")]
    [InlineData("garbled", "expected format")]
    [InlineData("trial-plan", "not a licence")]
    public async Task Activation_RefusesUnacceptableToken_WithItsReason(string kind, string reason)
    {
        using var svc = NewService();
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Each case breaks one property of an otherwise valid token: another device, a foreign
        // signing key, an untrusted key id, an HRPR1 prefix, a body that cannot be decoded, or a
        // trial plan in place of a licence.
        var token = kind switch
        {
            "other-device" => Token(device: new string('b', 64)),
            "bad-signature" => Token(signer: stranger),
            "unknown-key" => Token(keyId: "other-key"),
            "hrpr1" => "HRPR1.eyJwbGFuIjoicHJvIn0.c2ln",
            "garbled" => "HRPR2." + KeyId + ".not-a-token",
            _ => Token(plan: "trial"),
        };
        _server.Reply = _ => Ok(token);

        var r = await svc.ActivateAsync(LicenceKey);

        // Every refusal reports bad_entitlement and leaves the trial in place; the specific reason
        // appears only in the app log.
        Assert.Equal(("bad_entitlement", false, "trial"), (r.ErrorCode, r.Status.IsPremium, r.Status.Plan));
        // Exactly one app log line mentions failed local checks, and it must carry this case's
        // reason.
        var logged = AppLog().Split('\n').Single(l => l.Contains("failed local checks"));
        Assert.Contains(reason, logged, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public async Task ExpiredToken_PassesThroughGrace_ToExpired()
    {
        using var svc = NewService();
        _server.Reply = _ => Ok(Token(validUntil: T0.AddDays(30)));
        await svc.ActivateAsync(LicenceKey);

        // Valid until T0 plus 30 days: still active at that instant and in grace by day 33 with
        // premium kept. Grace ends at day 37, seven days after expiry, so one minute later the
        // licence is expired with no access.
        _now = T0.AddDays(30);
        Assert.Equal("active", svc.GetStatus().State);

        _now = T0.AddDays(33);
        var status = svc.GetStatus();
        Assert.Equal(("grace", true, true, (DateTime?)T0.AddDays(37)), (status.State, status.InGrace, status.IsPremium, status.GraceEndsUtc));

        _now = T0.AddDays(37).AddMinutes(1);
        status = svc.GetStatus();
        Assert.Equal(("expired", false, false), (status.State, status.IsPremium, status.HasAccess));
    }

    [Theory]
    [InlineData(2, 29, "grace")]   // PC clock 2 days slow: the service's time counts
    [InlineData(-2, 31, "grace")]  // PC clock 2 days fast: never moved back to lengthen the licence
    public async Task ServerClockOffset_OnlyShortensTheLicence(int serverAheadDays, int localDay, string state)
    {
        using var svc = NewService();
        // The token's server time is set apart from local T0. Server two days ahead: the licence
        // ends two days earlier in local time, day 28, so local day 29 is already in grace. Server
        // two days behind: no extension, so day 31 is one day past the day-30 end and in grace.
        _server.Reply = _ => Ok(Token(serverTime: T0.AddDays(serverAheadDays)));
        await svc.ActivateAsync(LicenceKey);

        _now = T0.AddDays(localDay);

        Assert.Equal(state, svc.GetStatus().State);
    }

    [Fact]
    public async Task ClockSetBack_PastTolerance_ReadsAsRollback()
    {
        using var svc = NewService();
        _server.Reply = _ => Ok(Token());
        await svc.ActivateAsync(LicenceKey);
        _now = T0.AddDays(2);
        svc.GetStatus(); // records the later time as the high-water mark

        // Stepping back 30 minutes from the highest time seen stays within tolerance, so the
        // licence remains active with premium.
        _now = T0.AddDays(2).AddMinutes(-30);
        Assert.Equal(("active", true), (svc.GetStatus().State, svc.IsPremiumActive));

        // A full day back exceeds the tolerance: the state becomes clock_rollback, premium and
        // access are withdrawn and the trial also reads as ended.
        _now = T0.AddDays(1);
        var status = svc.GetStatus();
        Assert.Equal(("clock_rollback", false, false, "ended"), (status.State, status.IsPremium, status.HasAccess, status.TrialState));
    }

    [Fact]
    public async Task TrialSync_AcceptsOnlyATrialEntitlement_AndUsesItsEnd()
    {
        using var svc = NewService();
        // A premium entitlement offered to trial sync is refused, and the provisional trial stays
        // as it was.
        _server.Reply = _ => Ok(Token(plan: "premium"));
        var refused = await svc.SyncTrialAsync();
        Assert.Equal((false, "provisional"), (refused.Success, refused.Status.TrialState));

        // A trial entitlement valid until T0 plus 10 days replaces the provisional 14-day end.
        _server.Reply = _ => Ok(Token(plan: "trial", validUntil: T0.AddDays(10)));
        var r = await svc.SyncTrialAsync();

        Assert.Equal((true, "active", (DateTime?)T0.AddDays(10)), (r.Success, r.Status.TrialState, r.Status.TrialEndsUtc));
        Assert.Equal("/v1/trial", _server.Paths[^1]);
        // The trial request body carries elapsed seconds, zero here with _now still at T0, and
        // this device's id.
        Assert.Contains("\"elapsedSeconds\":0", _server.Bodies[^1]);
        Assert.Contains("\"deviceId\":\"" + Device + "\"", _server.Bodies[^1]);
        Assert.False(svc.IsPremiumActive);

        // Day 11 is past the synced end of day 10, so the trial ends even though the provisional
        // 14 days would not have.
        _now = T0.AddDays(11);
        Assert.Equal(("ended", false), (svc.GetStatus().TrialState, svc.HasAccess));
    }

    [Fact]
    public async Task TrialUsedAnswer_EndsTheTrial()
    {
        using var svc = NewService();
        // A 409 reply with error trial_used ends the trial outright: plan none, no access, and
        // RequireAccess throws.
        _server.Reply = _ => new HttpResponseMessage(HttpStatusCode.Conflict)
        {
            Content = new StringContent("{\"error\":\"trial_used\",\"message\":\"used\"}"),
        };

        var r = await svc.SyncTrialAsync();

        Assert.Equal((false, "ended", "none", false), (r.Success, r.Status.TrialState, r.Status.Plan, r.Status.HasAccess));
        Assert.Throws<SubscriptionRequiredException>(AccessGate.For(svc).RequireAccess);
    }

    [Fact]
    public async Task OfflineServer_KeepsTheLocalState()
    {
        using var svc = NewService();
        _server.Reply = null; // every call fails to connect

        var activate = await svc.ActivateAsync(LicenceKey);
        var sync = await svc.SyncTrialAsync();
        // Activating while unreachable reports offline but keeps the provisional trial and its
        // access.
        Assert.Equal(("offline", "trial", true), (activate.ErrorCode, activate.Status.Plan, activate.Status.HasAccess));
        Assert.Equal((false, "provisional"), (sync.Success, sync.Status.TrialState));

        // After a successful activation, a refresh that cannot connect keeps premium and records
        // offline as the last check result.
        _server.Reply = _ => Ok(Token());
        await svc.ActivateAsync(LicenceKey);
        _server.Reply = null;
        var refresh = await svc.RefreshAsync();

        Assert.Equal(("offline", "offline", true), (refresh.ErrorCode, refresh.Status.LastCheckResult, refresh.Status.IsPremium));
    }

    // ------------------------------------------------------------------ helpers

    private LicensingService NewService() => new(_log, new LicensingOptions
    {
        BaseDirectory = Path.Combine(_dir, "lic"),
        DeviceId = Device,
        DeviceName = "Test PC",
        AppVersion = "9.9.9",
        TrustedKeys = new Dictionary<string, byte[]> { [KeyId] = _key.ExportSubjectPublicKeyInfo() },
        UtcNow = () => _now,
        Api = new LicensingApiClient(new Uri("https://licence.test"), _server),
    });

    /// <summary>HRPR2.keyId.base64url(payload JSON).base64url(P-256/SHA-256 signature over the part before it).</summary>
    private string Token(string plan = "premium", string? device = null, DateTime? validUntil = null, string keyId = KeyId,
        ECDsa? signer = null, DateTime? serverTime = null)
    {
        // serverTimeUtc defaults to the test clock at signing, so the token looks freshly issued
        // unless a test sets its own server time.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            plan,
            deviceId = device ?? Device,
            serverTimeUtc = serverTime ?? _now,
            validUntilUtc = validUntil ?? T0.AddDays(30),
            billing = "annual",
            licenceId = "lic_0123456789",
        });
        var signed = "HRPR2." + keyId + "." + Base64Url.EncodeToString(payload);
        // The signature covers the ASCII text of prefix, key id and payload, so changing any of
        // them, or signing with another key, breaks verification.
        var signature = (signer ?? _key).SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256);
        return signed + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// Wraps an entitlement token in the success body the API client reads: ok set to true plus the
    /// token.
    /// </summary>
    private static HttpResponseMessage Ok(string entitlement) => new(HttpStatusCode.OK)
    {
        Content = new StringContent(JsonSerializer.Serialize(new { ok = true, entitlement })),
    };

    /// <summary>
    /// Joins the text of every app-*.log file in the log directory, so a search covers all log
    /// lines however they are split across files.
    /// </summary>
    private string AppLog() => string.Concat(Directory.GetFiles(_log.LogDirectory, "app-*.log").Select(File.ReadAllText));

    private sealed class FakeServer : HttpMessageHandler
    {
        /// <summary>
        /// Receives the request path; when null, every request fails the way an unreachable server
        /// would.
        /// </summary>
        public Func<string, HttpResponseMessage>? Reply { get; set; }
        public List<string> Paths { get; } = new();
        public List<string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Path and body are recorded before answering, so requests that then fail still appear
            // in Paths and Bodies.
            Paths.Add(request.RequestUri!.AbsolutePath);
            Bodies.Add(await request.Content!.ReadAsStringAsync(ct));
            return Reply?.Invoke(request.RequestUri.AbsolutePath) ?? throw new HttpRequestException("unreachable");
        }
    }
}
