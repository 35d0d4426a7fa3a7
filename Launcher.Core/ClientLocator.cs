namespace Launcher.Core;

/// <summary>
/// The client root must be stable across patches and launcher updates and must
/// never be derived from the launcher executable.
/// </summary>
public static class ClientLocator
{
    public const string RetailDir = "_retail_";
    public const string BuildInfoName = ".build.info";
    public const string ClientExe = "Wow.exe";

    /// <summary>
    /// Accepts either the client root itself or the executable '_retail_' directory, then returns the full path of the root.
    /// </summary>
    public static string? FindRoot(string inputPath)
    {
        if (string.IsNullOrWhiteSpace(inputPath))
        {
            return null;
        }
        try
        {
            // The trailing separator is trimmed so GetDirectoryName and GetFileName below work on
            // the last real segment. For "C:\Game\_retail_\" they would otherwise see an empty
            // name.
            var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(inputPath.Trim()));
            if (File.Exists(full))
            {
                // a file path (e.g. the executable) -> its directory
                full = Path.GetDirectoryName(full) ?? full;
            }

            if (!Directory.Exists(full))
            {
                return null;
            }

            // Order matters: a _retail_ directory holding Wow.exe also passes IsFlatRoot, so the
            // retail check comes first and returns the parent.
            var parent = Path.GetDirectoryName(full);
            if (parent is not null && IsRetailDirName(full) && IsRetailRoot(parent))
            {
                return Path.GetFullPath(parent);
            }
            if (IsRoot(full))
            {
                return Path.GetFullPath(full);
            }
            // Any other directory exactly one level below a retail root, for example a folder next
            // to _retail_, resolves to that root. Deeper paths do not.
            if (parent is not null && IsRetailRoot(parent))
            {
                return Path.GetFullPath(parent);
            }
            return null;
        }
        catch
        {
            // string pathologies (illegal characters, extreme length) in the
            // user's path
            return null;
        }
    }

    public static bool IsRoot(string dir) => IsRetailRoot(dir) || IsFlatRoot(dir);

    /// <summary>
    /// A retail root has a _retail_ directory and either .build.info or
    /// _retail_\Wow.exe.
    /// </summary>
    public static bool IsRetailRoot(string dir)
        => Directory.Exists(Path.Combine(dir, RetailDir))
            && (File.Exists(Path.Combine(dir, BuildInfoName))
                || File.Exists(Path.Combine(dir, RetailDir, ClientExe)));

    public static bool IsFlatRoot(string dir) => File.Exists(Path.Combine(dir, ClientExe));

    public static bool HasRetail(string root) => Directory.Exists(Path.Combine(root, RetailDir));

    /// <summary>
    /// .build.info is always in the client root, never in '_retail_'.
    /// </summary>
    public static string BuildInfoPath(string root) => Path.Combine(root, BuildInfoName);

    /// <summary>
    /// Config.wtf is in '_retail_\WTF\', or in 'WTF\' of a flat root.
    /// </summary>
    public static string ConfigWtfPath(string root) =>
        HasRetail(root) ? Path.Combine(root, RetailDir, "WTF", "Config.wtf")
        : Path.Combine(root, "WTF", "Config.wtf");

    public static string ClientExePath(string root) =>
        HasRetail(root) ? Path.Combine(root, RetailDir, ClientExe)
        : Path.Combine(root, ClientExe);

    /// <summary>
    /// A relative path inside the client; null if the path is unsafe (checked by
    /// <c>ManifestValidator.IsSafeRelativePath</c>) or escapes beyond the root.
    /// e.g. "_retail_/Wow.exe", ".build.info", "Data/wow-1.MPQ".
    /// </summary>
    public static string? ResolveInside(string root, string relative)
    {
        if (!ManifestValidator.IsSafeRelativePath(relative))
        {
            return null;
        }
        try
        {
            // Forward slashes are turned into the platform separator before combining, so
            // "_retail_/Wow.exe" resolves on Windows.
            var combined = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            return IsInside(root, combined) ? combined : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Is the absolute path inside the root, comparing the prefix
    /// IGNORING CASE.
    /// </summary>
    public static bool IsInside(string root, string fullPath)
    {
        // The appended separator keeps a sibling such as C:\Game2 from matching root C:\Game. A
        // path equal to the root itself does not match either.
        var prefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(fullPath).StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRetailDirName(string dir)
    {
        return string.Equals(Path.GetFileName(dir), RetailDir, StringComparison.OrdinalIgnoreCase);
    }
}
