namespace Launcher.Core;

/// <summary>
/// Whether this is a release build. Compiled into the library, not configured in it.
/// </summary>
public static class BuildFlavor
{
    /// <summary>
    /// A constant: the unsigned allowance in Create is offered only when a caller passes
    /// isReleaseBuild false explicitly.
    /// </summary>
    public static bool IsRelease => true;
}
