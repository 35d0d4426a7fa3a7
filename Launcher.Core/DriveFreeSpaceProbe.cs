namespace Launcher.Core;

/// <summary>
/// Free space by querying the volume that owns the target path.
/// </summary>
public sealed class DriveFreeSpaceProbe : IFreeSpaceProbe
{
    public long? AvailableBytes(string path)
    {
        try
        {
            // GetFullPath resolves a relative path against the current directory, so "data\x" asks
            // about the current drive, e.g. "C:\".
            string root = Path.GetPathRoot(Path.GetFullPath(path))!;

            // No volume name (UNC roots, drive-less paths): there is nothing to ask
            // DriveInfo about, and "unknown" is the truthful answer — not zero.
            if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\", StringComparison.Ordinal))
                return null;

            // AvailableFreeSpace is the space this user may use, which quotas can make smaller
            // than the volume's total free space.
            return new DriveInfo(root).AvailableFreeSpace;
        }
        catch
        {
            return null;     // unknown, not zero — the caller decides what unknown means
        }
    }
}
