using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeVo.Core.Ai;

/// <summary>
/// Scrubs identifiers and secrets out of text before it is written to a log. The account name
/// is often a real person's name, so it is removed along with the PC name, the user's e-mail
/// address and any licence key or credential in the text.
/// </summary>
public static partial class AiRedactor
{
    /// <summary>
    /// The placeholders are fixed strings. Log readers can tell a scrubbed value from real text,
    /// and replacing one leaves no trace of its length.
    /// </summary>
    public const string PcName = "<PC-NAME>";
    public const string User = "<USER>";
    public const string Email = "<EMAIL>";
    public const string LicenceKey = "<LICENCE-KEY>";
    public const string Secret = "<SECRET>";

    [GeneratedRegex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    // Matches the dashed key format (HRP-/HRB-) and the dotted token format (HRPR<n>.).
    [GeneratedRegex(@"\bHR[PB]-[A-Z0-9]{4}(?:-[A-Z0-9]{4}){3}\b|\bHRPR\d\.[A-Za-z0-9_\-.]+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TelsavoKeyRegex();

    /// <summary>
    /// Case-sensitive: five groups of five upper-case letters or digits joined by dashes, 29
    /// characters in all. A lower-case key is left as is.
    /// </summary>
    [GeneratedRegex(@"\b[A-Z0-9]{5}(?:-[A-Z0-9]{5}){4}\b", RegexOptions.CultureInvariant)]
    private static partial Regex ProductKeyRegex();

    /// <summary>
    /// The Bearer branch uses a lookbehind, so "Bearer " stays in the text and only the value after
    /// it becomes &lt;SECRET&gt;.
    /// </summary>
    [GeneratedRegex(@"\b(?:sk|pk|rk)-[A-Za-z0-9_\-]{12,}|\bgsk_[A-Za-z0-9]{16,}|\bgh[pousr]_[A-Za-z0-9]{20,}|\bxox[abpr]-[A-Za-z0-9\-]{10,}|\bAIza[0-9A-Za-z_\-]{30,}|\beyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}|(?<=\bBearer\s+)[A-Za-z0-9._~+/\-]{12,}=*", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRegex();

    // A long base64/base64url run containing at least one digit and one letter is treated as a
    // credential.
    [GeneratedRegex(@"\b(?=[A-Za-z0-9_\-+/]*\d)(?=[A-Za-z0-9_\-+/]*[A-Za-z])[A-Za-z0-9_\-+/]{40,}={0,2}", RegexOptions.CultureInvariant)]
    private static partial Regex LongOpaqueRegex();

    public static string Redact(string text) => Redact(text, AiRedactionContext.Current);

    public static string Redact(string text, AiRedactionContext ctx, params string[] secrets)
    {
        // Null and empty both come back as an empty string, never null.
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // Known secrets go first, while the text is still as received, so an exact ordinal match
        // cannot be broken by a pattern that has already rewritten part of it.
        var result = ScrubSecrets(text, secrets);

        // Environment-tokenized paths first — regardless of which drive the user profile lives
        // on, and regardless of whether the username itself appears anywhere else in the text.
        result = GarmeVo.Core.Safety.PrivacyRedactor.ToEnvironmentPaths(result, ctx.UserProfileDir);

        // Licence keys run before LongOpaqueRegex, so a long dotted HRPR token is labelled
        // <LICENCE-KEY> rather than <SECRET>.
        result = TelsavoKeyRegex().Replace(result, LicenceKey);
        result = ProductKeyRegex().Replace(result, LicenceKey);
        // Runs before the user name is replaced, so an address containing that name becomes
        // <EMAIL> as a whole.
        result = EmailRegex().Replace(result, Email);
        result = TokenRegex().Replace(result, Secret);
        // After TokenRegex, so a token with a pattern of its own is matched there first.
        result = LongOpaqueRegex().Replace(result, Secret);

        // The machine name needs two characters and the user name three. Shorter values are
        // skipped rather than stripped out of ordinary words.
        result = ReplaceWord(result, ctx.MachineName, PcName, minLength: 2);
        result = ReplaceWord(result, ctx.UserName, User, minLength: 3);
        foreach (var extra in ctx.ExtraSensitiveValues)
            result = ReplaceWord(result, extra, "<PERSONAL>", minLength: 3);
        return result;
    }

    /// <summary>
    /// Remove the credentials from free text that must not be tokenised wholesale — an error
    /// string quoted back by the provider, for instance, which has to keep its own words. What
    /// a credential looks like is left to the built-in patterns; what only this machine and
    /// this request can know — the key in hand, the bearer token just sent — is handed in.
    /// </summary>
    public static string ScrubSecrets(string text, params string[] secrets)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        var result = text;
        // A null array is treated as no secrets.
        foreach (var secret in secrets ?? [])
        {
            // A very short secret would erase half the alphabet along with it; refuse it rather
            // than quietly shred the text.
            if (!string.IsNullOrWhiteSpace(secret) && secret.Length >= 6)
                result = result.Replace(secret, Secret, StringComparison.Ordinal);
        }
        // Only the token patterns run here. E-mails, paths and long opaque runs stay, so the
        // quoted error keeps its wording.
        return TokenRegex().Replace(result, Secret);
    }

    // Case-insensitive and bounded by non-alphanumeric characters; a trimmed value shorter than
    // minLength is left alone.
    private static string ReplaceWord(string input, string value, string replacement, int minLength)
    {
        // Only ASCII letters and digits count as word characters. With the name "Ann", "Anna" is
        // untouched but "Ann_x" becomes "<USER>_x".
        if (string.IsNullOrWhiteSpace(value)) return input;
        var needle = value.Trim();
        if (needle.Length < minLength) return input;

        // Regex.Escape makes the value match literally, so a name with dots or brackets is not
        // read as a pattern.
        return Regex.Replace(
            input,
            @"(?<![A-Za-z0-9])" + Regex.Escape(needle) + @"(?![A-Za-z0-9])",
            replacement,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}

/// <summary>
/// The other end of the assistant — a provider that can describe itself, check the path to it,
/// and carry one chat. The same request goes to the local daemon and to the cloud, so the
/// system prompt, the context and the redaction a user sees have to hold for both.
/// </summary>
public interface IAiProvider
{
    string Id { get; }
    string DisplayName { get; }

    /// <summary>True when nothing leaves the machine: the provider runs on this PC.</summary>
    bool IsLocal { get; }

    AiProviderInfo Describe();

    /// <summary>Is the provider there, and does it have a model that can answer.</summary>
    Task<AiProviderStatus> CheckAsync(AiProviderConfig config, CancellationToken ct);

    /// <summary>
    /// One non-streaming reply: the whole assistant turn is returned at once.
    /// </summary>
    Task<AiReply> ChatAsync(AiRequest request, CancellationToken ct);
}

/// <summary>A provider the user points at an endpoint and a credential.</summary>
public interface IHostedAiProvider : IAiProvider
{
    /// <summary>The endpoint as configured — the confirmation card shows the host, so a
    /// substituted endpoint is visible before anything is sent.</summary>
    Uri? Endpoint { get; }
}

public static class AiProviderIds
{
    public const string Ollama = "ollama";
    public const string OpenAiCompatible = "openai_compatible";
    public const string Anthropic = "anthropic";
}
