/*
 * Keeps test accounts loaded from JSON and an in-memory session list under one lock. Refresh
 * removes the session for the given refresh token and opens a new pair for the same account. Only
 * unexpired access tokens are found or counted as live.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Launcher.Core;

namespace Portal.Stub;

/// <summary>A test account from data/accounts.json.</summary>
public sealed record Account(
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("password")] string Password,
    [property: JsonPropertyName("game_accounts")] int GameAccounts,
    [property: JsonPropertyName("characters")] IReadOnlyList<ProfileCharacter>? Characters,
    [property: JsonPropertyName("locked")] bool Locked = false);

public sealed record Session(Account Account, string AccessToken, string RefreshToken, DateTimeOffset AccessExpires);

/// <summary>In-memory sign-in state: one session per token pair, gone on restart.</summary>
public sealed class Sessions(IReadOnlyList<Account> accounts)
{
    public const int AccessLifetimeSeconds = 900;

    private readonly List<Session> _sessions = [];
    private readonly Lock _lock = new();

    public static Sessions Load(string path) =>
        new(JsonSerializer.Deserialize<List<Account>>(File.ReadAllText(path)) ?? []);

    public Account? FindAccount(string email, string password) =>
        accounts.FirstOrDefault(a =>
            string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase) && a.Password == password);

    public Session Open(Account account)
    {
        var s = new Session(account, NewToken(), NewToken(),
            DateTimeOffset.UtcNow.AddSeconds(AccessLifetimeSeconds));
        lock (_lock)
        {
            _sessions.Add(s);
        }
        return s;
    }

    /// <summary>Rotates the pair: the old refresh token stops working.</summary>
    public Session? Refresh(string refreshToken)
    {
        var old = Close(refreshToken);
        return old is null ? null : Open(old.Account);
    }

    public Session? Close(string refreshToken)
    {
        lock (_lock)
        {
            var s = _sessions.FirstOrDefault(x => x.RefreshToken == refreshToken);
            if (s is not null)
            {
                _sessions.Remove(s);
            }
            return s;
        }
    }

    public Session? ByAccessToken(string accessToken)
    {
        lock (_lock)
        {
            return _sessions.FirstOrDefault(x =>
                x.AccessToken == accessToken && x.AccessExpires > DateTimeOffset.UtcNow);
        }
    }

    public int LiveCount()
    {
        lock (_lock)
        {
            return _sessions.Count(x => x.AccessExpires > DateTimeOffset.UtcNow);
        }
    }

    private static string NewToken() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
