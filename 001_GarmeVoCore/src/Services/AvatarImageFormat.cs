namespace GarmeVo.Core.Services;

/// <summary>Image format of an avatar, recognised from its header bytes.</summary>
public enum AvatarImageFormat
{
    /// <summary>Unrecognised header.</summary>
    Unknown,
    /// <summary>
    /// Only these three headers are recognised. Any other image stays Unknown.
    /// </summary>
    Png,
    Jpeg,
    WebP
}
