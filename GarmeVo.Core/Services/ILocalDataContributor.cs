namespace GarmeVo.Core.Services;

/// <summary>The privacy console holds a list of data it can show and erase; one that does not
/// know a location exists cannot report it, and one that knows only that location cannot witness
/// erasure of the others. So each service that owns files on disk describes, erases and exports
/// them directly, and the console asks rather than assumes.</summary>
public interface ILocalDataContributor
{
    /// <summary>What is on this machine now, or null when nothing is stored.</summary>
    LocalDataItem? DescribeSharedData();

    /// <summary>Remove this service's copy of the data. Failures stay on the machine and the
    /// return value names them.</summary>
    IReadOnlyList<string> EraseSharedData();

    /// <summary>What a data export carries, copied as it is on disk: each file as a relative
    /// path in the bundle with its content. Empty when nothing is stored or any read fails, so
    /// the portability export skips the data without failing.</summary>
    IReadOnlyList<(string RelativePath, string Content)> ExportSharedData();
}
