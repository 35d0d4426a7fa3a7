using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// The launcher API of the portal, over a base URL
/// <c>ApiBase</c> = <c>{domain}/api/launcher/v1/</c>. Public calls go without a
/// token. The profile is fetched with a <c>Bearer</c> access token (via
/// <see cref="AuthService"/>).
///
/// The manifest is read as a raw string. The pinned
/// <see cref="ManifestSignatureVerifier"/> checks it over those same bytes
/// before it is parsed.
/// </summary>
public sealed class PortalApiClient : IPortalApi
{
    public const string BasePath = "api/launcher/v1/";

    private readonly HttpClient _http;
    private readonly Uri _base;
    private readonly ManifestSignatureVerifier _manifestVerifier;

    /// <param name="manifestVerifier">
    /// The pinned verifier for the manifest. Unset -> fail-closed: the
    /// client never accepts an unverified manifest.
    /// </param>
    public PortalApiClient(HttpClient http, Uri portalBaseUrl, ManifestSignatureVerifier? manifestVerifier = null)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _manifestVerifier = manifestVerifier ?? ManifestSignatureVerifier.FailClosed;
        // A relative base would leave nothing to resolve endpoint paths against, so it is rejected
        // here rather than on the first request.
        if (portalBaseUrl is null || !portalBaseUrl.IsAbsoluteUri)
        {
            throw new ArgumentException("the portal base URL must be absolute", nameof(portalBaseUrl));
        }

