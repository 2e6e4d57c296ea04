using System.Runtime.InteropServices;
using GarmeVo.Core.Safety;

namespace GarmeVo.Core.Services;

/// <summary>
/// The Windows Recycle Bin through shell32: size, emptying, and guarded moves of files and
/// folders into it (always undoable, never shown as a dialog).
/// </summary>
public static class RecycleBinService
{
    /// <summary>
    /// Total bytes and items in the Recycle Bins of all drives; (0, 0) when Windows cannot
    /// report them.
    /// </summary>
    public static (long bytes, long items) GetRecycleBinStats()
    {
        try
        {
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            // A null root queries every drive's bin.
            int hr = SHQueryRecycleBin(null, ref info);
            return hr == 0 ? (info.i64Size, info.i64NumItems) : (0, 0);
        }
        catch
        {
            return (0, 0);
        }
    }

    /// <summary>
    /// Empties the Recycle Bins of all drives without confirmation, progress UI or sound.
    /// </summary>
    public static (bool ok, string err) EmptyRecycleBin()
    {
        try
        {
            int hr = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            if (hr == 0) return (true, string.Empty);
            // Windows answers an already empty bin with an error code, so that still counts as
            // emptied.
            var (_, items) = GetRecycleBinStats();
            return items == 0 ? (true, string.Empty) : (false, $"Windows could not empty the Recycle Bin (0x{hr:X8}).");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Moves existing files to the Recycle Bin in one shell operation, after each passes
    /// PathGuard.ValidateDeletion (personal library files only when
    /// <paramref name="allowUserPersonalFiles"/>). Counts and bytes cover only files that are gone
    /// afterwards; every skipped or failed file gets a warning.
    /// </summary>
    public static (int moved, long bytes, List<string> warnings) DeleteBatchToRecycleBin(List<string> paths, bool allowUserPersonalFiles)
    {
        var warnings = new List<string>();
        var accepted = new List<(string Path, long Size)>();

        foreach (var raw in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var path = PathGuard.Normalize(raw);
            var (safe, reason) = PathGuard.ValidateDeletion(path, allowUserPersonalFiles);
            if (!safe)
            {
                warnings.Add($"{Path.GetFileName(raw)}: Blocked by Telsavo Safety Guard ({reason}).");
                continue;
            }

            try
            {
                if (!File.Exists(path))
                {
                    warnings.Add($"{Path.GetFileName(path)}: File was already moved or removed.");
                    continue;
                }
                // Measured now, because nothing is left to measure once it has moved.
                accepted.Add((path, new FileInfo(path).Length));
            }
            catch (Exception ex)
            {
                warnings.Add($"{Path.GetFileName(path)}: {ex.Message}");
            }
        }

        if (accepted.Count == 0) return (0, 0, warnings);

        try
        {
            int rc = RecycleToBin(accepted.Select(a => a.Path));
            if (rc != 0) warnings.Add($"Windows reported error 0x{rc:X} while moving files to the Recycle Bin.");
        }
        catch (Exception ex)
        {
            warnings.Add($"Recycle Bin: {ex.Message}");
        }

        int moved = 0;
        long bytes = 0;
        foreach (var (path, size) in accepted)
        {
            if (File.Exists(path))
            {
                warnings.Add($"{Path.GetFileName(path)}: Could not be moved to the Recycle Bin.");
                continue;
            }
            moved++;
            bytes += size;
        }

        return (moved, bytes, warnings);
    }

    /// <summary>
    /// Moves one file or folder to the Recycle Bin after PathGuard.ValidateDeletion. The path
    /// must be a file when <paramref name="isFile"/> is set and a folder otherwise; a folder that
    /// still has contents is moved only when <paramref name="recursive"/> is set; with
    /// <paramref name="protectStartup"/>, anything in or enclosing a Startup folder is refused.
    /// </summary>
    public static (bool, string?) DeleteSafe(string path, bool recursive, bool isFile, bool protectStartup)
    {
        var normalized = PathGuard.Normalize(path);
        var (safe, reason) = PathGuard.ValidateDeletion(normalized);
        if (!safe) return (false, $"Blocked by Telsavo Safety Guard ({reason}).");

        if (protectStartup)
        {
            foreach (var folder in new[] { Environment.SpecialFolder.Startup, Environment.SpecialFolder.CommonStartup })
            {
                var startup = Environment.GetFolderPath(folder);
                if (!string.IsNullOrWhiteSpace(startup) &&
                    (PathGuard.IsPathWithin(normalized, startup) || PathGuard.IsPathWithin(startup, normalized)))
                {
                    return (false, "Blocked: the path holds Windows startup items.");
                }
            }
        }

        try
        {
            if (isFile ? !File.Exists(normalized) : !Directory.Exists(normalized))
            {
                return (false, isFile ? "File not found." : "Folder not found.");
            }
            if (!isFile && !recursive && Directory.EnumerateFileSystemEntries(normalized).Any())
            {
                return (false, "Folder is not empty.");
            }

            int rc = RecycleToBin(new[] { normalized });
            bool gone = isFile ? !File.Exists(normalized) : !Directory.Exists(normalized);
            return gone ? (true, null) : (false, $"Could not be moved to the Recycle Bin (0x{rc:X}).");
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// One silent, undoable FO_DELETE for all the given paths; returns SHFileOperation's code.
    /// </summary>
    private static int RecycleToBin(IEnumerable<string> paths)
    {
        var op = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // The list is NUL-separated and ends in two NULs (the marshaller adds the last one).
            pFrom = string.Join('\0', paths) + '\0',
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI
        };
        return SHFileOperation(ref op);
    }

    private const uint FO_DELETE = 0x0003;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;
    private const uint SHERB_NOCONFIRMATION = 0x00000001;
    private const uint SHERB_NOPROGRESSUI = 0x00000002;
    private const uint SHERB_NOSOUND = 0x00000004;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        [MarshalAs(UnmanagedType.Bool)] public bool fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);
}
