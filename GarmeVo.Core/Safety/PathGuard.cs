/*
 * Decides whether a filesystem path may be deleted, cleaned or scanned for duplicates, answering
 * with a bool or a (Safe, Reason) pair. Nearly every check goes through Normalize, which makes
 * input absolute, trims trailing separators and writes drive roots as "X:\", and through
 * IsPathWithin, which compares those forms case-insensitively on whole segments. ValidateDeletion,
 * IsSafeForDuplicateScan, ValidateCleanupRoot and ValidateUserTempRoot chain the narrower tests
 * (drive root, system prefixes, security-software keywords, personal roots, excluded segments,
 * reparse points) and stop at the first that fails. System folder paths are read once into static
 * fields, while KnownFolderSet.Current reads them again on each call for the cleanup validators.
 * IsFileInsideValidatedRoot and ShouldDescendIntoDirectory serve enumeration after a root has
 * passed validation.
 */
using System.Runtime.InteropServices;

namespace GarmeVo.Core.Safety;

/// <summary>
/// Central protection layer for every destructive operation. Evaluates paths before
/// deletion, cleanup, or duplicate scanning. Prevents system drive accidents, Windows
/// kernel folder damage, and protected software loss.
/// </summary>
public static class PathGuard
{
    /// <summary>
    /// Returns the shell folder without trailing separators, or the fixed fallback when the
    /// platform reports none, so the static fields below are never empty.
    /// </summary>
    private static string ResolveSystemDir(Environment.SpecialFolder folder, string fallback)
    {
        var path = Environment.GetFolderPath(folder);
        return string.IsNullOrWhiteSpace(path)
            ? fallback
            : path.TrimEnd('\\', '/');
    }

    private static readonly string WindowsDir = ResolveSystemDir(
        Environment.SpecialFolder.Windows, @"C:\Windows");
    private static readonly string ProgramFilesDir = ResolveSystemDir(
        Environment.SpecialFolder.ProgramFiles, @"C:\Program Files");
    private static readonly string ProgramFilesX86Dir = ResolveSystemDir(
        Environment.SpecialFolder.ProgramFilesX86, @"C:\Program Files (x86)");
    private static readonly string ProgramDataDir = ResolveSystemDir(
        Environment.SpecialFolder.CommonApplicationData, @"C:\ProgramData");
    /// <summary>
    /// Path.GetPathRoot of "C:\Windows" gives "C:\", so the Recovery and recycle-bin prefixes
    /// follow whichever drive Windows lives on.
    /// </summary>
    private static readonly string SystemDriveRoot = Path.GetPathRoot(WindowsDir) ?? @"C:\";

