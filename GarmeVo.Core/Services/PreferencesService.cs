using System.Text.Json;

namespace GarmeVo.Core.Services;

/// <summary>The user's saved preferences (preferences.json in the active profile folder).</summary>
public sealed class UserPreferences
{
    /// <summary>Interface language code; null until the user picks one.</summary>
    public string? Language { get; set; }
    /// <summary>Keep a tray icon and hide the window on close.</summary>
    public bool TrayMonitorEnabled { get; set; }
    public List<string> ExcludedAppUpdateIds { get; set; } = new();
    public string LastDuplicateFolder { get; set; } = string.Empty;
    public List<string>? DuplicateExcludedFolders { get; set; } = new();
}

/// <summary>
/// Loads and saves <see cref="UserPreferences"/> in the active profile folder. A missing or
/// unreadable file reads as the defaults.
/// </summary>
public sealed class PreferencesService
{
    private const string FileName = "preferences.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    private readonly object _lock = new();
    private string _profileDir;

    public PreferencesService(string profileDirectory)
    {
        _profileDir = profileDirectory;
    }

    /// <summary>Follows the active profile after a sign-in or sign-out; a blank path is ignored.</summary>
    public void SwitchProfileDirectory(string profileDirectory)
    {
        if (string.IsNullOrWhiteSpace(profileDirectory)) return;
        lock (_lock) _profileDir = profileDirectory;
    }

    public UserPreferences Load()
    {
        lock (_lock)
        {
            try
            {
                var path = Path.Combine(_profileDir, FileName);
                if (File.Exists(path))
                {
                    var prefs = JsonSerializer.Deserialize<UserPreferences>(File.ReadAllText(path), JsonOptions);
                    if (prefs is not null)
                    {
                        prefs.ExcludedAppUpdateIds ??= new();
                        prefs.LastDuplicateFolder ??= string.Empty;
                        return prefs;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // Unreadable preferences fall back to the defaults; the next save replaces them.
            }
            return new UserPreferences();
        }
    }

    public void Save(UserPreferences preferences)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_profileDir);
            File.WriteAllText(Path.Combine(_profileDir, FileName), JsonSerializer.Serialize(preferences, JsonOptions));
        }
    }
}
