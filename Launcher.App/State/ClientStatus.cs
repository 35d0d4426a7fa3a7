/*
 * Client states, valued from NotFound = 0 to LauncherOutdated = 7.
 */
namespace Launcher.App.State;

public enum ClientStatus
{
    NotFound = 0,
    Checking = 1,
    Downloading = 2,
    UpdateRequired = 3,
    Mismatch = 4,
    Ready = 5,
    Running = 6,
    LauncherOutdated = 7,
}
