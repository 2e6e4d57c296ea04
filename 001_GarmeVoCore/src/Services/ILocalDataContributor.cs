namespace GarmeVo.Core.Services;

/// <summary>The local files GarmeVo writes — avatars and diagnostic logs — are owned by
/// <see cref="LocalIdentityService"/> and <see cref="DiagnosticLogService"/>, not by the UI
/// and not by the privacy console alone. The console holds a list of data it can show and
/// erase; one that does not know a location exists cannot report it, and one that knows only
/// that location cannot witness erasure of the others. So each service that owns files on disk
/// describes, erases and exports them directly, and the console asks rather than assumes.
/// Kept in Core beside the identity service: both sides of the contract are plain System.IO.</summary>
public interface ILocalDataContributor
{
    /// <summary>What is on this machine now — folder and file count even when nothing is
    /// erasable — so the console can render a repair action instead of silence, and Settings
    /// can say what an automatic update would remove.</summary>
    LocalDataItem DescribeSharedData();

    /// <summary>Remove this service's copy of the data. Failures stay on the machine and the
    /// return value names them.</summary>
    IReadOnlyList<string> EraseSharedData();

    /// <summary>What a backup bundle carries, copied as they are on disk: one entry per owned
    /// store — the profile, every profile avatar, every diagnostic log separately — each a
    /// relative path under its own directory plus that directory's file in the bundle.
    /// Empty when nothing is stored or any read fails, so the portability export skips the
    /// data without failing.</summary>
    IReadOnlyList<(string RelativePath, string Content)> ExportSharedData();
}
