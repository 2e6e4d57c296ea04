using System.Text.RegularExpressions;
using GarmeVo.Core.Ai;

namespace GarmeVo.Core.Safety;

/// <summary>
/// Strips personal details from text that is written to logs and history: the user profile path
/// becomes %USERPROFILE%, and <see cref="Scrub"/> also removes names, e-mail addresses and secrets.
/// </summary>
public static class PrivacyRedactor
{
    public static string ToEnvironmentPaths(string text) =>
        ToEnvironmentPaths(text, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

    public static string ToEnvironmentPaths(string text, string userProfileDir)
    {
        if (string.IsNullOrEmpty(text)) return text ?? string.Empty;
        var profile = (userProfileDir ?? string.Empty).TrimEnd('\\', '/');
        if (profile.Length < 3) return text;
        // Only a whole path segment is replaced, so C:\Users\Ann does not touch C:\Users\Anna.
        return Regex.Replace(text, Regex.Escape(profile) + @"(?=$|[\\/""'\s;,)])", "%USERPROFILE%",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }

    public static string Scrub(string? text) => AiRedactor.Redact(text ?? string.Empty);
}
