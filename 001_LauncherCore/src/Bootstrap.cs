using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// Strongly-typed mirror of the portal's <c>/launcher/bootstrap</c> payload.
/// </summary>
public sealed record Bootstrap(
    [property: JsonPropertyName("api_version")]          int ApiVersion,
    [property: JsonPropertyName("lang")]                 string Lang,
    [property: JsonPropertyName("site_name")]            string SiteName,
    [property: JsonPropertyName("realmlist_host")]       string RealmlistHost,
    [property: JsonPropertyName("client_build")]         string ClientBuild,
    [property: JsonPropertyName("client_build_number")]  int    ClientBuildNumber,
    [property: JsonPropertyName("server")]               ServerStatus Server,
    [property: JsonPropertyName("launcher")]             LauncherRelease Launcher,
    [property: JsonPropertyName("links")]                PortalLinks Links,
    [property: JsonPropertyName("news")]                 IReadOnlyList<NewsItem> News,
    [property: JsonPropertyName("whats_new")]            IReadOnlyList<string> WhatsNew,
    [property: JsonPropertyName("featured")]             IReadOnlyList<FeaturedItem> Featured,
    [property: JsonPropertyName("min_launcher_version")] string? MinLauncherVersion = null);
