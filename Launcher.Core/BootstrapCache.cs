using System.Text;
using System.Text.Json;

namespace Launcher.Core;

/// <summary>
/// Caches the last successfully fetched bootstrap.json so the UI can still show version + news + the Play
/// button's state when the network's down at startup.
/// </summary>
public sealed class BootstrapCache
{
    public const string FileName = "bootstrap.json";

    private readonly string _dir;

    public BootstrapCache(string dir)
    {
        _dir = dir;
    }

    public string Path => System.IO.Path.Combine(_dir, FileName);

    public void Save(Bootstrap bootstrap)
    {
        Directory.CreateDirectory(_dir);
        // Write to a temp file, then move it over, so a crash mid-write keeps the previous cache
        // rather than a truncated one.
        var tmp = Path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(bootstrap), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        File.Move(tmp, Path, overwrite: true);
    }

    /// <summary>Returns null if there's no cache or it doesn't deserialize into a valid bootstrap.</summary>
    public Bootstrap? Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return null;
            }

            var cached = JsonSerializer.Deserialize<Bootstrap>(File.ReadAllText(Path));
            // Server, Launcher and Links are required; a cache missing any of them is treated as
            // no cache.
            if (cached?.Server is null || cached.Launcher is null || cached.Links is null)
            {
                return null;
            }

            // Optional lists become empty arrays so callers never null-check them.
            return cached with
            {
                News = cached.News ?? Array.Empty<NewsItem>(),
                WhatsNew = cached.WhatsNew ?? Array.Empty<string>(),
                Featured = cached.Featured ?? Array.Empty<FeaturedItem>(),
            };
        }
        catch
        {
            return null; // corrupt — treat as no cache
        }
    }
}
