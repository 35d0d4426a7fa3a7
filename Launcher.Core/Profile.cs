/*
 * Records that System.Text.Json fills from the profile response, pairing an account with its
 * characters and reusing PortalLinks from the bootstrap records, each property bound to its
 * snake_case JSON key.
 */
using System.Text.Json.Serialization;

namespace Launcher.Core;

// Strongly-typed mirror of the portal's `/launcher/profile` payload.
// The account password is not part of this payload.

public sealed record Profile(
    [property: JsonPropertyName("account")] ProfileAccount Account,
    [property: JsonPropertyName("characters")] IReadOnlyList<ProfileCharacter> Characters,
    [property: JsonPropertyName("links")] PortalLinks Links);

/// <summary>
/// GameAccounts is a count read from game_accounts, not a list of accounts.
/// </summary>
public sealed record ProfileAccount(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("game_accounts")] int GameAccounts);

/// <summary>
/// Online mirrors the portal's per-character flag as a plain bool.
/// </summary>
public sealed record ProfileCharacter(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("level")] int Level,
    [property: JsonPropertyName("race")] string Race,
    [property: JsonPropertyName("class")] string Class,
    [property: JsonPropertyName("online")] bool Online);
