/*
 * Brings a window forward: show if hidden, restore if minimized, activate, pulse topmost.
 */
namespace Launcher.App.Infrastructure;

public static class WindowActivation
{
    public static void BringToFront(IActivationTarget? w)
    {
        if (w is null) return;
        if (!w.IsVisible) w.Show();
        if (w.IsMinimized) w.Restore();
        w.Activate();
        w.PulseTopmost();
    }
}
