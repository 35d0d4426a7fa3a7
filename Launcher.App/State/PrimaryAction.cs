/*
 * Primary action choices, valued from Install = 0 to UpdateLauncher = 6.
 */
namespace Launcher.App.State;

public enum PrimaryAction
{
    Install = 0,
    LocateFolder = 1,
    Update = 2,
    Play = 3,
    Running = 4,
    Working = 5,
    UpdateLauncher = 6,
}
