using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>Validation + (de)serialization for the launcher's manifest.json.</summary>
public static class ManifestValidator
{
    /// <summary>The only schema version this build of the launcher understands.</summary>
    public const int SupportedSchema = 1;

    /// <summary>
    /// Property names are matched case-sensitively, so a key in other casing is not bound and the
    /// member keeps its default.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    /// <summary>Semantic checks on a typed manifest. Returns null when the manifest is safe
    /// to act on, otherwise a short human-readable reason.
    ///
    /// Rejected: anything that could steer a copy or a launch outside the install folder —
    /// traversal, rooted paths, drive colons, backslashes, control characters — plus duplicate entries,
    /// negative sizes, malformed hashes, and non-https URLs (unless the caller opted in
    /// to file:// / http:// sources).</summary>
    public static string Validate(ClientManifest m, bool allowInsecureUrls = false)
    {
        // This is checked first so every later rule applies only to the one layout this build
        // knows.
        if (m.Schema != SupportedSchema) return $"unsupported manifest schema {m.Schema}";
        if (string.IsNullOrWhiteSpace(m.Build)) return "the manifest has no build";
        // Collections are iterated without null checks. Parse runs Normalize first, so direct
        // callers must pass non-null Mirrors, ProtectedPaths and Files.
        foreach (var mirror in m.Mirrors)
            if (!IsAllowedUrl(mirror, allowInsecureUrls)) return $"mirror is not an absolute https URL: {mirror}";
        if (m.BaseClient is { } b)
        {
            if (!IsAllowedUrl(b.Url, allowInsecureUrls)) return "base_client.url is not an absolute https URL";
            if (!IsSha256(b.Sha256)) return "base_client.sha256 is not 64 hex digits";
            if (b.Size < 0) return "base_client.size is negative";
        }
        if (m.Launch is { } l)
        {
            if (l.Executable is not null && !IsSafeRelativePath(l.Executable)) return $"launch.executable is not a safe relative path: {l.Executable}";
            if (l.ConfigWtf is not null && !IsSafeRelativePath(l.ConfigWtf)) return $"launch.config_wtf is not a safe relative path: {l.ConfigWtf}";
            if (l.External is { } e)
            {
                if (!IsSafeRelativePath(e.Path)) return $"launch.external.path is not a safe relative path: {e.Path}";
                if (!e.Path.EndsWith(".exe", System.StringComparison.OrdinalIgnoreCase)) return "launch.external.path is not an .exe";
                if (!IsSha256(e.Sha256)) return "launch.external.sha256 is not 64 hex digits";
                if (e.Args is { } ea && ea.Any(a => a is null)) return "launch.external.args contains null";
            }
        }
        foreach (var p in m.ProtectedPaths)
            if (string.IsNullOrWhiteSpace(p) || p.Contains("..") || p.Contains(':')) return $"bad protected path: {p}";
        // Case-insensitive so that "Data/a.bin" and "data/A.bin", which name one file on a
        // case-insensitive file system, count as duplicates.
        var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var f in m.Files)
        {
            if (f is null) return "a file entry is null";
            if (!IsSafeRelativePath(f.Path)) return $"file path is not a safe relative path: {f.Path}";
            if (!seen.Add(f.Path)) return $"duplicate file path (case-insensitive): {f.Path}";
            if (f.Size < 0) return $"negative size: {f.Path}";
            if (!IsSha256(f.Sha256)) return $"sha256 is not 64 hex digits: {f.Path}";
            if (f.Url is not null && !IsAllowedUrl(f.Url, allowInsecureUrls)) return $"file url is not an absolute https URL: {f.Path}";
        }
        return null;
    }

    /// <summary>A manifest path may only name a file INSIDE the install folder: relative,
    /// '/'-separated, no empty/.//.. segments, no rooting, no drive colon, no backslash.</summary>
    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        // On Windows a backslash is also a separator and a colon can start a drive or stream name.
        // A leading '/' would root the path.
        if (path.Contains('\\') || path.Contains(':') || path.StartsWith('/')) return false;
        foreach (var ch in path) if (char.IsControl(ch)) return false;
        // Split keeps empty pieces, so "a//b" and a trailing '/' fail just like "a/../b".
        foreach (var seg in path.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == "..") return false;
        return true;
    }

    public static bool IsSha256(string s)
    {
        // Null and any length other than 64 are rejected. Upper- and lower-case hex digits both
        // pass.
        if (s is not { Length: 64 }) return false;
        foreach (var c in s) if (!System.Uri.IsHexDigit(c)) return false;
        return true;
    }

    public static bool IsAllowedUrl(string url, bool allowInsecure)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == System.Uri.UriSchemeHttps) return true;
        // Any other scheme is refused even when insecure sources are allowed.
        return allowInsecure && (uri.Scheme == System.Uri.UriSchemeHttp || uri.Scheme == System.Uri.UriSchemeFile);
    }

    /// <summary>Protection for a file entry, given the manifest's protected_paths.
    /// The per-file flag is authoritative; a prefix entry ("configs/") protects the tree.</summary>
    public static bool IsProtected(ManifestFile f, IReadOnlyList<string> protectedPaths)
    {
        // Per-file flag is authoritative for the file it's set on; prefixes below
        // protect every file beneath a "configs/" (trailing-slash) entry.
        if (f.ProtectedUserData) return true;
        var rel = Normalize(f.Path);
        foreach (var raw in protectedPaths)
        {
            var p = Normalize(raw);
            // An entry such as "/" or "./" normalizes to empty and is skipped rather than
            // protecting every file.
            if (p.Length == 0) continue;
            // "configs/" protects "configs/a.ini". "save" protects "save" and "save/x" but not
            // "saved/x".
            if (p.EndsWith('/')
                ? rel.StartsWith(p, System.StringComparison.OrdinalIgnoreCase)
                : rel.Equals(p, System.StringComparison.OrdinalIgnoreCase) ||
                  rel.StartsWith(p + "/", System.StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string Normalize(string p)
    {
        var s = (p ?? "").Replace('\\', '/').Trim();
        while (s.StartsWith("./", System.StringComparison.Ordinal)) s = s[2..];
        return s.TrimStart('/');
    }

    /// <summary>Parses manifest JSON text into a typed <see cref="ClientManifest"/>.</summary>
    /// <exception cref="PortalApiException">The text is not a usable manifest (code
    /// bad_manifest) — not valid JSON, empty, or it fails <see cref="Validate"/>.</exception>
    public static ClientManifest Parse(string json, bool allowInsecureUrls = false, int status = 0)
    {
        ClientManifest m;
        try
        {
            m = JsonSerializer.Deserialize<ClientManifest>(json, Json);
        }
        catch (System.Text.Json.JsonException e)
        {
            throw new PortalApiException("bad_manifest", status, "the manifest is not valid JSON: " + e.Message, null, e);
        }
        // The JSON literal null deserializes to a null manifest.
        if (m is null) throw new PortalApiException("bad_manifest", status, "the manifest is empty", null, null);

        // Collections may be null after deserialization, and filling them first lets Validate
        // iterate without null checks.
        m = Normalize(m);
        var why = Validate(m, allowInsecureUrls);
        if (why is not null) throw new PortalApiException("bad_manifest", status, why, null, null);
        return m;
    }

    /// <summary>Replaces absent (null) collections with empty ones.</summary>
    public static ClientManifest Normalize(ClientManifest m) => m with
    {
        Mirrors = m.Mirrors ?? System.Array.Empty<string>(),
        ProtectedPaths = m.ProtectedPaths ?? System.Array.Empty<string>(),
        Files = m.Files ?? System.Array.Empty<ManifestFile>(),
    };
}
