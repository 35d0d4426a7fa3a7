using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Launcher.Core;

/// <summary>
/// What to start: the executable, its arguments, and the folder it runs in.
/// </summary>
public sealed record ProcessStartRequest(
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory);

/// <summary>
/// The real thing. It runs the requested process without the shell, with its
/// arguments passed one by one, in the requested working directory.
/// </summary>
public sealed class SystemProcessStarter : IProcessStarter
{
    public IRunningProcess Start(ProcessStartRequest request)
    {
        var psi = new ProcessStartInfo
        {
            FileName = request.FileName,
            WorkingDirectory = request.WorkingDirectory,
            UseShellExecute = false,
        };
        // ArgumentList quotes each element as needed, so an argument with spaces, or an empty one,
        // reaches the process as exactly one argument.
        foreach (var a in request.Arguments)
            psi.ArgumentList.Add(a);

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // The wrapper subscribes to the exit event before Start, so a process that ends at once
        // still has its exit forwarded.
        var running = new SystemProcess(p);
        if (!p.Start())
        {
            // Defensive: release the handle rather than leak it.
            p.Dispose();
            throw new InvalidOperationException("the process did not start");
        }
        return running;
    }

    private sealed class SystemProcess : IRunningProcess
    {
        private readonly Process _p;
        public SystemProcess(Process p)
        {
            _p = p;
            _p.Exited += (_, _) => Exited?.Invoke(this, EventArgs.Empty);
        }
        public int Id => _p.Id;
        public bool HasExited
        {
            // A process object that can no longer be queried reports itself as exited, so the
            // launcher's reap check can return to idle instead of staying blocked.
            get { try { return _p.HasExited; } catch (InvalidOperationException) { return true; } }
        }
        public event EventHandler? Exited;
        public void Dispose() => _p.Dispose();
    }
}

/// <summary>
/// The single place that turns "connection plan + client folder" into a process
/// start, together with the state machine that guards it.
///
/// <para>States: <c>Idle</c> → <c>Starting</c> → <c>Running</c> → <c>Idle</c>.
/// Entry into <c>Starting</c> is an interlocked swap from <c>Idle</c>, so two
/// concurrent launches cannot both pass.</para>
/// </summary>
public sealed class GameLauncher : IGameLauncher
{
    /// <summary>
    /// Only the LaunchAsync call that won the swap from Idle holds Starting, until it records a
    /// process or its finally block resets the state.
    /// </summary>
    private const int Idle = 0, Starting = 1, Running = 2;

    private readonly IProcessStarter _starter;
    private int _state;
    private IRunningProcess? _process;
    /// <summary>
    /// Set to 1 once the current process's exit has been handled, and reset to 0 just before a new
    /// process is hooked.
    /// </summary>
    private int _exitSignalled;

    public GameLauncher() : this(new SystemProcessStarter()) { }

    public GameLauncher(IProcessStarter starter)
    {
        _starter = starter ?? throw new ArgumentNullException(nameof(starter));
    }

    /// <summary>True while a started process has not exited.</summary>
    public bool IsRunning => Volatile.Read(ref _state) == Running && _process is { HasExited: false };

    /// <summary>
    /// Raised once per started process, after the launcher has returned to idle.
    /// It is raised on whatever thread the process's exit event landed on.
    /// </summary>
    public event EventHandler? Exited;

