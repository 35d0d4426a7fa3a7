// Portal stand-in: a plain local stand-in for the game site's launcher portal (web API, sign-in,
// signed manifest, file mirror), for trying the launcher on this machine. It is not the real portal.
// Start from the repo root: dotnet run --project stubs/portal -- --urls https://localhost:5443

using System.Text.Json;
using System.Text.Json.Nodes;
using Portal.Stub;

var baseDir = AppContext.BaseDirectory;
var dataDir = Path.Combine(baseDir, "data");
var bootstrapPath = Path.Combine(dataDir, "bootstrap.json");

var sessions = Sessions.Load(Path.Combine(dataDir, "accounts.json"));
var mirror = new ClientMirror(
    Path.Combine(baseDir, "client"),
    Path.Combine(dataDir, "launch.json"),
    Path.Combine(dataDir, "manifest-signing-key.txt"),
    Path.Combine(baseDir, "base-client.zip"));

Console.WriteLine("Portal stand-in (local test server, not the real portal)");
Console.WriteLine("manifest public key: " + Convert.ToBase64String(mirror.PublicKey));

var app = WebApplication.CreateBuilder(args).Build();
var api = app.MapGroup("/api/launcher/v1");

api.MapGet("bootstrap", (string? lang) =>
{
    var b = JsonNode.Parse(File.ReadAllText(bootstrapPath))!.AsObject();
    var build = mirror.Build;
    b["lang"] = string.IsNullOrWhiteSpace(lang) ? "en" : lang;
    b["client_build"] = build?.Version ?? "";
    b["client_build_number"] = build?.Build ?? 0;
    if (b["server"] is JsonObject server)
    {
        server["players_online"] = sessions.LiveCount();
    }
    return Json(b);
});

api.MapPost("auth/login", async (HttpRequest req) =>
{
    var body = await ReadBody(req);
    var email = Str(body, "email");
    var password = Str(body, "password");
    if (email is null || password is null)
    {
        return Error(400, "bad_request", "email and password are required");
    }
    var account = sessions.FindAccount(email, password);
    if (account is null)
    {
        return Error(401, "invalid_credentials", "wrong email or password");
    }
    if (account.Locked)
    {
        return Error(403, "account_locked", "this account is locked");
    }
    return Tokens(sessions.Open(account));
});

api.MapPost("auth/refresh", async (HttpRequest req) =>
{
    var token = Str(await ReadBody(req), "refresh_token");
    var s = token is null ? null : sessions.Refresh(token);
    return s is null ? Error(401, "invalid_token", "the refresh token is not valid") : Tokens(s);
});

api.MapPost("auth/logout", async (HttpRequest req) =>
{
    var token = Str(await ReadBody(req), "refresh_token");
    if (token is not null)
    {
        sessions.Close(token);
    }
    return Json(new JsonObject());
});

api.MapGet("me", (HttpRequest req) =>
{
    var auth = req.Headers.Authorization.ToString();
    var s = auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
        ? sessions.ByAccessToken(auth["Bearer ".Length..].Trim())
        : null;
    if (s is null)
    {
        return Error(401, "invalid_token", "the access token is missing, unknown or expired");
    }
    var links = JsonNode.Parse(File.ReadAllText(bootstrapPath))!["links"]?.DeepClone();
    return Json(new JsonObject
    {
        ["account"] = new JsonObject
        {
            ["email"] = s.Account.Email,
            ["game_accounts"] = s.Account.GameAccounts,
        },
        ["characters"] = JsonSerializer.SerializeToNode(s.Account.Characters ?? []),
        ["links"] = links,
    });
});

api.MapGet("manifest", (HttpRequest req) =>
    Results.Text(mirror.SignedManifest(ApiBase(req)), "application/json"));

api.MapGet("base-client.zip", () =>
    Results.File(mirror.ZipPath, "application/zip", "base-client.zip", enableRangeProcessing: true));

api.MapGet("files/{**path}", (string path) =>
{
    var full = mirror.Resolve(path);
    return full is null
        ? Error(404, "not_found", "no such file")
        : Results.File(full, "application/octet-stream", enableRangeProcessing: true);
});

app.Run();

static string ApiBase(HttpRequest req) => $"{req.Scheme}://{req.Host}/api/launcher/v1/";

static IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

static IResult Error(int status, string code, string message) =>
    Results.Text(new JsonObject
    {
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    }.ToJsonString(), "application/json", statusCode: status);

static IResult Tokens(Session s) => Json(new JsonObject
{
    ["access_token"] = s.AccessToken,
    ["refresh_token"] = s.RefreshToken,
    ["expires_in"] = Sessions.AccessLifetimeSeconds,
});

static async Task<JsonObject?> ReadBody(HttpRequest req)
{
    try
    {
        return await JsonNode.ParseAsync(req.Body) as JsonObject;
    }
    catch (JsonException)
    {
        return null;
    }
}

static string? Str(JsonObject? o, string key) =>
    o?[key] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
