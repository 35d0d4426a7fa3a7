using System.Net.Http;
using Launcher.App.Infrastructure;
using Launcher.Core;

namespace Launcher.App.State;

/// <summary>
/// A <see cref="PortalApiException"/> as user-presentable text — and nothing
/// more. The <c>code</c> drives the wording; the portal's own
/// <c>message</c> is deliberately NOT shown in the panel, so a 404 or 503
/// body can never reach the user's screen verbatim.
///
/// <para>Exceptions that are not portal failures map by TYPE: an
/// <see cref="HttpRequestException"/> or timeout is the network, and
/// anything else is an internal fault whose type name is safe to show and
/// identifies the bug in error reports.</para>
/// </summary>
public static class AuthErrorMapper
{
    /// <summary>
    /// Portal failures are matched first so their code picks the wording. TaskCanceledException
    /// counts as the network because HttpClient reports a timeout that way, so a cancelled sign-in
    /// also reads as a network error.
    /// </summary>
    public static LocText Map(Exception ex) => ex switch
    {
        PortalApiException api => Map(api),
        HttpRequestException or TaskCanceledException or TimeoutException
            => new("error.network"),
        _ => new("error.unknown", ("code", ex.GetType().Name)),
    };

    /// <summary>
    /// A rate limit quotes the wait only when RetryAfter is positive; a missing, zero or negative
    /// value gets the "later" wording. Unrecognised codes are shown as the code itself.
    /// </summary>
    public static LocText Map(PortalApiException e) => e.Code switch
    {
        "invalid_credentials" => new LocText("error.invalid_credentials"),
        "account_locked" => new LocText("error.account_locked"),
        "rate_limited" when e.RetryAfter is { } t && t > TimeSpan.Zero
            => new LocText("error.rate_limited", ("time", Duration(t))),
        "rate_limited" => new LocText("error.rate_limited_later"),
        "auth_disabled" => new LocText("error.auth_disabled"),
        // `offline` is the portal's own word for any transport-level
        // failure, distinct from a real HTTP response being an API error.
        "network" or "offline" => new LocText("error.network"),
        // The portal is up but cannot do its job (a transient fault on its
        // side): retrying is the answer, and it is not an auth failure.
        "unavailable" => new LocText("error.unavailable"),
        "bad_request" => new LocText("error.bad_request"),
        "invalid_token" => new LocText("error.invalid_token"),
        "not_configured" => new LocText("error.not_configured"),
        _ => new LocText("error.unknown", ("code", e.Code)),
    };

    /// Under two minutes the wait is quoted in whole seconds, otherwise in
    /// whole minutes; both are rounded up.
    public static LocText Duration(TimeSpan t)
    {
        // The two-minute test uses the rounded-up seconds: 90.2 s gives "91 seconds", 119.5 s
        // rounds to 120 and gives "2 minutes", 125 s gives "3 minutes".
        int sec = (int)Math.Ceiling(t.TotalSeconds);
        return sec >= 120
            ? new LocText("time.minutes", ("n", (int)Math.Ceiling(t.TotalMinutes)))
            : new LocText("time.seconds", ("n", sec));
    }
}
