using System;
using Launcher.App.Services;

namespace Launcher.App.Infrastructure;

/// <summary>Reports progress on the UI thread through the platform's dispatcher.</summary>
public sealed class UiProgress<T> : IProgress<T>
{
    private readonly IPlatform _platform;
    private readonly Action<T> _handler;

    public UiProgress(IPlatform platform, Action<T> handler)
    {
        _platform = platform;
        _handler = handler;
    }

    /// <summary>
    /// The handler runs later through Post, not inside Report; each call captures its own value.
    /// </summary>
    public void Report(T value) => _platform.Post(() => _handler(value));
}
