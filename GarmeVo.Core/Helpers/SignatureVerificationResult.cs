namespace GarmeVo.Core.Helpers;

/// <summary>
/// WinVerifyTrustCode holds the raw verification result beside the mapped State.
/// </summary>
public sealed record SignatureVerificationResult(
    SignatureTrustState State,
    string StatusLabel,
    string? Publisher,
    string? Subject,
    string? Thumbprint,
    int WinVerifyTrustCode,
    string Details);
