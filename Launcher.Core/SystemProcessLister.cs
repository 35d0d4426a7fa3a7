using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Launcher.Core;

/// <summary>
/// The cross-platform process lister behind the read-only <c>process_list</c> command.
/// </summary>
public sealed class SystemProcessLister : IProcessLister
{
    /// <summary>
    /// The narrowest access right that still allows QueryFullProcessImageName, so more processes
    /// can be opened than with full query rights.
    /// </summary>
    const int ProcessQueryLimitedInformation = 0x1000;

    /// <summary>
    /// A process that cannot be read — gone mid-enumeration, or access denied on a protected
    /// process — is skipped rather than failing the whole list.
    /// </summary>
    public IReadOnlyList<RunningProcessInfo> List()
    {
        var found = new List<RunningProcessInfo>();

        Process[] processes;
        try
        {
            processes = Process.GetProcesses();
        }
        catch
        {
            // A failed enumeration yields an empty list, not an exception, so callers cannot tell
            // it apart from no processes.
            return found;
        }

        foreach (Process p in processes)
        {
            try
            {
                found.Add(new RunningProcessInfo(p.Id, p.ProcessName, ImagePath(p)));
            }
            catch
            {
                // gone between the enumeration and the query — nothing to report
            }
            finally
            {
                // Every Process is disposed, whether it was reported or skipped.
                p.Dispose();
            }
        }

        return found;
    }

    /// <summary>Full image path, or null when the OS refuses to say.</summary>
    static string? ImagePath(Process p)
    {
        // MainModule can throw for processes of other users; that becomes a null path, not a
        // skipped entry.
        if (!OperatingSystem.IsWindows())
        {
            // No OpenProcess elsewhere; the portable read is the main module's file name.
            try { return p.MainModule?.FileName; }
            catch { return null; }
        }

        IntPtr handle = OpenProcess(ProcessQueryLimitedInformation, false, p.Id);
        if (handle == IntPtr.Zero) return null;          // protected process: access denied
        try
        {
            // Capacity 1024: size goes in as the buffer length in chars and comes back as the
            // chars written, so a longer path makes the call fail and yields null.
            var sb = new System.Text.StringBuilder(1024);
            int size = sb.Capacity;
            return QueryFullProcessImageName(handle, 0, sb, ref size) ? sb.ToString(0, size) : null;
        }
        finally
        {
            // Runs on every path once OpenProcess succeeded, so no handle leaks per process.
            CloseHandle(handle);
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern IntPtr OpenProcess(int access, bool inherit, int pid);

    [DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool QueryFullProcessImageName(IntPtr process, int flags,
                                                 System.Text.StringBuilder name, ref int size);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(IntPtr handle);
}
