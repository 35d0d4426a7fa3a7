using System.IO;
using System.Text.Json;
using Launcher.Core;

namespace Launcher.App.Services;

/// <summary>
/// The launcher's configuration as read from <c>launcher.config.json</c>:
/// the portal address, the pack id and how manifests are verified. An
/// unusable file yields an unconfigured value with <c>Error</c> set.
/// </summary>
public sealed record AppConfig(
    Uri? PortalBaseUrl,
    string PackId,
    string? Error,
    string? ManifestPublicKey = null,
    bool ManifestAllowUnsigned = false)
{
    /// launcher.config.json sits next to launcher.exe.
    public const string FileName = "launcher.config.json";

    /// The pack used when the config names none.
    public const string DefaultPackId = "RealmLauncher";

    /// True when a usable portal address was configured.
    public bool IsConfigured => PortalBaseUrl is not null;

    /// Reads the config file from <paramref name="dir"/>; a missing or
    /// unreadable file yields an unconfigured value with the reason.
    public static AppConfig Load(string dir)
    {
        string path = Path.Combine(dir, FileName);
        try
        {
            // Only I/O and access failures are caught here. Any other exception reaches the
            // caller.
            if (!File.Exists(path))
                return new AppConfig(null, DefaultPackId,
                    $"{FileName} is missing", null, false);
            return Parse(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new AppConfig(null, DefaultPackId, e.Message, null, false);
        }
    }

    /// <summary>
    /// Parse of the known keys; comments in the JSON are skipped.
    /// <list type="bullet">
    /// <item><c>portal_base_url</c> is required and validated by
    /// <see cref="NormalizePortalUrl"/>.</item>
    /// <item><c>pack_id</c> is optional and defaults to
    /// <see cref="DefaultPackId"/>.</item>
    /// <item><c>manifest_public_key</c>, when present, must be a string
    /// holding a valid key.</item>
    /// <item><c>manifest_allow_unsigned</c> is honoured only when it is
    /// <c>true</c>.</item>
    /// <item>Unknown keys are ignored.</item>
    /// </list>
    /// </summary>
    public static AppConfig Parse(string json)
    {
        // signingKeyPresent separates an absent or null key (no key) from a non-string value such
        // as a number (an error). signingKey alone cannot tell these apart.
        string? url = null, pack = null, signingKey = null;
        bool unsigned = false;
        bool signingKeyPresent = false;
        try
        {
            using var doc = JsonDocument.Parse(
                json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return new AppConfig(null, DefaultPackId,
                    "the config is not a JSON object", null, false);

            if (root.TryGetProperty("portal_base_url", out var u)
                && u.ValueKind == JsonValueKind.String)
                url = u.GetString();
            if (root.TryGetProperty("pack_id", out var p)
                && p.ValueKind == JsonValueKind.String)
                pack = p.GetString();
            if (root.TryGetProperty("manifest_public_key", out var sk)
                && sk.ValueKind != JsonValueKind.Null)
            {
                signingKeyPresent = true;
                signingKey = sk.ValueKind == JsonValueKind.String
                    ? sk.GetString() : null;
            }
            // Only the JSON literal true enables this; the string "true" or the number 1 leaves it
            // false.
            if (root.TryGetProperty("manifest_allow_unsigned", out var au))
                unsigned = au.ValueKind == JsonValueKind.True;
        }
        catch (JsonException ex)
        {
            return new AppConfig(null, DefaultPackId,
                $"invalid JSON: {ex.Message}", null, false);
        }

        // The pack is resolved before the later checks, so even an error result carries the
        // configured pack. A whitespace-only pack falls back to the default.
        pack = string.IsNullOrWhiteSpace(pack) ? DefaultPackId : pack.Trim();
        if (signingKeyPresent && signingKey is null)
            return new AppConfig(null, pack,
                "manifest_public_key must be a string", null, false);
        // An empty or whitespace key means no key, not an error. The decoder sees the untrimmed
        // text, and the value is trimmed only after it decodes.
        if (string.IsNullOrWhiteSpace(signingKey))
            signingKey = null;
        else if (!ManifestSignatureVerifier.TryDecodePublicKey(signingKey,
                out _, out string kerr))
            // A malformed key is an error, never a silent fall back to unsigned.
            return new AppConfig(null, pack,
                $"manifest_public_key: {kerr}", null, false);
        else
            signingKey = signingKey.Trim();

        // Every error result sets ManifestAllowUnsigned to false and has no key, so an
        // unconfigured value never permits unsigned manifests.
        Uri? checkedUrl = NormalizePortalUrl(url);
        return checkedUrl is not null
            ? new AppConfig(checkedUrl, pack, null, signingKey, unsigned)
            : new AppConfig(null, pack,
                "portal_base_url must be an absolute https URL (http only for localhost)",
                null, false);
    }

    public ManifestSignatureVerifier CreateManifestVerifier(bool? isReleaseBuild = null)
        => ManifestSignatureVerifier.Create(ManifestPublicKey,
            ManifestAllowUnsigned, isReleaseBuild);

    /// <summary>
    /// Validate a portal base URL without sending anything to it: it must be
    /// absolute https (http only on loopback) and carry no query, fragment
    /// or user info. The result always ends in a slash.
    /// </summary>
    public static Uri? NormalizePortalUrl(string? url)
    {
        // A query, fragment or user info makes the URL rejected rather than stripped.
        if (string.IsNullOrWhiteSpace(url)
            || !Uri.TryCreate(url.Trim(),
                UriKind.Absolute, out Uri? u)
            || !IsAllowedRemoteUrl(u)
            || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment)
            || u.UserInfo.Length > 0)
            return null;
        string b = u.GetLeftPart(UriPartial.Path);   // scheme://authority/path
        return new Uri(b.EndsWith('/') ? b : b + "/");
    }

    public static bool IsAllowedRemoteUrl(Uri u) =>
        u.IsAbsoluteUri
        && (u.Scheme == Uri.UriSchemeHttps
            || (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
}
