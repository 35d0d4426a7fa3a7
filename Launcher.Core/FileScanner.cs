/*
 * Result types for checking local files against a manifest and repairing them: each FileCheck
 * pairs a manifest entry with its state, VerifyReport derives what needs repair, and a refused
 * repair throws with its vetoing outcome.
 */
namespace Launcher.Core;

public sealed record FileCheck(ManifestFile File, FileState State);

public sealed record VerifyReport(IReadOnlyList<FileCheck> Files)
{
    /// <summary>
    /// Only missing or hash- or size-mismatched files are repaired; ProtectedDiffers is skipped.
    /// </summary>
    public IEnumerable<FileCheck> ToRepair => Files.Where(f =>
        f.State is FileState.Missing or FileState.HashMismatch or FileState.SizeMismatch);

    /// <summary>
    /// ProtectedDiffers counts as passing, and an empty list yields true.
    /// </summary>
    public bool AllOk => Files.All(f => f.State is FileState.Ok or FileState.ProtectedDiffers);
}

public sealed record RepairProgress(string Stage, string? Path, long Done, long Total);

public sealed record RepairResult(
    RepairOutcome Outcome,
    IReadOnlyList<string> Replaced,
    string? Error = null,
    long? RequiredBytes = null,
    long? AvailableBytes = null);

/// <summary>Thrown when a repair is refused; carries the outcome that vetoed it.</summary>
public sealed class RepairRefusedException : Exception
{
    public RepairOutcome Outcome { get; }

    public RepairRefusedException(RepairOutcome outcome, string message)
        : base(message)
    {
        Outcome = outcome;
    }
}
