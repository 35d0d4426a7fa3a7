/*
 * Builds the launcher's service graph once from the app configuration and returns it as one
 * AppServices bundle. The token store and the bootstrap cache both live in the folder that holds
 * the settings file.
 */
using System.IO;
using System.Net.Http;
using Launcher.App.Infrastructure;
using Launcher.Core;

namespace Launcher.App.Services;

/// <summary>Joins the real services of the launcher.</summary>
public static class Composition
{
    public static AppServices Create(AppConfig config)
    {
        var settings = SettingsStore.Default();
        var dataDir = Path.GetDirectoryName(settings.Path)!;

        // Without a valid configuration the app still gets an IPortalApi, one that carries the
        // config error instead of calling the portal.
        IPortalApi api = config.IsConfigured
            ? new PortalApiClient(new HttpClient(), config.PortalBaseUrl!, config.CreateManifestVerifier())
            : new UnconfiguredPortalApi(config.Error);
        // The same GameLauncher serves as the bundle's game and as the repair engine's running
        // check.
        var game = new GameLauncher();
        // Client files can be large: the download itself has no time limit, cancel ends it.
        var repair = new RepairEngine(new HttpClient { Timeout = Timeout.InfiniteTimeSpan },
            new RepairEngineOptions { IsGameRunning = () => game.IsRunning });
        var updater = new VelopackSelfUpdater();

        return new AppServices(
            config,
            settings,
            Localizer.Current,
            api,
            new AuthService(api, new DpapiTokenStore(dataDir)),
            new BootstrapCacheAdapter(new BootstrapCache(dataDir)),
            new WpfPlatform(),
            game,
            new ClientDiscovery(),
            repair,
            updater,
            updater.CurrentVersion);
    }
}
