namespace Launcher.App.Infrastructure;

/// <summary>A UI language the menu offers: its code and its name in that language.</summary>
public sealed record LanguageOption(string Code, string NativeName);
