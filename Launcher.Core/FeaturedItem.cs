using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// One store product surfaced on the launcher's Store tab.
/// </summary>
public sealed record FeaturedItem(
    [property: JsonPropertyName("id")]          string Id,
    [property: JsonPropertyName("title")]       string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("price")]       string Price,
    [property: JsonPropertyName("url")]         string Url);
