using Launcher.Core;

namespace Launcher.App.State;

/// <summary>
/// The full input of the primary button. Every fact the decision needs is
/// an explicit field.
/// </summary>
public sealed record ActionInputs(
    bool ClientFound,
    bool BaseClientAvailable,
    OperationPhase Phase,
    int FilesToRepair,
    PlayDecision? Decision,
    bool MismatchOverride,
    bool GameRunning,
    bool Launching,
    // The pack needs a newer launcher.
    bool LauncherOutdated = false)
{
    /// <summary>
    /// With these inputs Decide returns an enabled LocateFolder with NotFound status, because no
    /// client is found and no base client is available. LauncherOutdated keeps its false default.
    /// </summary>
    public static ActionInputs Initial { get; } = new(
        ClientFound: false, BaseClientAvailable: false,
        Phase: OperationPhase.Idle, FilesToRepair: 0,
        Decision: null, MismatchOverride: false,
        GameRunning: false, Launching: false);
}

/// <summary>What the primary button currently is.</summary>
public sealed record ActionState(
    PrimaryAction Action,
    bool Enabled,
    ClientStatus Status,
    bool ShowMismatchOverride,
    bool BuildUnknownWarning)
{
    /// Resource key of the button label.
    public string LabelKey => Action switch
    {
        PrimaryAction.Install => "action.install",
        PrimaryAction.LocateFolder => "action.locate",
        PrimaryAction.Update => "action.update",
        PrimaryAction.Play => "action.play",
        PrimaryAction.Running => "action.running",
        PrimaryAction.UpdateLauncher => "action.update_launcher",
        _ => Status == ClientStatus.Downloading ? "action.downloading" : "action.checking",
    };

    /// Resource key of the status line.
    public string StatusKey => Status switch
    {
        ClientStatus.NotFound => "status.client_not_found",
        ClientStatus.Checking => "status.checking",
        ClientStatus.Downloading => "status.downloading",
        ClientStatus.UpdateRequired => "status.update_required",
        ClientStatus.Mismatch => "status.mismatch",
        ClientStatus.Running => "status.running",
        ClientStatus.LauncherOutdated => "status.launcher_outdated",
        _ => "status.ready",
    };
}

/// <summary>
/// The meaning of the primary button, decided in exactly one place. This
/// is a total, pure decision procedure — no state, no I/O, no UI
/// assumptions.
///
/// <para>The rules are checked in this order:</para>
/// <list type="number">
///   <item>A running or launching game shows a disabled "running" button.</item>
///   <item><see cref="OperationPhase.Checking"/> or <see cref="OperationPhase.Downloading"/> shows a disabled busy label.</item>
///   <item>A pack that needs a newer launcher offers the launcher update.</item>
///   <item>No client found: Install when the base client is available, otherwise Locate game folder.</item>
///   <item><b>Files to repair &gt; 0: Update — even when the manifest does not match.</b></item>
///   <item>Manifest mismatch (nothing to repair): Play disabled with the override offered; the override enables it.</item>
///   <item>Otherwise: Play, warning when the build is unknown.</item>
/// </list>
/// </summary>
public static class PrimaryActionMachine
{
    /// <summary>
    /// The first rule that matches wins, so reordering the checks changes the result for inputs
    /// that match several rules. Equal inputs always give an equal state.
    /// </summary>
    public static ActionState Decide(ActionInputs i)
    {
        // (1)
        if (i.GameRunning || i.Launching)
            return new(PrimaryAction.Running, false, ClientStatus.Running, false, false);
        // (2)
        if (i.Phase == OperationPhase.Checking)
            return new(PrimaryAction.Working, false, ClientStatus.Checking, false, false);
        // Both busy phases use PrimaryAction.Working. LabelKey then tells them apart by Status,
        // showing "action.downloading" only for Downloading.
        if (i.Phase == OperationPhase.Downloading)
            return new(PrimaryAction.Working, false, ClientStatus.Downloading, false, false);
        // (3) Checked after the busy phases only, so an update offer never
        // cuts off a pass that is mid-flight, and ahead of everything else.
        if (i.LauncherOutdated)
            return new(PrimaryAction.UpdateLauncher, true, ClientStatus.LauncherOutdated, false, false);
        // (4)
        if (!i.ClientFound)
            return new(i.BaseClientAvailable ? PrimaryAction.Install : PrimaryAction.LocateFolder,
                       true, ClientStatus.NotFound, false, false);
        // (5) — ahead of the mismatch check.
        if (i.FilesToRepair > 0)
            return new(PrimaryAction.Update, true, ClientStatus.UpdateRequired, false, false);
        // (6) Nothing to repair and the manifest disagrees.
        var d = i.Decision?.Status ?? PlayStatus.Unknown;
        // A null Decision counts as Unknown, so a client with no decision yet gets an enabled
        // Play with the warning, never the mismatch path.
        if (d == PlayStatus.Mismatch)
        {
            // Taking the override enables Play but leaves the status at Mismatch, so the status
            // line still warns. The override offer is hidden once it is taken.
            return i.MismatchOverride
                ? new(PrimaryAction.Play, true, ClientStatus.Mismatch, false, false)
                : new(PrimaryAction.Play, false, ClientStatus.Mismatch, true, false);
        }
        // (7)
        return new(PrimaryAction.Play, true, ClientStatus.Ready, false,
                   BuildUnknownWarning: d == PlayStatus.Unknown);
    }
}
