/*
 * Claim ownership, signal the primary, or listen for activation; disposable.
 */
using System;

namespace Launcher.App.Services;

public interface IInstanceChannel : IDisposable
{
    bool TryClaim();
    bool SignalPrimary();
    void StartListening(Action onActivate);
}