        // a proper relative base: the query part is dropped and
        // BasePath is appended to the path
        var path = portalBaseUrl.GetLeftPart(UriPartial.Path); // no query
        if (!path.EndsWith('/'))
        {
            path += '/';
        }
        // BasePath ends in '/' and endpoint names have no leading '/', so "bootstrap" lands under
        // v1/. A leading '/' would resolve from the host root instead.
        _base = new Uri(new Uri(path), BasePath);
    }

    /// <summary>
    /// The base of the API endpoints.
    /// </summary>
    public Uri ApiBase => _base;

    public async Task<Bootstrap> GetBootstrapAsync(string? lang, CancellationToken ct = default)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "bootstrap", lang, null, null, ct)
            .ConfigureAwait(false);
        var b = Deserialize<Bootstrap>(body, status);
        // null lists -> empty ones: the UI works with them uniformly
        return b with
        {
            News = b.News ?? Array.Empty<NewsItem>(),
            WhatsNew = b.WhatsNew ?? Array.Empty<string>(),
            Featured = b.Featured ?? Array.Empty<FeaturedItem>(),
        };
    }

    public async Task<TokenPair> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Serializing a dictionary escapes quotes and control characters in the credentials.
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["email"] = email,
            ["password"] = password,
        });
        var (status, resp) = await SendAsync(HttpMethod.Post, "auth/login", null, body, null, ct)
            .ConfigureAwait(false);
        return Tokens(resp, status);
    }

    public async Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["refresh_token"] = refreshToken,
        });
        var (status, resp) = await SendAsync(HttpMethod.Post, "auth/refresh", null, body, null, ct)
            .ConfigureAwait(false);
        return Tokens(resp, status);
    }

    public async Task LogoutAsync(string refreshToken, CancellationToken ct = default)
    {
        var body = JsonSerializer.Serialize(new Dictionary<string, string>
        {
            ["refresh_token"] = refreshToken,
        });
        // the response body is not used
        await SendAsync(HttpMethod.Post, "auth/logout", null, body, null, ct).ConfigureAwait(false);
    }

    public async Task<Profile> GetMeAsync(string accessToken, string? lang, CancellationToken ct = default)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "me", lang, null, accessToken, ct)
            .ConfigureAwait(false);
        var p = Deserialize<Profile>(body, status);
        // account is the only mandatory field of the profile; a body without
        // it is not sanitized but becomes a normal exception.
        if (p.Account is null)
        {
            throw new PortalApiException("bad_response", status, "the profile has no account", null);
        }
        // Missing lists are replaced only after the account check, so callers can iterate
        // Characters without a null check. The Links fallback has every field null.
        return p with
        {
            Characters = p.Characters ?? Array.Empty<ProfileCharacter>(),
            Links = p.Links ?? new PortalLinks(null, null, null, null, null, null, null),
        };
    }

    public async Task<ClientManifest> GetManifestAsync(CancellationToken ct = default)
    {
        var (status, body) = await SendAsync(HttpMethod.Get, "manifest", null, null, null, ct)
            .ConfigureAwait(false);
        // the signature is checked over the exact raw bytes of the document,
        // before deserialization
        return _manifestVerifier.VerifyAndParse(body, status);
    }

    /// <summary>
    /// The pinned verifier of this client (for diagnostics in the
    /// application and tests).
    /// </summary>
    public ManifestSignatureVerifier ManifestVerifier => _manifestVerifier;

    /// <summary>
    /// The only place where HTTP happens. Network failure/timeout, a non-2xx
    /// status and the absence of a usable JSON body are three different errors
    /// for the user; a 401 has no retry in here at all (the retry layer is
    /// AuthService).
    /// </summary>
    private async Task<(int Status, string Body)> SendAsync(
        HttpMethod method,
        string relative,
        string? lang,
        string? jsonBody,
        string? bearer,
        CancellationToken ct)
    {
        var path = relative;
        // Whitespace-only languages are ignored and add neither the query parameter nor the header
        // below. The value is escaped, so "pt BR" becomes "pt%20BR".
        if (!string.IsNullOrWhiteSpace(lang))
        {
            path += "?lang=" + Uri.EscapeDataString(lang);
        }

        using var req = new HttpRequestMessage(method, new Uri(_base, path));
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // the portal picks the language for error texts too; the query
        // param ?lang= covers GET requests, Accept-Language the rest
        if (!string.IsNullOrWhiteSpace(lang))
        {
            req.Headers.TryAddWithoutValidation("Accept-Language", lang);
        }
        if (bearer is not null)
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        }
        if (jsonBody is not null)
        {
            req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        HttpResponseMessage resp;
        string body;
        try // send + read the body: transport failures are handled as one block
        {
            // ResponseContentRead buffers the whole body inside this try, so a timeout or a
            // dropped connection while reading the body also ends up as a "network" error.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, ct)
                .ConfigureAwait(false);
            // The filtered catch for the caller's own token must stay before the plain
            // OperationCanceledException catch. An HttpClient timeout also surfaces as a
            // cancellation, but with ct not cancelled.
            body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // the consumer's own cancellation is not a transport failure
            throw;
        }
        catch (OperationCanceledException ex)
        {
            // an HttpClient timeout gets status 0 (not the code "http_0")
            throw new PortalApiException("network", 0, "the portal did not answer in time", null, ex);
        }
        catch (HttpRequestException ex)
        {
            throw new PortalApiException("network", 0, "the portal could not be reached: " + ex.Message, null, ex);
        }
        catch (IOException ex)
        {
            throw new PortalApiException("network", 0, "the connection to the portal broke: " + ex.Message, null, ex);
        }

        // The response is disposed on both the success and the error path; the body string was
        // already read.
        using (resp)
        {
            var s = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                return (s, body);
            }

            // Fallbacks: with no usable JSON code, a 503 becomes "http_503". With no message, the
            // reason phrase is used, then "HTTP 503".
            var (code, msg) = ParseError(body);
            throw new PortalApiException(
                code ?? ("http_" + s),
                s,
                msg ?? resp.ReasonPhrase ?? ("HTTP " + s),
                RetryAfter(resp));
        }
    }

    /// <summary>
    /// An error code/message from the portal's error body; tolerant of the
    /// body's form (only JSON yields a structured code).
    /// </summary>
    private static (string? Code, string? Message) ParseError(string body)
    {
        // Empty bodies skip parsing and give (null, null), which the caller turns into the http_
        // code.
        if (string.IsNullOrWhiteSpace(body))
        {
            return (null, null);
        }
        try
        {
            using var doc = JsonDocument.Parse(body);
            // a non-object body (for example a JSON string) is NOT an error
            // document: it is skipped and both values are null - not a thrown
            // exception
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("error", out var err)
                && err.ValueKind == JsonValueKind.Object)
            {
                var code = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString() : null;
                var msg = err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString() : null;
                // A blank code is treated as absent, so the caller falls back to "http_" plus the
                // status. A blank message is kept as it is.
                return (string.IsNullOrWhiteSpace(code) ? null : code, msg);
            }
        }
        catch (JsonException)
        {
            // the portal error is not JSON — show the status anyway
        }
        return (null, null);
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage resp)
    {
        var ra = resp.Headers.RetryAfter;
        if (ra is null)
        {
            return null;
        }
        // A delta is clamped at zero, so callers never get a negative wait.
        if (ra.Delta is { } d)
        {
            return d < TimeSpan.Zero ? TimeSpan.Zero : d;
        }
        if (ra.Date is { } date)
        {
            // A date is measured against the local clock: a date 30 s ahead gives 30 s, and a date
            // already past gives zero.
            var diff = date - DateTimeOffset.UtcNow;
            return diff < TimeSpan.Zero ? TimeSpan.Zero : diff;
        }
        return null;
    }

    private static TokenPair Tokens(string body, int status)
    {
        var t = Deserialize<TokenPair>(body, status);
        // Both tokens are required, since AuthService stores the refresh token and
        // DpapiTokenStore.Save rejects an empty one. ExpiresIn is not checked here.
        if (string.IsNullOrEmpty(t.AccessToken) || string.IsNullOrEmpty(t.RefreshToken))
        {
            throw new PortalApiException("bad_response", status, "the token answer is incomplete", null);
        }
        return t;
    }

    /// <summary>
    /// Default options are shared by all calls, and property matching is case-sensitive unless the
    /// types say otherwise.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();

    /// <summary>
    /// A mandatory JSON body: an empty body/not a JSON/nothing parsed ->
    /// <see cref="PortalApiException"/> with code "bad_response", so the UI sees one
    /// error type instead of <see cref="JsonException"/>.
    /// </summary>
    private static T Deserialize<T>(string body, int status) where T : class
    {
        try
        {
            // An empty string throws JsonException and lands in the catch. Only the literal JSON
            // null deserializes to null and reaches the throw on the next line.
            var v = JsonSerializer.Deserialize<T>(body, Json);
            return v ?? throw new PortalApiException("bad_response", status, "the portal answered with an empty body", null);
        }
        catch (JsonException ex)
        {
            throw new PortalApiException("bad_response", status, "the portal answer is not valid JSON", null, ex);
        }
    }
}
