namespace Launcher.Core;

/// <summary>
/// The data of one installed client build: the version string and the build
/// number, which is the last dotted component of <paramref name="Version"/>.
/// A build is valid only if <see cref="Build"/> is positive.
/// </summary>
public sealed record ClientBuild(string Version, int Build);

/// <summary>
/// A minimal reader of .build.info: the column positions of Active and Version
/// are taken from the header, and the first data row whose Active value is
/// exactly 1 yields the build. Positions are not hardcoded: the column list
/// and its order differ from client to client.
/// </summary>
public static class BuildInfoReader
{
    /// <summary>
    /// The build values from .build.info, or null without a file, without the
    /// Active/Version columns or without an active row.
    /// </summary>
    public static ClientBuild? Read(string buildInfoPath)
    {
        string[] lines;
        try
        {
            if (!File.Exists(buildInfoPath))
            {
                return null;
            }
            lines = File.ReadAllLines(buildInfoPath);
        }
        catch
        {
            return null;
        }
        // A header line alone has no data row to read.
        if (lines.Length < 2)
        {
            return null;
        }

        var fields = lines[0].Split('|');
        int activeIdx = -1, versionIdx = -1;
        for (int i = 0; i < fields.Length; i++)
        {
            // Header cells carry a type after '!', so "Active!DEC:1" gives the name "Active".
            // Names are compared ignoring case.
            var name = fields[i].Split('!')[0].Trim();
            if (name.Equals("Active", StringComparison.OrdinalIgnoreCase))
            {
                activeIdx = i;
            }
            else if (name.Equals("Version", StringComparison.OrdinalIgnoreCase))
            {
                versionIdx = i;
            }
        }
        if (activeIdx < 0 || versionIdx < 0)
        {
            return null;
        }

        foreach (var raw in lines.Skip(1))
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var f = raw.Split('|');
            // Rows too short to hold both columns are skipped instead of failing the whole file.
            if (f.Length <= Math.Max(activeIdx, versionIdx))
            {
                continue;
            }
            if (f[activeIdx].Trim() != "1")
            {
                continue;
            }
            // The first active row wins and later rows are never tried, even when this version
            // does not parse and the result is null.
            return Parse(f[versionIdx].Trim());
        }
        return null;
    }

    /// <summary>
    /// The build is the last dotted part of the version string,
    /// e.g. from '1.2.3.45678' the build is 45678.
    /// </summary>
    public static ClientBuild? Parse(string version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return null;
        }
        var parts = version.Split('.');
        if (parts.Length == 0)
        {
            return null;
        }
        // Without a dot the whole string is the build, so "45678" gives 45678. "1.2." ends in an
        // empty part and gives null.
        if (!int.TryParse(parts[^1], out var build) || build <= 0)
        {
            return null;
        }
        return new ClientBuild(version, build);
    }
}
