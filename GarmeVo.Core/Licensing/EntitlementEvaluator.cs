namespace GarmeVo.Core.Licensing;

/// <summary>What a verified entitlement grants at one moment.</summary>
public sealed class EntitlementEvaluation
{
    public LicenceState State { get; init; } = LicenceState.Free;

    /// <summary>True for any paid plan that is Active or in Grace (Standard as well as Premium).</summary>
    public bool IsPremiumActive { get; init; }
    public DateTime? ValidUntilUtc { get; init; }
    public DateTime? GraceEndsUtc { get; init; }
}

/// <summary>Judges a verified entitlement against this device and the clock.</summary>
public static class EntitlementEvaluator
{
    /// <summary>How far the clock may read behind the high-water mark before it counts as set back.</summary>
    public static readonly TimeSpan RollbackTolerance = TimeSpan.FromHours(1);

    /// <summary>How long a paid plan keeps working offline after its valid-until time.</summary>
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(7);

    /// <summary>
    /// Order: another device, then a clock set back past the high-water mark, then valid-until
    /// (inclusive), then grace (none after a rejection), then expired. A positive server clock
    /// offset moves the clock forward; a negative one is never applied, as for the trial.
    /// </summary>
    public static EntitlementEvaluation Evaluate(
        EntitlementPayload payload,
        string deviceId,
        DateTime nowUtc,
        DateTime highWaterUtc,
        TimeSpan serverClockOffset,
        RefreshOutcome lastRefreshOutcome)
    {
        var validUntil = EntitlementService.AsUtc(payload.ValidUntilUtc);
        var graceEnds = validUntil + GracePeriod;
        var now = EntitlementService.AsUtc(nowUtc);
        var highWater = EntitlementService.AsUtc(highWaterUtc);

        LicenceState state;
        if (!string.Equals(payload.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase))
        {
            state = LicenceState.DeviceMismatch;
        }
        else if (now < highWater - RollbackTolerance)
        {
            state = LicenceState.ClockRollback;
        }
        else
        {
            var trusted = serverClockOffset > TimeSpan.Zero ? now + serverClockOffset : now;
            state = trusted <= validUntil ? LicenceState.Active
                : trusted <= graceEnds && lastRefreshOutcome != RefreshOutcome.Rejected ? LicenceState.Grace
                : LicenceState.Expired;
        }

        return new EntitlementEvaluation
        {
            State = state,
            IsPremiumActive = (state is LicenceState.Active or LicenceState.Grace) && !PlanNames.IsTrial(payload.Plan),
            ValidUntilUtc = validUntil,
            GraceEndsUtc = graceEnds,
        };
    }
}
