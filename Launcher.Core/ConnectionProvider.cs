namespace Launcher.Core;

/// <summary>Everything a provider needs to resolve one launch, already reduced to plain values.</summary>
public sealed record ConnectionContext(string ClientRoot, string? ExternalPatcherPath = null);

/// <summary>
/// What a provider resolved the connection stage to: a description of the process to start,
/// not a process start itself.
/// </summary>
public sealed record ConnectionPlan(
    bool Ok,
    string? Executable,
    IReadOnlyList<string> Arguments,
    string? WorkingDirectory,
    bool UsesExternalPatcher,
    string? Error)
{
    /// <summary>
    /// Arguments is empty, never null, so callers can enumerate it without a check.
    /// </summary>
    public static ConnectionPlan Fail(string error) =>
        new(false, null, Array.Empty<string>(), null, false, error);
}

/// <summary>No connection helper - <c>Wow.exe</c> is started on its own.</summary>
public sealed class NoneConnectionProvider : IConnectionProvider
{
    public ConnectionMode Mode => ConnectionMode.None;

    /// <summary>
    /// The working directory is the folder holding Wow.exe.
    /// </summary>
    public ConnectionPlan Prepare(ConnectionContext ctx)
    {
        var root = ClientLocator.FindRoot(ctx.ClientRoot);
        if (root == null)
            return ConnectionPlan.Fail("the client folder was not found");
        var exe = ClientLocator.ClientExePath(root);
        if (!File.Exists(exe))
            return ConnectionPlan.Fail("Wow.exe was not found in the client");
        return new ConnectionPlan(true, exe, Array.Empty<string>(), Path.GetDirectoryName(exe), false, null);
    }
}

/// <summary>
/// An external connection tool at a path the user configured. The provider refuses clearly when
/// that tool or the client folder is missing.
/// </summary>
public sealed class ExternalConnectionProvider : IConnectionProvider
{
    private readonly IReadOnlyList<string> _args;

    public ExternalConnectionProvider() : this(null)
    {
    }

    public ExternalConnectionProvider(IReadOnlyList<string>? args)
    {
        // Null entries are dropped and the list is copied, so later edits to the caller's list do
        // not reach this provider.
        _args = args?.Where(a => a != null).ToList() ?? (IReadOnlyList<string>)Array.Empty<string>();
    }

    public ConnectionMode Mode => ConnectionMode.External;

    /// <summary>The arguments this provider will hand the external tool.</summary>
    public IReadOnlyList<string> Arguments => _args;

    public ConnectionPlan Prepare(ConnectionContext ctx)
    {
        // The tool is checked before the client folder, so a missing tool is reported even when
        // the folder is also missing.
        if (string.IsNullOrWhiteSpace(ctx.ExternalPatcherPath))
            return ConnectionPlan.Fail("no external connection tool is configured");
        if (!File.Exists(ctx.ExternalPatcherPath))
            return ConnectionPlan.Fail("the configured external connection tool was not found: " + ctx.ExternalPatcherPath);

        var root = ClientLocator.FindRoot(ctx.ClientRoot);
        if (root == null)
            return ConnectionPlan.Fail("the client folder was not found");

        // The tool is the executable, but it runs in the client root, not in its own folder.
        return new ConnectionPlan(true, ctx.ExternalPatcherPath, _args, root, true, null);
    }
}

/// <summary>Picks the <see cref="IConnectionProvider"/> for a stored <see cref="ConnectionMode"/>.</summary>
public static class ConnectionProviders
{
    /// <summary>
    /// Every mode other than External, including undefined values, falls back to None. This
    /// External provider gets no arguments.
    /// </summary>
    public static IConnectionProvider For(ConnectionMode mode) =>
        mode switch
        {
            ConnectionMode.External => new ExternalConnectionProvider(),
            _ => new NoneConnectionProvider(),
        };

    /// <summary>
    /// Unlike the mode-only overload, this passes the resolved launch arguments to the external
    /// tool.
    /// </summary>
    public static IConnectionProvider For(ResolvedLaunch launch) =>
        launch.Mode switch
        {
            ConnectionMode.External => new ExternalConnectionProvider(launch.Arguments),
            _ => new NoneConnectionProvider(),
        };
}