    /// <summary>
    /// The prefixes are stored raw; IsPathWithin normalizes both sides at each comparison. A path
    /// inside any entry, or equal to it, is protected.
    /// </summary>
    private static string[] BuildProtectedSystemPrefixes() => new[]
    {
        Path.Combine(WindowsDir, "System32"),
        Path.Combine(WindowsDir, "SysWOW64"),
        Path.Combine(WindowsDir, "WinSxS"),
        Path.Combine(WindowsDir, "Boot"),
        Path.Combine(WindowsDir, "servicing"),
        Path.Combine(WindowsDir, "assembly"),
        Path.Combine(WindowsDir, "Fonts"),
        Path.Combine(WindowsDir, "INF"),
        Path.Combine(WindowsDir, "SystemApps"),
        Path.Combine(WindowsDir, "SystemResources"),
        ProgramFilesDir,
        ProgramFilesX86Dir,
        Path.Combine(SystemDriveRoot, "Recovery"),
        Path.Combine(SystemDriveRoot, "$Recycle.Bin"),
        Path.Combine(SystemDriveRoot, "System Volume Information"),
        Path.Combine(ProgramDataDir, "Microsoft", "Windows Defender"),
        Path.Combine(ProgramFilesDir, "Windows Defender"),
        Path.Combine(ProgramFilesDir, "McAfee"),
        Path.Combine(ProgramFilesX86Dir, "McAfee"),
        Path.Combine(ProgramFilesDir, "Common Files", "McAfee"),
        Path.Combine(ProgramFilesX86Dir, "Common Files", "McAfee"),
        Path.Combine(ProgramDataDir, "McAfee"),
        Path.Combine(ProgramDataDir, "McAfee.com"),
        Path.Combine(ProgramDataDir, "Trellix"),
        Path.Combine(ProgramFilesDir, "Malwarebytes"),
        Path.Combine(ProgramDataDir, "Malwarebytes"),
        Path.Combine(ProgramFilesDir, "Bitdefender"),
        Path.Combine(ProgramDataDir, "Bitdefender"),
        Path.Combine(ProgramFilesDir, "ESET"),
        Path.Combine(ProgramDataDir, "ESET"),
        Path.Combine(ProgramFilesDir, "Norton"),
        Path.Combine(ProgramFilesDir, "Avast Software"),
        Path.Combine(ProgramFilesDir, "AVG"),
        Path.Combine(ProgramFilesDir, "Kaspersky Lab"),
        Path.Combine(ProgramFilesDir, "Sophos"),
        Path.Combine(ProgramFilesDir, "Trend Micro")
    };

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below the folder fields it
    /// reads; moved above them, Path.Combine would receive null.
    /// </summary>
    private static readonly string[] ProtectedSystemPrefixes = BuildProtectedSystemPrefixes();

    /// <summary>
    /// Paths inside these folders are declared unprotected by IsProtectedSystemPath before the
    /// prefix and drive-letter checks run, although the keyword check still applies first.
    /// </summary>
    private static readonly string[] SafeWindowsSubfolders =
    {
        Path.Combine(WindowsDir, "Temp"),
        Path.Combine(WindowsDir, "Minidump"),
        Path.Combine(WindowsDir, "SoftwareDistribution", "Download"),
        Path.Combine(WindowsDir, "SoftwareDistribution", "DeliveryOptimization"),
        Path.Combine(WindowsDir, "Logs", "CBS")
    };

    /// <summary>
    /// Matched as lowercase substrings anywhere in the path, not as whole segments.
    /// </summary>
    private static readonly string[] ProtectedSecurityKeywords =
    {
        "mcafee", "mfemms", "mcshield", "mctray", "mfevtps", "trellix",
        "windows defender", "msmpeng", "securityhealth", "malwarebytes",
        "bitdefender", "kaspersky", "eset", "norton", "symantec", "avast",
        "avg", "sophos", "trend micro", "crowdstrike"
    };

