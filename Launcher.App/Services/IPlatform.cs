/*
 * Open URLs and folders, pick folders or files, and post actions; UiProgress reports through Post.
 */
using System;

namespace Launcher.App.Services;

public interface IPlatform
{
    bool OpenUrl(string url);
    void OpenFolder(string path);
    string? PickFolder(string title, string? initialDirectory);
    string? PickFile(string title, string filter, string? initialDirectory);
    void Post(Action action);
}
