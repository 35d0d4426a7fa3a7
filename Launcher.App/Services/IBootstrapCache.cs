/*
 * Load and save a Bootstrap; Load may return null.
 */
using Launcher.Core;

namespace Launcher.App.Services;

public interface IBootstrapCache
{
    Bootstrap? Load();
    void Save(Bootstrap bootstrap);
}
