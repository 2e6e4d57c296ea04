/*
 * Wraps an access check in a delegate that is re-evaluated on every read, so callers see the
 * current state; RequireAccess turns a false result into SubscriptionRequiredException.
 */
namespace GarmeVo.Core.Licensing;

/// <summary>Enforces that a mutating tool may run. Resolves access lazily.</summary>
public sealed class AccessGate
{
    private readonly Func<bool> _hasAccess;

    public AccessGate(Func<bool> hasAccess)
    {
        _hasAccess = hasAccess ?? throw new ArgumentNullException(nameof(hasAccess));
    }

    public static AccessGate For(LicensingService licensing) => new(() => licensing.HasAccess);

    public bool HasAccess
    {
        get
        {
            // Any exception thrown by the delegate counts as no access.
            try { return _hasAccess(); }
            catch { return false; }
        }
    }

    public void RequireAccess()
    {
        if (!HasAccess)
            throw new SubscriptionRequiredException();
    }
}
