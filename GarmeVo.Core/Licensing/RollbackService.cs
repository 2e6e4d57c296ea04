namespace GarmeVo.Core.Licensing;

/// <summary>
/// The licence state a signed token resolved to. Errors are surfaced as distinct states every
/// time, never silently downgraded or blanked.
/// </summary>
public enum LicenceState
{
    Free,             // no licence token in storage
    Active,             // signed, not expired, device matches
    Grace,             // signature valid but expired — until the grace window closes
    Expired,          // signature valid, past grace
    ClockRollback,  // Windows clock moved behind the recorded high-water mark
    DeviceMismatch, // bound device id does not match this install
    Revoked,          // refresh reported suspended/deleted, or a human clawback list names the key
    Invalid            // unreadable token, or a bad signature
}

/// <summary>The outcome of the most recent /license/refresh attempt.</summary>
public enum RefreshOutcome
{
    /// <summary>
    /// Never means no refresh has been tried yet. Offline and Rejected mirror ApiOutcomeKind: no
    /// answer, versus an answer that refused.
    /// </summary>
    Never,
    Ok,
    Offline,
    Rejected,
}
