namespace Launcher.Core;

/// <summary>
/// One entry of the <c>process_list</c> reply: a process that may be holding a file open.
/// <para>
/// <see cref="Path"/> is null when the executable image cannot be read (the process exited
/// between the two reads, or the OS refuses) — callers that match by name can ignore it.
/// </para>
/// </summary>
public sealed record RunningProcessInfo(int Id, string Name, string? Path);
