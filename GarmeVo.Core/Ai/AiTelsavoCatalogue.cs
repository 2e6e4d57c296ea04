/*
 * Holds the fixed set of screen keys the assistant may propose, each mapped to a display title and
 * a one-line description of the screen. IsAllowedRoute checks a proposed route against these keys
 * only, so anything not listed here cannot be offered as a navigation step.
 */
namespace GarmeVo.Core.Ai;

/// <summary>Fixed catalogue of the navigation routes the assistant may propose.</summary>
public static class AiTelsavoCatalogue
{
    /// <summary>
    /// Matching is ordinal and case-sensitive: "dashboard" passes while "Dashboard", an empty
    /// string or null are rejected. The static Screens field is initialized before any call, even
    /// though it is declared below.
    /// </summary>
    public static bool IsAllowedRoute(string? route) => route is not null && Screens.ContainsKey(route);
    /// <summary>Screen key ⇒ (display title, what the screen does).</summary>
    public static readonly IReadOnlyDictionary<string, (string Title, string Description)> Screens = new Dictionary<string, (string, string)>(StringComparer.Ordinal)
    {
        // Each key is the value an AiProposal.Route carries; a new screen needs an entry here, or
        // proposals pointing to it fail IsAllowedRoute.
        ["dashboard"] = ("Home", "Health score, live CPU/memory, and the list of next steps."),
        ["apps"] = ("App updates", "Checks installed apps for updates (WinGet) and installs the ones you select."),
        ["drivers"] = ("Drivers", "Official Windows Update drivers, device problems and old driver packages."),
        ["unused"] = ("Installed & unused apps", "Shows apps you rarely use and launches their official uninstaller."),
        ["storage"] = ("Storage map", "What takes up space: apps, folders and large files."),
        ["cleanup"] = ("Disk Cleanup", "Removes safe, rebuildable caches and temporary files; old installers go to the Recycle Bin."),
        ["duplicates"] = ("Duplicate files", "Finds identical or similar files in a folder you choose."),
        ["fshealth"] = ("System & file health", "Broken shortcuts, invalid PATH entries, registry issues (with backups) and Windows integrity checks."),
        ["startup"] = ("Startup", "Choose which programs start with Windows; review right-click menu extensions."),
        ["privacy"] = ("Privacy & network", "Reversible Windows privacy switches and quick network checks."),
        ["recovery"] = ("Safety & recovery", "System Restore points, driver backups, health reports and the log of every change Telsavo made."),
        ["automation"] = ("Automation", "Premium: scheduled maintenance routines."),
        ["account"] = ("Account", "Local profile, plan and encrypted settings sync."),
        ["aibridge"] = ("AI Port", "This assistant, AI providers and MCP agents."),
        ["preferences"] = ("Preferences", "Language, theme and start-up behaviour."),
    };
}
