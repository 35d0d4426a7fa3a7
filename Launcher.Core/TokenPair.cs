using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// The portal's answer to a login or refresh; <c>expires_in</c> is the access token's lifetime in
/// seconds.
/// </summary>
public sealed record TokenPair(
    [property: JsonPropertyName("access_token")]  string AccessToken,
    [property: JsonPropertyName("refresh_token")] string RefreshToken,
    [property: JsonPropertyName("expires_in")]    int ExpiresIn);
