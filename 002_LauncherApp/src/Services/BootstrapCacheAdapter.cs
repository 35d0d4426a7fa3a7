using Launcher.Core;

namespace Launcher.App.Services;

/// <summary>Core's <see cref="BootstrapCache"/> behind the App's cache interface.</summary>
public sealed class BootstrapCacheAdapter(BootstrapCache cache) : IBootstrapCache
{
    public Bootstrap? Load() => cache.Load();

    public void Save(Bootstrap bootstrap) => cache.Save(bootstrap);
}
