namespace GarmeVo.Core.Helpers;

/// <summary>
/// A small table of well-known programs, matched by package id, name or publisher, with a plain
/// default for everything else.
/// </summary>
public static class AppKnowledgeBase
{
    private static readonly (string[] Keys, AppKnowledgeProfile Profile)[] Known =
    {
        (["Microsoft.Edge", "Google.Chrome", "Mozilla.Firefox", "Brave.Brave", "Opera.Opera", "Vivaldi.Vivaldi", "Microsoft Edge", "Google Chrome", "Mozilla Firefox"],
            new("Web browser", "Opens websites and web apps.", "High", "High",
                "Security fixes for sites you visit every day.", "Extensions or saved tabs may need a restart.",
                "Caution", "You lose this browser's bookmarks and passwords unless they are synced or exported.")),
        (["Microsoft.VCRedist", "Visual C++", "Microsoft.DotNet", ".NET", "Microsoft.WindowsDesktopRuntime", "Microsoft.WindowsAppRuntime"],
            new("Runtime", "Shared library that other programs need to run.", "High", "High",
                "Security and stability fixes for every program that uses it.", "Rarely, an old program expects the older build.",
                "Keep", "Programs built on it stop starting.")),
        (["Microsoft.Office", "Microsoft 365", "Microsoft Office", "LibreOffice", "TheDocumentFoundation.LibreOffice"],
            new("Office", "Documents, spreadsheets and presentations.", "Medium", "High",
                "Security fixes for opening documents from others.", "Add-ins may need updating too.",
                "Caution", "You can no longer open or edit your documents with it.")),
        (["Microsoft.Teams", "Zoom.Zoom", "SlackTechnologies.Slack", "Discord.Discord", "Microsoft Teams", "Zoom", "Slack", "Discord"],
            new("Communication", "Chat, calls and meetings.", "Medium", "High",
                "Security fixes and compatibility with the service.", "A meeting in progress is interrupted.",
                "Safe", "You use the web version or reinstall it when needed.")),
        (["Valve.Steam", "EpicGames.EpicGamesLauncher", "Steam", "Epic Games", "GOG GALAXY", "Battle.net"],
            new("Gaming", "Game store and launcher.", "Low", "Medium",
                "Store and security fixes.", "Games may update at the same time.",
                "Caution", "Games installed through it stop launching from it.")),
        (["NVIDIA", "AMD Software", "Intel(R) Graphics", "Realtek"],
            new("Hardware software", "Driver companion for your graphics, sound or chipset.", "High", "Medium",
                "Fixes and support for new games and devices.", "A new driver can change display or sound behaviour.",
                "Keep", "Hardware features or the control panel may be lost.")),
        (["7zip.7zip", "RARLab.WinRAR", "7-Zip", "WinRAR"],
            new("Utility", "Opens and creates compressed archives.", "Low", "Medium",
                "Fixes for archive-handling security flaws.", "Low.",
                "Safe", "You can no longer open archive formats Windows does not handle itself.")),
        (["VideoLAN.VLC", "Spotify.Spotify", "VLC media player", "Spotify"],
            new("Media", "Plays music and video.", "Low", "Medium",
                "Fixes for media-file security flaws.", "Low.",
                "Safe", "You use another player for your media.")),
        (["Adobe.Acrobat.Reader", "Adobe Acrobat", "Foxit"],
            new("Documents", "Opens and prints PDF files.", "Medium", "High",
                "Fixes for malicious PDF files.", "Low.",
                "Safe", "PDF files open in your browser instead.")),
    };

    private static readonly AppKnowledgeProfile Default = new(
        "Application", "An installed program.", "Low", "Normal",
        "Fixes and improvements from its publisher.", "An update can change features you rely on.",
        "Review", "The program and its features are no longer available.");

    public static AppKnowledgeProfile Classify(string name, string? publisher, string? packageId = null)
    {
        foreach (var (keys, profile) in Known)
        {
            foreach (var key in keys)
            {
                if ((!string.IsNullOrEmpty(packageId) && packageId.StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    || (name ?? string.Empty).Contains(key, StringComparison.OrdinalIgnoreCase)
                    || (publisher ?? string.Empty).StartsWith(key, StringComparison.OrdinalIgnoreCase))
                {
                    return profile;
                }
            }
        }
        return Default;
    }
}
