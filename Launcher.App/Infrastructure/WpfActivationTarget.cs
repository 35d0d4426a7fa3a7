/*
 * Adapts a WPF Window to IActivationTarget. PulseTopmost sets Topmost to true and then back to its
 * previous value, which raises the window without pinning it, and then focuses it.
 */
using System.Windows;

namespace Launcher.App.Infrastructure;

public sealed class WpfActivationTarget : IActivationTarget
{
    private readonly Window _w;

    public WpfActivationTarget(Window w)
    {
        _w = w;
    }

    public bool IsVisible => _w.IsVisible;

    public bool IsMinimized => _w.WindowState == WindowState.Minimized;

    public void Show() => _w.Show();

    public void Restore() => _w.WindowState = WindowState.Normal;

    public void Activate() => _w.Activate();

    public void PulseTopmost()
    {
        var topmost = _w.Topmost;
        _w.Topmost = true;
        _w.Topmost = topmost;
        _w.Focus();
    }
}
