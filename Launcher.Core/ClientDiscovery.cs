/*
 * AutoDetect gathers distinct client roots: it considers the remembered path first, then runs
 * ClientLocator.FindRoot on each immediate subfolder of every base folder, stopping once the
 * stopwatch passes the budget. Inspect turns one path into a ClientInstall with the executable,
 * the config file and a version. The version comes from the build-info file, or else from the
 * executable's file version. Failures at each step are caught, so callers get a partial list or
 * null instead of an exception.
 */
using System.Diagnostics;

namespace Launcher.Core;

/// <summary>
/// Finds a patchable client with no dialog: walks the usual base folders within a time budget,
/// stat-only, with no full tree walk and nothing written to disk.
/// </summary>
public sealed class ClientDiscovery : IClientDiscovery
{
    /// <summary>
    /// The budget is checked only before each base folder and each subfolder, so one slow FindRoot
    /// call can run past it.
    /// </summary>
    public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// This is invoked on every AutoDetect call, so the drive list is read fresh each time.
    /// </summary>
    private readonly Func<IEnumerable<string>> _baseDirs;
    private readonly TimeSpan _budget;

    public ClientDiscovery() : this(DefaultBaseDirs, DefaultBudget)
    {
    }

    private ClientDiscovery(Func<IEnumerable<string>> baseDirs, TimeSpan budget)
    {
        _baseDirs = baseDirs;
        _budget = budget;
    }

    public IReadOnlyList<string> AutoDetect(string rememberedPath = null)
    {
        var found = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void Consider(string root)
        {
            if (root == null)
                return;
            // Keys ignore case and any trailing separator, so "C:\Wow\" and "c:\wow" count once;
            // the list keeps the first spelling seen.
            var key = Path.TrimEndingDirectorySeparator(root);
            if (seen.Add(key))
                found.Add(root);
        }

        try
        {
            if (!string.IsNullOrWhiteSpace(rememberedPath))
                Consider(SafeFindRoot(rememberedPath));

            // The timer starts after the remembered path is checked, so that lookup never uses up
            // the budget.
            var sw = Stopwatch.StartNew();
            IEnumerable<string> bases;
            try
            {
                // ToList forces the enumeration here, so errors thrown while iterating fall into
                // this catch and leave the base list empty.
                bases = _baseDirs().ToList();
            }
            catch
            {
                bases = Array.Empty<string>();
            }

            foreach (var baseDir in bases)
            {
                if (sw.Elapsed >= _budget)
                    break;
                IEnumerable<string> subs;
                try
                {
                    if (!Directory.Exists(baseDir))
                        continue;
                    // Listing eagerly moves enumeration errors into the catch, which skips just
                    // this base folder.
                    subs = Directory.EnumerateDirectories(baseDir).ToList();
                }
                catch
                {
                    continue;
                }
                foreach (var d in subs)
                {
                    if (sw.Elapsed >= _budget)
                        break;
                    Consider(SafeFindRoot(d));
                }
            }
        }
        catch
        {
        }

        // Results found before a timeout or a caught exception are still returned.
        return found;
    }

    public ClientInstall Inspect(string path, LaunchSpec launch = null)
    {
        try
        {
            var root = ClientLocator.FindRoot(path);
            if (root == null)
                return null;
            root = Path.TrimEndingDirectorySeparator(root);

            // A null launch or an unresolvable entry falls back to the default path inside the
            // root.
            var exe = ClientLocator.ResolveInside(root, launch?.Executable) ?? ClientLocator.ClientExePath(root);
            var cfg = ClientLocator.ResolveInside(root, launch?.ConfigWtf) ?? ClientLocator.ConfigWtfPath(root);

            string text = null;
            int? build = null;
            var info = BuildInfoReader.Read(ClientLocator.BuildInfoPath(root));
            if (info != null)
            {
                text = info.Version;
                build = info.Build;
            }
            else
            {
                var f = FileVersion(exe);
                if (f != null)
                {
                    text = f.Version;
                    build = f.Build;
                }
            }

            return new ClientInstall(root, exe, cfg, text, build);
        }
        catch
        {
            return null;
        }
    }

    internal static ClientBuild FileVersion(string exe)
    {
        try
        {
            if (!File.Exists(exe))
                return null;
            var v = FileVersionInfo.GetVersionInfo(exe);
            if (v.FileMajorPart == 0 && v.FileMinorPart == 0 && v.FileBuildPart == 0 && v.FilePrivatePart == 0)
                return null;
            return BuildInfoReader.Parse(v.FileMajorPart + "." + v.FileMinorPart + "." + v.FileBuildPart + "." + v.FilePrivatePart);
        }
        catch
        {
            return null;
        }
    }

    private static string SafeFindRoot(string p)
    {
        try
        {
            return ClientLocator.FindRoot(p);
        }
        catch
        {
            return null;
        }
    }

    private static IEnumerable<string> DefaultBaseDirs()
    {
        var dirs = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                try
                {
                    // Each fixed, ready drive adds its root, root\Games (even if it is missing;
                    // AutoDetect skips missing folders), and any "Program Files*" folders at the
                    // root.
                    if (d.DriveType != DriveType.Fixed || !d.IsReady)
                        continue;
                    var root = d.RootDirectory.FullName;
                    dirs.Add(root);
                    dirs.Add(Path.Combine(root, "Games"));
                    try
                    {
                        dirs.AddRange(Directory.EnumerateDirectories(root, "Program Files*"));
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        return dirs;
    }
}
