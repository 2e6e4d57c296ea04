namespace GarmeVo.Core.Licensing;

/// <summary>
/// Persisted 14-day trial state (<c>trial.dpapi</c>), protected at rest like the licence store.
/// </summary>
internal sealed class StoredTrial
{
    /// <summary>First launch on this PC; the provisional trial runs 14 days from here.</summary>
    public DateTime LocalStartUtc { get; set; }

    /// <summary>Highest clock reading observed; a clock well behind it ends the trial.</summary>
    public DateTime HighWaterUtc { get; set; }

    /// <summary>The licensing service reported this PC's trial as already used.</summary>
    public bool Used { get; set; }
    public DateTime? UsedEndsUtc { get; set; }

    /// <summary>Service clock minus local clock when the trial was confirmed, in seconds.</summary>
    public double ServerClockOffsetSeconds { get; set; }
    public DateTime? LastAttemptUtc { get; set; }

    /// <summary>The signed trial entitlement once the service has confirmed it; empty before.</summary>
    public string Entitlement { get; set; } = string.Empty;
}
