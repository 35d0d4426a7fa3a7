namespace Launcher.Core;

/// <summary>
/// The portal session of the application: the access token is kept in memory,
/// and the refresh token is saved through <see cref="ITokenStore"/>.
///
/// <c>TryResumeAsync</c> at startup sends no request when there is no saved
/// token. An invalid token leads to a cleanup of the store
/// (<see cref="ITokenStore.Clear"/>).
/// </summary>
public sealed class AuthService : IAuthService
{
    /// <summary>
    /// How long before expiry an access token is renewed, earlier than the
    /// actual 401 (proactive refresh).
    /// </summary>
    public const int RenewBeforeSeconds = 60;

    private readonly IPortalApi _api;
    private readonly ITokenStore _store;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Volatile, so the lock-free read in GetAccessTokenAsync sees a session written under the gate
    /// by another thread.
    /// </summary>
    private volatile Session? _session;
    private volatile Profile? _profile;
    // the refresh rotates tokens: concurrent cycles would interfere with
    // each other, so only one call runs at a time
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <param name="api">The portal API client</param>
    /// <param name="store">Where the refresh token is kept (Windows: <see cref="DpapiTokenStore"/>)</param>
    /// <param name="clock">The time source for token expiry; in tests a fake one</param>
    public AuthService(IPortalApi api, ITokenStore store, TimeProvider? clock = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _clock = clock ?? TimeProvider.System;
    }

    public AuthState State => _session is null ? AuthState.SignedOut : AuthState.SignedIn;

    public Profile? Profile => _profile;

    public async Task<Profile> LoginAsync(string email, string password, string? lang, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var tokens = await _api.LoginAsync(email, password, ct).ConfigureAwait(false);
            // Apply saves the refresh token before /me runs, which is why the failure path below
            // must clear the store.
            var applied = Apply(tokens);
            try
            {
                var prof = await _api.GetMeAsync(applied.AccessToken, lang, ct).ConfigureAwait(false);
                _profile = prof;
                return prof;
            }
            catch
            {
                // the login succeeded but /me failed: a session nobody
                // knows about must not remain
                SignOutLocally();
                try
                {
                    // and must not remain on the server either: else the
                    // refresh token lives on with no user
                    await _api.LogoutAsync(tokens.RefreshToken, CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // best effort: the error that reaches the user is from /me
                }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<bool> TryResumeAsync(string? lang, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stored = _store.Load();
            if (string.IsNullOrEmpty(stored))
            {
                // no saved session -> NO request to the portal
                return false;
            }

            Session? newSession;
            try
            {
                // Cancellation through ct is not a PortalApiException. It propagates and leaves
                // the store and memory as they are.
                var tokens = await _api.RefreshAsync(stored, ct).ConfigureAwait(false);
                newSession = Apply(tokens);
            }
            catch (PortalApiException ex) when (IsInvalidToken(ex))
            {
                // a stale/revoked refresh token -> clean up quietly
                SignOutLocally();
                return false;
            }
            catch (PortalApiException)
            {
                // a portal fault is not a sign of an invalid token: the
                // store is not touched, only the memory is reset
                ResetMemory();
                return false;
            }

            try
            {
                var prof = await _api.GetMeAsync(newSession.AccessToken, lang, ct).ConfigureAwait(false);
                _profile = prof;
                return true;
            }
            catch (PortalApiException ex) when (IsInvalidToken(ex))
            {
                SignOutLocally();
                return false;
            }
            catch (PortalApiException)
            {
                // again a portal fault on /me: the stored token stays and
                // only the memory is reset - a temporary failure does not
                // sign the user out
                ResetMemory();
                return false;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken ct = default)
    {
        // Fast path without the gate. The session is read once, so the check and the returned
        // token come from the same object.
        var s = _session;
        if (s is not null && Fresh(s))
        {
            return s.AccessToken;
        }

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            s = _session;
            if (s is null)
            {
                throw new PortalApiException("invalid_token", 401, "not signed in", null);
            }
            if (Fresh(s))
            {
                return s.AccessToken; // already renewed by a concurrent call
            }
            try
            {
                // Errors other than an invalid token, such as network or 5xx, propagate and keep
                // the session, so the next call retries the refresh.
                var tokens = await _api.RefreshAsync(s.RefreshToken, ct).ConfigureAwait(false);
                return Apply(tokens).AccessToken;
            }
            catch (PortalApiException ex) when (IsInvalidToken(ex))
            {
                SignOutLocally();
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // The gate wait ignores ct, so a cancelled logout still clears local state. ct only limits
        // the server call, and the catch swallows its cancellation.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            // The in-memory token wins. The stored one covers a session that was never resumed,
            // for example after a failed TryResumeAsync that kept the store.
            var refresh = _session?.RefreshToken ?? SafeLoad();
            if (!string.IsNullOrEmpty(refresh))
            {
                try
                {
                    await _api.LogoutAsync(refresh, ct).ConfigureAwait(false);
                }
                catch
                {
                    // logout does not fail: the local state is reset anyway,
                    // the server token dies by time
                }
            }
            SignOutLocally();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// With RenewBeforeSeconds = 60, a token expiring at 12:00:00 counts as fresh until 11:59:00
    /// and is renewed after that.
    /// </summary>
    private bool Fresh(Session s)
        => s.AccessExpires - _clock.GetUtcNow() >= TimeSpan.FromSeconds(RenewBeforeSeconds);

    private Session Apply(TokenPair t)
    {
        // The store is written before the session. If Save throws, the new session is not
        // published and the exception reaches the caller.
        _store.Save(t.RefreshToken);
        var session = new Session(
            t.AccessToken,
            _clock.GetUtcNow().AddSeconds(Math.Max(0, t.ExpiresIn)),
            t.RefreshToken);
        _session = session;
        return session;
    }

    /// <summary>
    /// A token is treated as invalid on the code 'invalid_token' or the
    /// status 401: only then is the token store cleared.
    /// </summary>
    private static bool IsInvalidToken(PortalApiException ex) =>
          ex.Code == "invalid_token" || ex.Status == 401;

    private void ResetMemory()
    {
        _session = null;
        _profile = null;
    }

    private void SignOutLocally()
    {
        ResetMemory();
        try
        {
            _store.Clear();
        }
        catch
        {
            // no storage access -> the token will eventually expire, the
            // memory is already clean
        }
    }

    private string? SafeLoad()
    {
        try
        {
            return _store.Load();
        }
        catch
        {
            return null;
        }
    }

    private sealed record Session(string AccessToken, DateTimeOffset AccessExpires, string RefreshToken);
}
