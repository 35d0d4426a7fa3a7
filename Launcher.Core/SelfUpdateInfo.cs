using System.Net.Http;
using System.Net.Http.Headers;

namespace Launcher.Core;

/// <summary>This build's version and the version available in bootstrap.json.</summary>
public sealed record SelfUpdateInfo(string CurrentVersion, string NewVersion);
