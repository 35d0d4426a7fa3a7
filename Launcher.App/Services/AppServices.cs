using Launcher.App.Infrastructure;
using Launcher.Core;

namespace Launcher.App.Services;

/// <summary>The services the view models share; Composition.Create joins the real ones.</summary>
public sealed record AppServices(
    AppConfig Config,
    SettingsStore Settings,
    Localizer Localizer,
    IPortalApi Api,
    IAuthService Auth,
    IBootstrapCache Cache,
    IPlatform Platform,
    IGameLauncher Game,
    IClientDiscovery Discovery,
    IRepairEngine Repair,
    ISelfUpdater Updater,
    string LauncherVersion);
