namespace Launcher.Core;

/// <summary>
/// Decides whether the running launcher is below the minimum version a bootstrap requires.
/// </summary>
public static class LauncherVersionPolicy
{
    /// <summary>
    /// The minimum launcher version to enforce: the bootstrap's own value first, else the one in
    /// its launcher entry; null when neither is set.
    /// </summary>
    public static string? EffectiveMinimum(Bootstrap b)
    {
        if (b == null)
            return null;

        // The bootstrap value wins even when the launcher entry asks for a higher one;
        // whitespace-only counts as unset.
        var inBootstrap = b.MinLauncherVersion;
        if (!string.IsNullOrWhiteSpace(inBootstrap))
            return inBootstrap.Trim();

        var inLauncherEntry = b.Launcher?.MinVersion;
        if (!string.IsNullOrWhiteSpace(inLauncherEntry))
            return inLauncherEntry.Trim();

        return null;
    }

    /// <summary>True when the running <paramref name="runningVersion"/> is below <paramref name="minimumVersion"/>.</summary>
    public static bool IsUpdateRequired(string? runningVersion, string? minimumVersion)
    {
        var cmp = LauncherVersion.Compare(runningVersion, minimumVersion);
        // A version that will not parse on either side yields null, so no update is required; an
        // equal version is not below the minimum.
        return cmp.HasValue && cmp.Value < 0;
    }

    public static bool IsUpdateRequired(string? runningVersion, Bootstrap? b) =>
        IsUpdateRequired(runningVersion, EffectiveMinimum(b));
}
