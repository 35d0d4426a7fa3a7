using System.IO;
using System.IO.Pipes;

namespace Launcher.App.Services;

/// <summary>
/// The single-instance channel over a name: a named mutex marks the owner, and a named pipe
/// carries a later start's request to come forward.
/// </summary>
public sealed class NamedInstanceChannel : IInstanceChannel
{
    private const int ConnectTimeoutMs = 3000;

    private readonly string _name;
    private readonly CancellationTokenSource _stop = new();
    private Mutex? _mutex;

    public NamedInstanceChannel(string name)
    {
        _name = name;
    }

    public bool TryClaim()
    {
        var mutex = new Mutex(false, _name);
        bool owned;
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // The previous owner died without releasing it: the name is ours now.
            owned = true;
        }

        if (!owned)
        {
            mutex.Dispose();
            return false;
        }
        _mutex = mutex;
        return true;
    }

    public bool SignalPrimary()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", _name, PipeDirection.Out);
            client.Connect(ConnectTimeoutMs);
            client.WriteByte(1);
            client.Flush();
            return true;
        }
        catch (Exception e) when (e is IOException or TimeoutException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void StartListening(Action onActivate)
    {
        var ct = _stop.Token;
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    await using var server = new NamedPipeServerStream(_name, PipeDirection.In, 1,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(ct);
                    await server.ReadExactlyAsync(new byte[1], ct);
                    onActivate();
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (IOException)
                {
                    // A caller that hung up early: wait for the next one.
                }
            }
        }, ct);
    }

    public void Dispose()
    {
        _stop.Cancel();
        if (_mutex is null) return;
        try
        {
            _mutex.ReleaseMutex();
        }
        catch (ApplicationException)
        {
            // Released from another thread than the one that claimed it; closing still frees it.
        }
        _mutex.Dispose();
        _mutex = null;
    }
}
