/*
 * Puts the Windows shell and WPF behind IPlatform. URLs and folders open in new processes whose
 * handles are disposed at once. The pickers return null when the dialog is cancelled. Post queues
 * work on the application dispatcher without waiting for it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;

namespace Launcher.App.Services;

/// <summary>The Windows shell, dialogs and dispatcher behind <see cref="IPlatform"/>.</summary>
public sealed class WpfPlatform : IPlatform
{
    public bool OpenUrl(string url)
    {
        // A blank URL is refused without starting a process, and start failures of the three
        // caught kinds also give false instead of throwing.
        if (string.IsNullOrWhiteSpace(url)) return false;
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
            return true;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    public void OpenFolder(string path)
    {
        try
        {
            // ArgumentList passes the path as a single argument, so spaces need no quoting; a
            // failure to start Explorer is ignored.
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path } })?.Dispose();
        }
        catch (Win32Exception)
        {
        }
    }

    public string? PickFolder(string title, string? initialDirectory)
    {
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initialDirectory ?? "" };
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FolderName : null;
    }

    public string? PickFile(string title, string filter, string? initialDirectory)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, InitialDirectory = initialDirectory ?? "" };
        return dialog.ShowDialog(Application.Current?.MainWindow) == true ? dialog.FileName : null;
    }

    public void Post(Action action) => Application.Current.Dispatcher.BeginInvoke(action);
}
