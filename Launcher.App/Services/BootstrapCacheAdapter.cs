/*
 * Forwards Load and Save unchanged to the Core cache, so App code depends only on IBootstrapCache
 * and not on the Core class.
 */
using Launcher.Core;

namespace Launcher.App.Services;

/// <summary>Core's <see cref="BootstrapCache"/> behind the App's cache interface.</summary>
public sealed class BootstrapCacheAdapter : IBootstrapCache
{
    private readonly BootstrapCache _cache;

    public BootstrapCacheAdapter(BootstrapCache cache)
    {
        _cache = cache;
    }

    public Bootstrap? Load() => _cache.Load();

    public void Save(Bootstrap bootstrap) => _cache.Save(bootstrap);
}
