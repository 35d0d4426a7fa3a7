using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Init-only settings for a repair run. The default safety margin is 64L &lt;&lt; 20 = 67,108,864
/// bytes, required free on top of the plan's download total.
/// </summary>
public sealed class RepairEngineOptions
{
    /// <summary>Additional bytes that must stay free on top of everything the plan downloads.
    /// Default 64 MiB.</summary>
    public long SafetyMarginBytes { get; init; } = 64L << 20;

    /// <summary>Allow non-https manifest URLs (file://, http://).</summary>
    public bool AllowInsecureSources { get; init; }

    /// <summary>Probes; tests may inject deterministic ones.</summary>
    public IProcessLister? Processes { get; init; }
    public IFileInUseProbe? FileInUse { get; init; }
    public IFreeSpaceProbe? FreeSpace { get; init; }

    /// <summary>True while the game process is up.</summary>
    public Func<bool>? IsGameRunning { get; init; }
}
