namespace GarmeVo.Core.Licensing;

/// <summary>Thrown when a tool is used after the trial ended with no plan selected.</summary>
public sealed class SubscriptionRequiredException : InvalidOperationException
{
    public const string ErrorCode = "subscription_required";
    public const string DefaultMessage = "Your free trial has ended. Choose Standard or Premium in Account, Plan to keep using Telsavo's tools. Your settings and data are kept.";

    public SubscriptionRequiredException()
        : base(DefaultMessage) { }

    /// <summary>
    /// Unlike the Premium payload this has no feature field; only the code separates the two
    /// errors.
    /// </summary>
    public object ToPayload() => new { code = ErrorCode, message = Message };
}
