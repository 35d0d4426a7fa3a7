/*
 * Operation phases, valued from Idle = 0 to Downloading = 2.
 */
namespace Launcher.App.State;

public enum OperationPhase
{
    Idle = 0,
    Checking = 1,
    Downloading = 2,
}
