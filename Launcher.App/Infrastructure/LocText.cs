using System.Linq;

namespace Launcher.App.Infrastructure;

/// <summary>A localizable text: a key plus named arguments, rendered on demand.</summary>
public sealed class LocText
{
    public LocText(string key, params (string Name, object? Value)[] args)
    {
        Key = key;
        Args = args;
    }

    public string Key { get; }

    public (string Name, object? Value)[] Args { get; }

    public string Render(Localizer loc) => loc.Get(Key, Args);

    /// <summary>
    /// Returns null when no argument has that name; with duplicates the first wins.
    /// </summary>
    public object? Arg(string name) => Args.FirstOrDefault(a => a.Name == name).Value;

    public override string ToString() => Key;
}