    public static bool IsProtectedSecurityPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        // A keyword inside an unrelated word still matches, so a folder such as C:\Data\Presets
        // counts as security software and is protected.
        var lower = path.ToLowerInvariant();
        return ProtectedSecurityKeywords.Any(k => lower.Contains(k, StringComparison.Ordinal));
    }

    /// <summary>
    /// A bare "c:" becomes "C:\" here instead of meaning the current directory on drive C. "c:/"
    /// becomes "C:\" as well. Anything else is resolved against the current directory by
    /// GetFullPath, and ".." segments are collapsed.
    /// </summary>
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        var trimmed = path.Trim();
        if (trimmed.Length == 2 && trimmed[1] == ':')
        {
            return trimmed.ToUpperInvariant() + "\\";
        }

        if (trimmed.Length == 3 && trimmed[1] == ':' && (trimmed[2] == '\\' || trimmed[2] == '/'))
        {
            return $"{char.ToUpperInvariant(trimmed[0])}:\\";
        }

        try
        {
            var full = Path.GetFullPath(trimmed);
            // Roots such as "C:\" are three characters long and keep their separator; everything
            // longer loses trailing separators, so "C:\Temp\" and "C:\Temp" compare equal.
            return full.Length > 3 ? full.TrimEnd('\\', '/') : full;
        }
        catch
        {
            // Input that GetFullPath rejects is returned only trimmed, so it may stay relative.
            return trimmed.TrimEnd('\\', '/');
        }
    }

    /// <summary>
    /// Empty or blank input counts as a root so callers fail closed. Only drive-letter forms ("C:"
    /// or "C:\") are recognised as roots here.
    /// </summary>
    public static bool IsDriveRoot(string path)
    {
        var normalized = Normalize(path);
        if (string.IsNullOrEmpty(normalized))
        {
            return true;
        }

        return normalized.Length <= 3 && normalized.Length >= 2 && normalized[1] == ':';
    }

    /// <summary>
    /// Checks run in a fixed order: blank or root, then security keywords, then the allowed Windows
    /// subfolders, then the Windows and ProgramData folders themselves, then the stored prefixes,
    /// and finally a drive-independent name test. Blank input returns true, the opposite of
    /// IsProtectedSecurityPath.
    /// </summary>
    public static bool IsProtectedSystemPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        var normalized = Normalize(path);
        if (IsDriveRoot(normalized))
        {
            return true;
        }

        if (IsProtectedSecurityPath(normalized))
        {
            return true;
        }

        foreach (var allowed in SafeWindowsSubfolders)
        {
            if (IsPathWithin(normalized, allowed))
            {
                return false;
            }
        }

        // Only the Windows and ProgramData folders themselves are blocked here. Their other
        // subfolders are blocked only when a prefix below names them.
        if (normalized.Equals(WindowsDir, StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals(ProgramDataDir, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var prefix in ProtectedSystemPrefixes)
        {
            if (IsPathWithin(normalized, prefix))
            {
                return true;
            }
        }

        // Repeats the main names for every drive letter, so "D:\Program Files (x86)\Tool" is
        // protected even though the stored prefixes name only the system drive. StartsWith also
        // catches "D:\Program Files Backup", while "D:\Windows" is blocked only as the exact
        // folder.
        if (normalized.Length > 3 && normalized[1] == ':')
        {
            var rest = normalized[2..];
            if (rest.Equals("\\Windows", StringComparison.OrdinalIgnoreCase) ||
                rest.StartsWith(@"\Windows\System32", StringComparison.OrdinalIgnoreCase) ||
                rest.StartsWith(@"\Windows\SysWOW64", StringComparison.OrdinalIgnoreCase) ||
                rest.StartsWith(@"\Windows\WinSxS", StringComparison.OrdinalIgnoreCase) ||
                rest.StartsWith(@"\Program Files", StringComparison.OrdinalIgnoreCase) ||
                rest.StartsWith(@"\$Recycle.Bin", StringComparison.OrdinalIgnoreCase) ||
                rest.StartsWith(@"\System Volume Information", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the root folders themselves match, by exact equality; files and subfolders beneath them
    /// do not. Blank input returns true so the caller fails closed.
    /// </summary>
    public static bool IsUserProfileOrPersonalRoot(string path)
    {
        var normalized = Normalize(path);
        if (string.IsNullOrEmpty(normalized))
        {
            return true;
        }

        var userProfile = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        if (normalized.Equals(userProfile, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The folder holding every profile, and any profile's AppData folder, are roots too.
        var usersRoot = Path.GetDirectoryName(userProfile);
        // With a profile of C:\Users\bob, usersRoot is C:\Users. A path ending in AppData matches
        // when its grandparent is that folder, so C:\Users\alice\AppData counts for any profile.
        if (!string.IsNullOrEmpty(usersRoot) &&
            (normalized.Equals(usersRoot, StringComparison.OrdinalIgnoreCase) ||
             (Path.GetFileName(normalized).Equals("AppData", StringComparison.OrdinalIgnoreCase) &&
              string.Equals(Path.GetDirectoryName(Path.GetDirectoryName(normalized)), usersRoot, StringComparison.OrdinalIgnoreCase))))
        {
            return true;
        }

        var downloads = Path.Combine(userProfile, "Downloads");
        // Downloads is built from the profile path, because Downloads is not among the special
        // folders listed below.
        if (!string.IsNullOrEmpty(userProfile) &&
            normalized.Equals(Normalize(downloads), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        foreach (var special in new[]
        {
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos,
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.ApplicationData,
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolder.StartMenu
        })
        {
            var specialPath = Normalize(Environment.GetFolderPath(special));
            if (!string.IsNullOrEmpty(specialPath) &&
                normalized.Equals(specialPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly string[] ExcludedSegmentNames =
    {
        ".git", ".hg", ".svn", "node_modules", "$recycle.bin", "system volume information"
    };

    /// <summary>
    /// Blank input returns true so it is treated as excluded. Segments are compared whole after
    /// lowercasing, so "C:\src\node_modules\x" matches but "C:\node_modules_old" does not.
    /// </summary>
    public static bool ContainsExcludedSegment(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return true;
        }

        return path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(seg => ExcludedSegmentNames.Contains(seg.ToLowerInvariant()));
    }

    /// <summary>
    /// The names come from the Windows reparse tags; any other tag on a reparse point is not
    /// treated as unsafe.
    /// </summary>
    private const uint IO_REPARSE_TAG_MOUNT_POINT = 0xA0000003;
    private const uint IO_REPARSE_TAG_SYMLINK = 0xA000000C;
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstFileW(
        string lpFileName, out WIN32_FIND_DATAW lpFindFileData);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(IntPtr hFindFile);

    /// <summary>
    /// The fields mirror the native find-data layout field for field, and the two fixed-size
    /// strings must keep these lengths for the marshaller to read the entry correctly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WIN32_FIND_DATAW
    {
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        public uint dwReserved0;
        public uint dwReserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string cAlternateFileName;
    }

    /// <summary>
    /// Walks from the path up through each ancestor and stops before the drive root. For C:\a\b it
    /// tests C:\a\b, then C:\a, then stops at C:\. Any junction or symbolic link on the way returns
    /// true.
    /// </summary>
    public static bool HasUnsafeReparsePoint(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var current = Normalize(path);
        while (!string.IsNullOrWhiteSpace(current) && !IsDriveRoot(current))
        {
            if (IsSingleNodeSymlinkOrJunction(current))
            {
                return true;
            }

            var parent = Path.GetDirectoryName(current);
            // GetDirectoryName returns null at a root and may return the same string for an odd
            // input; either ends the walk instead of looping.
            if (string.IsNullOrWhiteSpace(parent) ||
                parent.Equals(current, StringComparison.OrdinalIgnoreCase))
            {
                break;
            }

            current = parent;
        }

        return false;
    }

    /// <summary>
    /// Without wildcards, FindFirstFileW returns the entry itself rather than its contents. When
    /// the reparse attribute is set, dwReserved0 carries the reparse tag. A missing path, a failed
    /// lookup or any exception all give false.
    /// </summary>
    private static bool IsSingleNodeSymlinkOrJunction(string nodePath)
    {
        try
        {
            if (!File.Exists(nodePath) && !Directory.Exists(nodePath))
            {
                return false;
            }

            var handle = FindFirstFileW(nodePath.TrimEnd('\\', '/'), out var data);
            if (handle == INVALID_HANDLE_VALUE)
            {
                return false;
            }

            try
            {
                const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
                if ((data.dwFileAttributes & FILE_ATTRIBUTE_REPARSE_POINT) != 0)
                {
                    return data.dwReserved0 == IO_REPARSE_TAG_SYMLINK ||
                           data.dwReserved0 == IO_REPARSE_TAG_MOUNT_POINT;
                }
            }
            finally
            {
                // Runs on every path out of the inner try, including the early return, so the find
                // handle is always released.
                FindClose(handle);
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Central validation before any destructive filesystem operation on a candidate path.
    /// </summary>
    public static (bool Safe, string Reason) ValidateDeletion(
        string path,
        bool allowUserPersonalFiles = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return (false, "Path is empty.");
        }

        var normalized = Normalize(path);

        if (IsDriveRoot(normalized))
        {
            return (false, "Drive roots are permanently protected.");
        }

        if (IsProtectedSystemPath(normalized))
        {
            return (false, $"Protected Windows system or application path: {normalized}");
        }

        if (IsUserProfileOrPersonalRoot(normalized))
        {
            return (false, $"Protected user profile root folder: {normalized}");
        }

        if (ContainsExcludedSegment(normalized))
        {
            return (false, "Protected repository or system directory segment detected.");
        }

        if (HasUnsafeReparsePoint(normalized))
        {
            return (false, "Blocked symbolic link or directory junction redirection for data-loss protection.");
        }

        // IsUserProfileOrPersonalRoot guards only the library roots; this also blocks everything
        // inside Documents, Pictures, Music and Videos. Desktop and Downloads contents are not
        // covered here, so C:\Users\bob\Downloads\a.zip can pass even when the flag is false.
        if (!allowUserPersonalFiles)
        {
            var documents = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
            var pictures = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures));
            var music = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic));
            var videos = Normalize(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos));

            if ((!string.IsNullOrEmpty(documents) && IsPathWithin(normalized, documents)) ||
                (!string.IsNullOrEmpty(pictures) && IsPathWithin(normalized, pictures)) ||
                (!string.IsNullOrEmpty(music) && IsPathWithin(normalized, music)) ||
                (!string.IsNullOrEmpty(videos) && IsPathWithin(normalized, videos)))
            {
                return (false, "Personal library files are protected from automated cleanup.");
            }
        }

        return (true, "Allowed");
    }

    /// <summary>
    /// Duplicate Finder: reject system, program data and repository paths as scan roots.
    /// </summary>
    public static bool IsSafeForDuplicateScan(string directoryPath)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
        {
            return false;
        }

        var normalized = Normalize(directoryPath);
        if (IsProtectedSystemPath(normalized))
        {
            return false;
        }

        if (ContainsExcludedSegment(normalized))
        {
            return false;
        }

        if (HasUnsafeReparsePoint(normalized))
        {
            return false;
        }

        if (normalized.Equals(WindowsDir, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // IsProtectedSystemPath blocks only named Windows subfolders, so this adds the rest of the
        // Windows tree, including the subfolders that check would allow.
        if (normalized.StartsWith(WindowsDir + "\\", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // StartsWith without a separator also rejects siblings whose names begin the same way,
        // such as C:\ProgramDataBackup.
        if (normalized.StartsWith(ProgramDataDir, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Appending the separator keeps C:\FooBar from counting as inside C:\Foo. A drive root parent
    /// normalizes to "C:\", so the added separator makes "C:\\" and only the root itself matches
    /// it. Blank input on either side returns false.
    /// </summary>
    public static bool IsPathWithin(string candidate, string parent)
    {
        var normalizedCandidate = Normalize(candidate);
        var normalizedParent = Normalize(parent);
        if (string.IsNullOrEmpty(normalizedCandidate) || string.IsNullOrEmpty(normalizedParent))
        {
            return false;
        }

        return normalizedCandidate.Equals(normalizedParent, StringComparison.OrdinalIgnoreCase) ||
               normalizedCandidate.StartsWith(normalizedParent + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Accepts a bare "C:" as absolute, matching how Normalize treats it, but rejects
    /// drive-relative forms such as "C:foo" and rooted forms such as "\foo".
    /// </summary>
    private static bool IsAbsoluteInput(string path)
    {
        var trimmed = path.Trim();
        if (trimmed.Length == 2 && trimmed[1] == ':')
        {
            return true;
        }

        try
        {
            return Path.IsPathFullyQualified(trimmed);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any segment beginning with OneDrive matches, so "OneDriveBackup" counts too, even when no
    /// sync root is registered.
    /// </summary>
    private static bool HasOneDriveLikeSegment(string normalizedPath)
    {
        return normalizedPath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Any(s => s.StartsWith("OneDrive", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Validates a folder that a cleanup scanner enumerates and deletes files inside.
    /// </summary>
    public static (bool Safe, string Reason) ValidateCleanupRoot(
        string root,
        string expectedParent,
        KnownFolderSet? known = null,
        bool allowUnderProgramFiles = false,
        bool checkReparsePoints = true)
    {
        if (string.IsNullOrWhiteSpace(root))
        {
            return (false, "Cleanup folder is not set.");
        }

        if (string.IsNullOrWhiteSpace(expectedParent))
        {
            return (false, "No expected parent folder is known for this cleanup location.");
        }

        known ??= KnownFolderSet.Current();

        if (!IsAbsoluteInput(root))
        {
            return (false, $"{root} is not an absolute path.");
        }

        var normalized = Normalize(root);
        if (string.IsNullOrEmpty(normalized) || IsDriveRoot(normalized))
        {
            return (false, $"{root} is a drive root, not a temp/cache folder.");
        }

        if (ContainsExcludedSegment(normalized))
        {
            return (false, $"{normalized} contains a protected repository/system folder segment.");
        }

        var forbidden = new List<(string Path, string Name)>
        {
            (known.UserProfile, "your user profile"),
            (known.LocalAppData, @"AppData\Local"),
            (known.RoamingAppData, @"AppData\Roaming"),
            (known.Windows, "the Windows folder"),
            (known.ProgramData, "ProgramData")
        };
        forbidden.AddRange(known.ProgramFiles.Select(p => (p, "Program Files")));
        forbidden.AddRange(known.PersonalFolders.Select(p => (p, "a personal folder")));
        forbidden.AddRange(known.OneDriveRoots.Select(p => (p, "OneDrive")));

        // The direction is reversed from later checks: this rejects a root that holds a known
        // folder. C:\Users\bob\AppData is refused because it contains LocalAppData, even though it
        // is not inside it.
        foreach (var (folder, name) in forbidden)
        {
            if (!string.IsNullOrWhiteSpace(folder) && IsPathWithin(folder, normalized))
            {
                return (false, $"{normalized} is (or contains) {name}.");
            }
        }

        var isPersonal = !string.IsNullOrWhiteSpace(normalized) &&
            (known.PersonalFolders.Concat(known.OneDriveRoots)
                .Any(p => !string.IsNullOrWhiteSpace(p) && IsPathWithin(normalized, p)));
        if (isPersonal)
        {
            return (false, $"{normalized} is inside a personal or OneDrive folder.");
        }

        if (HasOneDriveLikeSegment(normalized))
        {
            return (false, $"{normalized} looks like a OneDrive-synced folder.");
        }

        // With the flag set, paths in Program Files skip IsProtectedSystemPath, which would always
        // block them, and are filtered only by the security keywords. C:\Windows\Temp reaches the
        // else branch and passes, because it is on the allowed list.
        var isUnderProgramFiles = known.ProgramFiles
            .Any(p => !string.IsNullOrWhiteSpace(p) && IsPathWithin(normalized, p));
        if (isUnderProgramFiles)
        {
            if (!allowUnderProgramFiles)
            {
                return (false, $"{normalized} is inside Program Files.");
            }

            if (IsProtectedSecurityPath(normalized))
            {
                return (false, $"{normalized} belongs to security software.");
            }
        }
        else if (IsProtectedSystemPath(normalized))
        {
            return (false, $"{normalized} is a protected Windows/system location.");
        }

        // A root equal to expectedParent counts as inside it, so callers may pass the same folder
        // as both arguments.
        if (!IsPathWithin(normalized, expectedParent))
        {
            return (false, $"{normalized} is not inside the expected location {Normalize(expectedParent)}.");
        }

        // Runs last because it touches the disk; callers that already checked the path can turn it
        // off.
        if (checkReparsePoints && HasUnsafeReparsePoint(normalized))
        {
            return (false, $"{normalized} is (or is reached through) a junction or symbolic link.");
        }

        return (true, "Allowed");
    }

    /// <summary>
    /// A TEMP inside LocalAppData must lie under LocalAppData\Temp;
    /// C:\Users\bob\AppData\Local\Other fails the later containment check. Elsewhere the leaf must
    /// be named Temp or Tmp, and the folder becomes its own expected parent, so that containment
    /// check always passes. Program Files stays disallowed.
    /// </summary>
    public static (bool Safe, string Reason) ValidateUserTempRoot(
        string tempRoot,
        KnownFolderSet? known = null,
        bool checkReparsePoints = true)
    {
        if (string.IsNullOrWhiteSpace(tempRoot))
        {
            return (false, "The TEMP folder is not set.");
        }

        if (!IsAbsoluteInput(tempRoot))
        {
            return (false, $"The TEMP folder ({tempRoot}) is not an absolute path.");
        }

        known ??= KnownFolderSet.Current();
        var normalizedTemp = Normalize(tempRoot);
        string expectedParent;

        if (!string.IsNullOrWhiteSpace(known.LocalAppData) &&
            IsPathWithin(normalizedTemp, known.LocalAppData))
        {
            expectedParent = Path.Combine(known.LocalAppData, "Temp");
        }
        else
        {
            var leaf = Path.GetFileName(normalizedTemp);
            if (!leaf.Equals("Temp", StringComparison.OrdinalIgnoreCase) &&
                !leaf.Equals("Tmp", StringComparison.OrdinalIgnoreCase))
            {
                return (false, $"{normalizedTemp} does not look like a temp folder.");
            }

            expectedParent = normalizedTemp;
        }

        return ValidateCleanupRoot(normalizedTemp, expectedParent, known,
            checkReparsePoints: checkReparsePoints);
    }

    /// <summary>
    /// The whole path is tested, so a directory below any excluded ancestor is skipped as well, and
    /// reparse points are never entered during enumeration.
    /// </summary>
    public static bool ShouldDescendIntoDirectory(string path, FileAttributes attributes)
    {
        return (attributes & FileAttributes.ReparsePoint) == 0 &&
               !ContainsExcludedSegment(path);
    }

    /// <summary>
    /// The file must lie strictly inside a root; a path equal to a root does not count. The first
    /// matching root in collection order wins, and matchedRoot keeps it even when a later check
    /// returns false.
    /// </summary>
    public static bool IsFileInsideValidatedRoot(
        string file,
        IReadOnlyCollection<string> validatedRoots,
        bool allowUnderProgramFiles,
        out string matchedRoot)
    {
        matchedRoot = null!;
        if (string.IsNullOrWhiteSpace(file) || validatedRoots.Count == 0)
        {
            return false;
        }

        var normalizedFile = Normalize(file);
        if (IsDriveRoot(normalizedFile) || ContainsExcludedSegment(normalizedFile))
        {
            return false;
        }

        foreach (var raw in validatedRoots)
        {
            var root = Normalize(raw);
            if (!normalizedFile.Equals(root, StringComparison.OrdinalIgnoreCase) &&
                IsPathWithin(normalizedFile, root))
            {
                matchedRoot = root;
                break;
            }
        }

        if (matchedRoot == null)
        {
            return false;
        }

        if (IsProtectedSecurityPath(normalizedFile))
        {
            return false;
        }

        // Without the flag, every system test applies to the file.
        if (!allowUnderProgramFiles && IsProtectedSystemPath(normalizedFile))
        {
            return false;
        }

        // With the flag, Program Files files are allowed, but anything under the Windows folder is
        // still checked, and the security keywords were already applied above.
        if (allowUnderProgramFiles && IsPathWithin(normalizedFile, WindowsDir) && IsProtectedSystemPath(normalizedFile))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Holds the folder paths that ValidateCleanupRoot compares against. Values are stored as the
    /// platform returns them and normalized only when compared. Empty defaults let tests build a
    /// partial set.
    /// </summary>
    public sealed record KnownFolderSet
    {
        public string UserProfile { get; init; } = string.Empty;
        public string LocalAppData { get; init; } = string.Empty;
        public string RoamingAppData { get; init; } = string.Empty;
        public string Windows { get; init; } = string.Empty;
        public string ProgramData { get; init; } = string.Empty;
        public IReadOnlyList<string> ProgramFiles { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> PersonalFolders { get; init; } = Array.Empty<string>();
        public IReadOnlyList<string> OneDriveRoots { get; init; } = Array.Empty<string>();

        public static KnownFolderSet Current()
        {
            // Converts any lookup failure into an empty string, which every consumer skips.
            static string Get(Environment.SpecialFolder folder)
            {
                try
                {
                    return Environment.GetFolderPath(folder);
                }
                catch
                {
                    return string.Empty;
                }
            }

            var userProfile = Get(Environment.SpecialFolder.UserProfile);

            var personalFolders = new List<string>
            {
                Get(Environment.SpecialFolder.DesktopDirectory),
                Get(Environment.SpecialFolder.MyDocuments),
                Get(Environment.SpecialFolder.MyPictures),
                Get(Environment.SpecialFolder.MyMusic),
                Get(Environment.SpecialFolder.MyVideos)
            };
            // The defaults under the profile are added next to the shell-reported folders, so a
            // redirected library and its usual location are both covered; duplicates are harmless.
            if (!string.IsNullOrEmpty(userProfile))
            {
                personalFolders.Add(Path.Combine(userProfile, "Downloads"));
                personalFolders.Add(Path.Combine(userProfile, "Desktop"));
                personalFolders.Add(Path.Combine(userProfile, "Documents"));
                personalFolders.Add(Path.Combine(userProfile, "Pictures"));
                personalFolders.Add(Path.Combine(userProfile, "Music"));
                personalFolders.Add(Path.Combine(userProfile, "Videos"));
            }

            var oneDriveRoots = new List<string>();
            foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
            {
                var value = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    oneDriveRoots.Add(value);
                }
            }

            // Folders in the profile whose names start with OneDrive are added even when no
            // environment variable names them. Enumeration errors leave only the variable-based
            // entries.
            try
            {
                if (!string.IsNullOrEmpty(userProfile) && Directory.Exists(userProfile))
                {
                    foreach (var dir in Directory.EnumerateDirectories(userProfile, "OneDrive*"))
                    {
                        oneDriveRoots.Add(dir);
                    }
                }
            }
            catch
            {
            }

            var windowsDir = Get(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windowsDir))
            {
                // Falls back to the SystemRoot variable, then to the static field, so Windows is
                // never empty here.
                windowsDir = Environment.GetEnvironmentVariable("SystemRoot") ?? WindowsDir;
            }

            return new KnownFolderSet
            {
                UserProfile = userProfile,
                LocalAppData = Get(Environment.SpecialFolder.LocalApplicationData),
                RoamingAppData = Get(Environment.SpecialFolder.ApplicationData),
                Windows = windowsDir,
                ProgramData = Get(Environment.SpecialFolder.CommonApplicationData),
                ProgramFiles = new[]
                    {
                        Get(Environment.SpecialFolder.ProgramFiles),
                        Get(Environment.SpecialFolder.ProgramFilesX86)
                    }
                    .Where(p => !string.IsNullOrEmpty(p))
                    .ToList(),
                PersonalFolders = personalFolders.Where(p => !string.IsNullOrEmpty(p)).ToList(),
                OneDriveRoots = oneDriveRoots
            };
        }
    }
}
