namespace GarmeVo.Core.Services;

/// <summary>
/// Image format of an avatar, recognised from its header bytes. Only these three headers are
/// recognised. Any other image stays Unknown.
/// </summary>
public enum AvatarImageFormat
{
    /// <summary>Unrecognised header.</summary>
    Unknown,
    Png,
    Jpeg,
    WebP
}