    /// <param name="externalPatcherPath">
    /// Handed to the connection provider when it prepares its plan.
    /// </param>
    public async Task<LaunchResult> LaunchAsync(
        ClientInstall install, string realmlistHost, LaunchSpec? launch,
        IConnectionProvider connection, string? externalPatcherPath = null,
        CancellationToken ct = default)
    {
        // reap an exit the event handler missed, so a stuck "Running" state from a
        // process that died without a clean event cannot block the next launch
        if (Volatile.Read(ref _state) == Running && _process is { HasExited: true })
            OnExited();

        // Also reached while another call is still in Starting, so the reported id may be null.
        if (Interlocked.CompareExchange(ref _state, Starting, Idle) != Idle)
            return new LaunchResult(LaunchStatus.AlreadyRunning, SafeId(_process), null);

        // Stays false on every early return, failure or cancellation, so the finally block puts
        // the state back to Idle. Only a recorded process keeps the state away from Idle.
        var started = false;
        try
        {
            ct.ThrowIfCancellationRequested();

            // The portal is written before any executable or connection check, so a launch that
            // fails later still leaves the new host in the settings file.
            var portal = WtfConfig.SetPortal(install.ConfigWtfPath, realmlistHost);
            if (portal.Result == PortalResult.Error)
                return new LaunchResult(LaunchStatus.PortalWriteFailed, null, portal.Error);

            string? exe;
            if (launch?.Executable is not null)
            {
                exe = ClientLocator.ResolveInside(install.Root, launch.Executable);
                if (exe is null)
                    return new LaunchResult(LaunchStatus.ExecutableMissing, null,
                        "launch.executable leaves the client folder");
            }
            else
            {
                exe = install.ExecutablePath;
            }

            // In External mode the client executable may be absent. When the plan uses the
            // external patcher, its own tool is checked below.
            if (connection.Mode != ConnectionMode.External && !File.Exists(exe))
                return new LaunchResult(LaunchStatus.ExecutableMissing, null, "not found: " + exe);

            var plan = connection.Prepare(new ConnectionContext(install.Root, externalPatcherPath));
            if (!plan.Ok)
                return new LaunchResult(LaunchStatus.ConnectionFailed, null, plan.Error);

            ProcessStartRequest request;
            if (plan.UsesExternalPatcher)
            {
                if (string.IsNullOrEmpty(plan.Executable) || !File.Exists(plan.Executable))
                    return new LaunchResult(LaunchStatus.ConnectionFailed, null,
                        "the connection tool was not found");
                // If the plan gives no working directory, the tool runs in its own folder.
                request = new ProcessStartRequest(
                    plan.Executable, plan.Arguments, plan.WorkingDirectory
                        ?? Path.GetDirectoryName(plan.Executable)!);
            }
            else
            {
                request = new ProcessStartRequest(
                    exe, launch?.Args ?? Array.Empty<string>(), Path.GetDirectoryName(exe)!);
            }

            ct.ThrowIfCancellationRequested();
            IRunningProcess p;
            try
            {
                // The token only prevents the start if Start has not begun. Once Start runs, the
                // process is started regardless, and a cancellation thrown here still resets the
                // state in the finally block.
                p = await Task.Run(() => _starter.Start(request), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // A failed start is reported as a result instead of propagating.
                return new LaunchResult(LaunchStatus.Failed, null, ex.Message);
            }

            // Reset the latch before the handler is hooked, so the new process can
            // signal its exit.
            Interlocked.Exchange(ref _exitSignalled, 0);
            _process = p;
            p.Exited += (_, _) => OnExited();
            Volatile.Write(ref _state, Running);
            started = true;

            // A process can exit before the handler is attached; treat that as a
            // normal exit.
            if (p.HasExited) OnExited();

            return new LaunchResult(LaunchStatus.Started, SafeId(p), null);
        }
        finally
        {
            if (!started) Volatile.Write(ref _state, Idle);
        }
    }

    private void OnExited()
    {
        // Both the exit event and the HasExited checks call this. The latch lets only the first
        // call per process act.
        if (Interlocked.Exchange(ref _exitSignalled, 1) != 0) return;
        // Taking the process out atomically means it is disposed once, and IsRunning sees no
        // process from here on.
        var dead = Interlocked.Exchange(ref _process, null);
        Volatile.Write(ref _state, Idle);
        try { dead?.Dispose(); } catch { /* the handle is already gone */ }
        // Raised after the state is Idle, so a handler can start the next launch right away.
        Exited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reading Id can throw for a process that is gone. The result then carries no id.
    /// </summary>
    private static int? SafeId(IRunningProcess? p)
    {
        try { return p?.Id; }
        catch { return null; }
    }
}
