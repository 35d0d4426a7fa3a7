/*
 * Uses two Velopack UpdateManagers that share one locator. _installed, built on the app's own
 * folder, answers IsInstalled and CurrentVersion. Each CheckAsync builds a fresh manager against
 * the feed URL and stores it with its result. The check must run first: the later steps throw
 * until one has stored an update.
 */
using Launcher.Core;
using Velopack;
using Velopack.Locators;

namespace Launcher.App.Services;

/// <summary>
/// Self-update through Velopack. CheckAsync keeps the update it found, and DownloadAsync and
/// ApplyAndRestart act on that one.
/// </summary>
public sealed class VelopackSelfUpdater : ISelfUpdater
{
    // Program.Main sets the process locator through VelopackApp; without it the platform default.
    private readonly IVelopackLocator _locator =
        VelopackLocator.IsCurrentSet ? VelopackLocator.Current : VelopackLocator.CreateDefaultForPlatform();
    private readonly UpdateManager _installed;
    private UpdateManager? _manager;
    private UpdateInfo? _update;

    public VelopackSelfUpdater()
    {
        _installed = new UpdateManager(AppContext.BaseDirectory, null, _locator);
    }

    public bool IsInstalled => _installed.IsInstalled;

    /// <summary>
    /// Falls back from the Velopack version to the assembly's three-part version, then to "0.0.0",
    /// so a build not installed through Velopack still reports a version.
    /// </summary>
    public string CurrentVersion => _installed.CurrentVersion?.ToString()
        ?? typeof(VelopackSelfUpdater).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public async Task<SelfUpdateInfo?> CheckAsync(string feedUrl, CancellationToken ct = default)
    {
        var manager = new UpdateManager(feedUrl, null, _locator);
        // WaitAsync only stops the wait on cancel; the check itself gets no token. The fields are
        // set only after it returns, so a thrown or cancelled check keeps the earlier manager and
        // update.
        var update = await manager.CheckForUpdatesAsync().WaitAsync(ct);
        _manager = manager;
        _update = update;
        // A check that finds nothing still stores a null update, so a later DownloadAsync or
        // ApplyAndRestart throws.
        return update is null ? null : new SelfUpdateInfo(CurrentVersion, update.TargetFullRelease.Version.ToString());
    }

    public Task DownloadAsync(IProgress<int>? percent = null, CancellationToken ct = default) =>
        _manager is { } m && _update is { } u
            ? m.DownloadUpdatesAsync(u, p => percent?.Report(p), ct)
            : throw new InvalidOperationException("no update was found to download");

    public void ApplyAndRestart()
    {
        if (_manager is null || _update is null)
            throw new InvalidOperationException("no update was downloaded");
        _manager.ApplyUpdatesAndRestart(_update.TargetFullRelease);
    }
}
