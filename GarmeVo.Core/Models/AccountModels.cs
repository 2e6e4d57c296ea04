namespace GarmeVo.Core.Models;

/// <summary>
/// The current sign-in state; a guest session when nobody is signed in.
/// </summary>
public sealed class AuthSessionState
{
    public bool IsAuthenticated { get; set; }
    public bool IsGuest { get; set; }
    public bool PersistentLogin { get; set; }
    public bool GoogleOAuthConfigured { get; set; }
    public string GoogleClientIdMasked { get; set; } = string.Empty;
    public string ProfileDirectory { get; set; } = string.Empty;
    public UserProfilePublic User { get; set; } = new();
}

/// <summary>
/// The public part of a local account; holds no password or recovery hashes.
/// </summary>
public sealed class UserProfilePublic
{
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    /// <summary>A data URL of the avatar image, or null when none is set.</summary>
    public string? AvatarUrl { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime LastSignInUtc { get; set; }
    public string SyncFolderPath { get; set; } = string.Empty;
    public DateTime? LastSyncedUtc { get; set; }
}

/// <summary>
/// Outcome of an account action, with the session state after it.
/// </summary>
public sealed class AuthActionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public AuthSessionState? Session { get; set; }
    /// <summary>A newly issued recovery key, shown to the user once.</summary>
    public string? OneTimeRecoveryKey { get; set; }
}
