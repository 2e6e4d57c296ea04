using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarmeVo.Core.Licensing;

/// <summary>The signed body of an entitlement token, bound to one device.</summary>
public sealed class EntitlementPayload
{
    /// <summary>"premium", "standard" or "trial" (see <see cref="PlanNames"/>).</summary>
    public string Plan { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    /// <summary>The service's clock when it signed the token.</summary>
    public DateTime ServerTimeUtc { get; set; }
    public DateTime ValidUntilUtc { get; set; }
    public string? Billing { get; set; }
    public string? LicenceId { get; set; }
}

/// <summary>
/// Verifies entitlement tokens: <c>HRPR2.&lt;keyId&gt;.&lt;payload&gt;.&lt;signature&gt;</c>, where payload is
/// base64url JSON and signature is base64url ECDSA P-256 / SHA-256 (IEEE P1363) over the ASCII of
/// <c>HRPR2.&lt;keyId&gt;.&lt;payload&gt;</c>, checked against the SPKI key named by keyId.
/// </summary>
public static class EntitlementService
{
    private const string Prefix = "HRPR2.";
    private const string LegacyPrefix = "HRPR1.";

    /// <summary>camelCase JSON, read case-insensitively; also used for the local stores.</summary>
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// True only for a well-formed token whose signature verifies against <paramref name="trustedKeys"/>
    /// and whose payload names a plan, a device and both times. Device binding and expiry are left
    /// to the caller and <see cref="EntitlementEvaluator"/>.
    /// </summary>
    public static bool TryVerify(
        string? token,
        IReadOnlyDictionary<string, byte[]> trustedKeys,
        [NotNullWhen(true)] out EntitlementPayload? payload,
        out EntitlementVerifyError error)
    {
        payload = null;
        token = token?.Trim();
        if (string.IsNullOrEmpty(token))
        {
            error = EntitlementVerifyError.Missing;
            return false;
        }

        if (token.StartsWith(LegacyPrefix, StringComparison.Ordinal))
        {
            error = EntitlementVerifyError.LegacyHrpr1;
            return false;
        }

        var parts = token.Split('.');
        byte[] body;
        byte[] signature;
        if (!token.StartsWith(Prefix, StringComparison.Ordinal) || parts.Length != 4 || parts[1].Length == 0 ||
            !TryDecodeBase64Url(parts[2], out body) || !TryDecodeBase64Url(parts[3], out signature))
        {
            error = EntitlementVerifyError.Format;
            return false;
        }

        if (!trustedKeys.TryGetValue(parts[1], out var spki))
        {
            error = EntitlementVerifyError.UnknownKey;
            return false;
        }

        var signed = Encoding.ASCII.GetBytes(Prefix + parts[1] + "." + parts[2]);
        if (!VerifySignature(spki, signed, signature))
        {
            error = EntitlementVerifyError.BadSignature;
            return false;
        }

        EntitlementPayload? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<EntitlementPayload>(body, JsonOpts);
        }
        catch (Exception)
        {
            // Unreadable JSON, or a field of the wrong type.
            parsed = null;
        }

        if (parsed is null || string.IsNullOrWhiteSpace(parsed.Plan) || string.IsNullOrWhiteSpace(parsed.DeviceId) ||
            parsed.ServerTimeUtc == default || parsed.ValidUntilUtc == default)
        {
            error = EntitlementVerifyError.InvalidPayload;
            return false;
        }

        // The reader makes a time written with an offset a local time: both are held as UTC from here.
        parsed.ServerTimeUtc = AsUtc(parsed.ServerTimeUtc);
        parsed.ValidUntilUtc = AsUtc(parsed.ValidUntilUtc);
        payload = parsed;
        error = EntitlementVerifyError.None;
        return true;
    }

    public static string DescribeError(EntitlementVerifyError error) => error switch
    {
        EntitlementVerifyError.None => "The entitlement is valid.",
        EntitlementVerifyError.Missing => "No entitlement was supplied.",
        EntitlementVerifyError.LegacyHrpr1 => "This is a retired Telsavo Pro offline token (HRPR1). Telsavo Premium is activated with a licence key.",
        EntitlementVerifyError.Format => "The entitlement is not in the expected format.",
        EntitlementVerifyError.UnknownKey => "The entitlement is signed with an unknown key.",
        EntitlementVerifyError.BadSignature => "The entitlement signature does not verify.",
        EntitlementVerifyError.InvalidPayload => "The entitlement content is incomplete or unreadable.",
        _ => "The entitlement could not be verified.",
    };

    /// <summary>Treats an unspecified kind as UTC and converts a local time to UTC.</summary>
    public static DateTime AsUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc),
    };

    private static bool VerifySignature(byte[] spki, byte[] data, byte[] signature)
    {
        try
        {
            // As the updater's manifest check: a non-ECDSA or malformed key lands in the catch.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static bool TryDecodeBase64Url(string text, out byte[] bytes)
    {
        bytes = [];
        if (text.Length == 0 || !Base64Url.IsValid(text))
        {
            return false;
        }

        bytes = Base64Url.DecodeFromChars(text);
        return true;
    }
}
