/*
 * Immutable value record holding a character's name, detail text and online flag, compared by
 * value.
 */
using CommunityToolkit.Mvvm.Input;
using Launcher.App.Infrastructure;
using Launcher.Core;

namespace Launcher.App.ViewModels;

public sealed record CharacterItem(string Name, string Detail, bool Online);
