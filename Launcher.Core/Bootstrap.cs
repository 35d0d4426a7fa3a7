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

/// <summary>
/// The game server as the portal last saw it; <c>status</c> is "online" or "offline".
/// </summary>
public sealed record ServerStatus(
    [property: JsonPropertyName("status")]         string Status,
    [property: JsonPropertyName("realm")]          string? Realm,
    [property: JsonPropertyName("players_online")] int? PlayersOnline);

/// <summary>
/// The launcher release the pack expects: the lowest version it accepts and the update feed.
/// </summary>
public sealed record LauncherRelease(
    [property: JsonPropertyName("min_version")] string? MinVersion,
    [property: JsonPropertyName("feed_url")]    string? FeedUrl);

/// <summary>
/// Site pages the launcher links to; any of them may be absent.
/// </summary>
public sealed record PortalLinks(
    [property: JsonPropertyName("register")] string? Register,
    [property: JsonPropertyName("reset")]    string? Reset,
    [property: JsonPropertyName("shop")]     string? Shop,
    [property: JsonPropertyName("account")]  string? Account,
    [property: JsonPropertyName("download")] string? Download,
    [property: JsonPropertyName("home")]     string? Home,
    [property: JsonPropertyName("support")]  string? Support);

/// <summary>
/// One entry of the launcher's news page.
/// </summary>
public sealed record NewsItem(
    [property: JsonPropertyName("title")]   string Title,
    [property: JsonPropertyName("date")]    string Date,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("url")]     string Url);
