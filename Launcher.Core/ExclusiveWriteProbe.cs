namespace Launcher.Core;

/// <summary>
/// In-use detection by probing a write-open of the file.
/// <para>
/// The open shares read, write and delete, so it fails only when another handle refuses
/// that sharing. The probe never writes: it opens an existing file and closes it again,
/// so it creates nothing.
/// </para>
/// <para>
/// Three answers: held → true, opened → false, cannot-tell → null. "I have no idea" must
/// not be collapsed into "free". A missing file is "free" (the probe creates nothing and
/// nothing is at risk).
/// </para>
/// </summary>
public sealed class ExclusiveWriteProbe : IFileInUseProbe
{
    public bool? IsInUse(string path)
    {
        // The two not-found catches must stay ahead of the IOException catch: both derive from it,
        // so a file deleted between the check and the open would otherwise be reported as held.
        try
        {
            if (!File.Exists(path)) return false;

            using FileStream fs = new(
                path, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete,
                bufferSize: 1, FileOptions.None);

            // Reaching here means the open succeeded; the handle is closed as the method returns,
            // so the probe leaves nothing open.
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (UnauthorizedAccessException) { return null; }
        catch (IOException) { return true; }   // sharing violation: held by someone
        catch { return null; }                 // bad chars, … — unknown
    }
}
