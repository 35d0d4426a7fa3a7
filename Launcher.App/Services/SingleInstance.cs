namespace Launcher.App.Services;

/// <summary>One launcher per user and pack: a second start hands off to the first and exits.</summary>
public static class SingleInstance
{
    /// <summary>The channel name of a pack for the current user, safe as a mutex and a pipe name.</summary>
    public static string NameFor(string packId)
    {
        var raw = "Launcher." + packId + "." + Environment.UserName;
        return new string(raw.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray());
    }

    /// <summary>
    /// True when this process owns the channel and now listens on it; false when another process
    /// owns it and was asked to come forward.
    /// </summary>
    public static bool Start(IInstanceChannel channel, Action onActivate)
    {
        if (channel.TryClaim())
        {
            channel.StartListening(onActivate);
            return true;
        }
        channel.SignalPrimary();
        return false;
    }
}
