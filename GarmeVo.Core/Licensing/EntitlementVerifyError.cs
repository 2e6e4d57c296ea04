/*
 * Names each outcome an entitlement verification can report, starting with None.
 */
namespace GarmeVo.Core.Licensing;

public enum EntitlementVerifyError
{
    None,
    Missing,
    LegacyHrpr1,
    Format,
    UnknownKey,
    BadSignature,
    InvalidPayload
}
