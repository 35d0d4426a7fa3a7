using Launcher.Core;

namespace Launcher.App.Services;

/// <summary>
/// The portal of a launcher whose config names none: every call fails with
/// <c>not_configured</c>, so the shell goes offline and the gate says why.
/// </summary>
public sealed class UnconfiguredPortalApi : IPortalApi
{
    private readonly string? _reason;

    public UnconfiguredPortalApi(string? reason)
    {
        _reason = reason;
    }

    private Exception Fail() =>
        new PortalApiException("not_configured", 0, _reason ?? "no portal is configured");

    public Task<Bootstrap> GetBootstrapAsync(string lang, CancellationToken ct = default) => throw Fail();

    public Task<TokenPair> LoginAsync(string email, string password, CancellationToken ct = default) => throw Fail();

    public Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default) => throw Fail();

    public Task LogoutAsync(string refreshToken, CancellationToken ct = default) => throw Fail();

    public Task<Profile> GetMeAsync(string accessToken, string lang, CancellationToken ct = default) => throw Fail();

    public Task<ClientManifest> GetManifestAsync(CancellationToken ct = default) => throw Fail();
}
