namespace GarmeVo.Core.Helpers;

/// <summary>
/// The trust state an Authenticode signature check reports for a binary, shared by the
/// privileged paths that run downloaded or travelling binaries elevated, so they read the
/// result the same way.
/// </summary>
public enum SignatureTrustState
{
    /// <summary>Signed, and the signature chain validates.</summary>
    Trusted,
    /// <summary>
    /// No signature at all. Kept separate from InvalidOrTampered and Unverifiable, so a missing
    /// signature is never read as a failed or inconclusive check.
    /// </summary>
    Unsigned,
    /// <summary>Carries a signature but it is tampered with or expired — distinct from unsigned.</summary>
    InvalidOrTampered,
    /// <summary>Carries a valid-looking signature that simply cannot be chain-validated offline
    /// (missing CRL in an isolated environment, and so on).</summary>
    Unverifiable
}
