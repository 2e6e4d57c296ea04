namespace GarmeVo.Core.Licensing;

/// <summary>
/// Thrown when a Premium feature is used without an active Premium entitlement.
/// </summary>
public sealed class PremiumRequiredException : InvalidOperationException
{
    /// <summary>Bridge error code.</summary>
    public const string ErrorCode = "premium_required";

    /// <summary>
    /// The message comes from DisplayMessage, so an unknown feature key still reads as Automation.
    /// </summary>
    public PremiumRequiredException(string feature)
        : base(PremiumFeatures.DisplayMessage(feature))
    {
        Feature = feature;
    }

    public string Feature { get; }

    /// <summary>Error string of the form "premium_required:&lt;feature&gt;".</summary>
    public string BridgeError => $"{ErrorCode}:{Feature}";

    /// <summary>
    /// The lowercase member names become the payload fields code, feature and message.
    /// </summary>
    public object ToPayload() => new
    {
        code = ErrorCode,
        feature = Feature,
        message = Message
    };
}
