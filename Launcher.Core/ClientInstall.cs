namespace Launcher.Core;

/// <summary>One WoW client found on this machine.</summary>
public sealed record ClientInstall(
    string Root,
    string ExecutablePath,
    string ConfigWtfPath,
    string? Version,
    int? Build);

/// <summary>
/// ProcessId and Error default to null, so a result can carry just a Status.
/// </summary>
public sealed record LaunchResult(
    LaunchStatus Status,
    int? ProcessId = null,
    string? Error = null);
