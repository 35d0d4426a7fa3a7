/*
 * Abstracts the window operations that WindowActivation.BringToFront calls in turn.
 */
namespace Launcher.App.Infrastructure;

public interface IActivationTarget
{
    bool IsVisible { get; }
    bool IsMinimized { get; }
    void Show();
    void Restore();
    void Activate();
    void PulseTopmost();
}
