using System.Linq;
using System.Text.RegularExpressions;

namespace GarmeVo.Core.Licensing;

/// <summary>
/// The public-facing licence key format: <c>HRP-XXXX-XXXX-XXXX-XXXX</c> with a 32-character alphabet
/// that omits look-alike characters (no 0/O, 1/I).
/// </summary>
public static class LicenceKeyFormat
{
    /// <summary>Characters allowed after the 'HRP-' prefix. 32 letters/digits, unambiguous when typed.</summary>
    public const string Alphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Alphabet is pasted into a regex character class, so it must stay free of ']', '\', '^' and
    /// '-'.
    /// </summary>
    private static readonly Regex Canonical = new(
        @"^HRP(-[" + Alphabet + @"]{4}){4}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts any case and any spacing/dash separators around the required 'HRP' prefix; returns the
    /// canonical <c>HRP-XXXX-XXXX-XXXX-XXXX</c> form or <c>false</c> for anything that cannot be
    /// unambiguously corrected to it.
    /// </summary>
    public static bool TryNormalize(string? input, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        // Case, dashes and whitespace are all discarded, so "hrp 2345-6789 abcd efgh" compacts to
        // "HRP23456789ABCDEFGH".
        var compact = new string(input.Trim().ToUpperInvariant().Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray());

        // 19 = the 3 prefix letters + 16 key characters.
        if (compact.Length != 19 || !compact.StartsWith("HRP", System.StringComparison.Ordinal))
        {
            return false;
        }

        var data = compact[3..];
        var candidate = $"HRP-{data[..4]}-{data[4..8]}-{data[8..12]}-{data[12..]}";
        if (!Canonical.IsMatch(candidate))
        {
            return false;
        }

        normalized = candidate;
        return true;
    }

    /// <summary>Mask for display/logging: <c>HRP-****-****-****-A2B3</c>. Never reveals the whole key.</summary>
    public static string Mask(string? key)
    {
        if (!TryNormalize(key, out var normalized))
        {
            return string.Empty;
        }

        // Only the last block survives, e.g. "HRP-****-****-****-EFGH"; invalid input masks to an
        // empty string.
        return "HRP-****-****-****-" + normalized[^4..];
    }
}
