/*
 * Shared fixtures for the launcher tests: temp folders, a fixed Ed25519 signing key, a client tree
 * with its manifest, an in-process portal behind HttpMessageHandler, and an in-memory token store
 * and desktop platform. TestClient.Create and TestClient.Manifest read the same ServerFiles, so a
 * fresh tree matches its manifest. FakePortal serves those bytes and signs that manifest with
 * TestKeys. TestApp joins these into the launcher's real services, and one FakePortal serves both
 * the portal API and the repair engine, so every request lands in its Requests log.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Launcher.App.Infrastructure;
using Launcher.App.Services;
using Launcher.App.ViewModels;
using Launcher.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Launcher.Tests;

/// <summary>A temp folder, deleted on dispose.</summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// A new, uniquely named folder under the system temp path, created when the object is built.
    /// </summary>
    public string Path { get; } = Directory.CreateTempSubdirectory("launcher-tests-").FullName;

    /// <summary>
    /// Turns the '/' of manifest-style paths into the platform separator before joining onto the
    /// folder.
    /// </summary>
    public string this[string relative] => System.IO.Path.Combine(Path, relative.Replace('/', System.IO.Path.DirectorySeparatorChar));

    public string Write(string relative, string text) => Write(relative, Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Creates missing parent folders, overwrites any existing file and returns the full path.
    /// </summary>
    public string Write(string relative, byte[] bytes)
    {
        var full = this[relative];
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        return full;
    }

    public void Dispose()
    {
        // Errors are swallowed so a file still held open cannot fail a test at cleanup.
        try { Directory.Delete(Path, recursive: true); } catch { }
    }
}

/// <summary>The test's Ed25519 manifest key and signing as the portal does it.</summary>
public static class TestKeys
{
    /// <summary>
    /// A fixed private key, so the public key and its key id are the same on every run.
    /// </summary>
    private static readonly Ed25519PrivateKeyParameters Key = new(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray(), 0);

    public static byte[] PublicKey { get; } = Key.GeneratePublicKey().GetEncoded();

    public static string PublicKeyBase64 => Convert.ToBase64String(PublicKey);

    /// <summary>The manifest text with a signature over its canonical form.</summary>
    public static string Sign(JsonObject manifest, string? keyId = null)
    {
        // The signature covers the canonical form of the manifest as given, before any signature
        // object exists.
        var message = CanonicalJson.Canonicalize(manifest.ToJsonString());
        var signer = new Ed25519Signer();
        signer.Init(true, Key);
        signer.BlockUpdate(message, 0, message.Length);
        // The clone leaves the caller's object unsigned; key_id defaults to the id computed from
        // the public key, and a given keyId is written as is.
        var signed = (JsonObject)manifest.DeepClone();
        signed["signature"] = new JsonObject
        {
            ["alg"] = "ed25519",
            ["key_id"] = keyId ?? ManifestSignatureVerifier.ComputeKeyId(PublicKey),
            ["sig"] = Convert.ToBase64String(signer.GenerateSignature()),
        };
        return signed.ToJsonString();
    }
}

/// <summary>A client tree on disk and the manifest that describes it.</summary>
public static class TestClient
{
    public const string Version = "3.3.5.12340";

    /// <summary>What the portal serves: the files of the manifest, by path.</summary>
    public static Dictionary<string, byte[]> ServerFiles() => new()
    {
        ["_retail_/Data/common.dat"] = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray(),
        ["_retail_/Data/patch.dat"] = Encoding.UTF8.GetBytes("patch data v2"),
    };

    /// <summary>
    /// A retail client with .build.info, a Wow.exe script that notes its arguments in
    /// launched.txt, and the server's files.
    /// </summary>
    public static string Create(TempDir dir, string folder = "Game", string version = Version)
    {
        // .build.info as a pipe-separated header row and one data row carrying the version.
        dir.Write(folder + "/.build.info", "Branch!STRING:0|Active!DEC:1|Version!STRING:0\neu|1|" + version + "\n");
        // A shell script that writes its arguments to launched.txt beside itself and stays alive
        // for one second.
        var exe = dir.Write(folder + "/_retail_/Wow.exe", "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/launched.txt\"\nsleep 1\n");
        // Gives the owner execute permission so the script can be started.
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Writing every server file makes the new tree match the manifest built from ServerFiles.
        foreach (var (path, bytes) in ServerFiles())
            dir.Write(folder + "/" + path, bytes);
        return dir[folder];
    }

    /// <summary>
    /// File entries carry lowercase hex SHA-256 of each file's bytes, listed in the order the
    /// dictionary enumerates them, which is why Files[0] is common.dat for ServerFiles.
    /// </summary>
    public static JsonObject Manifest(IReadOnlyDictionary<string, byte[]> files, string mirror, string build = Version) => new()
    {
        ["schema"] = 1,
        ["build"] = build,
        ["generated"] = "2026-12-01T00:00:00Z",
        ["base_client"] = new JsonObject
        {
            ["url"] = FakePortal.Base + "base-client.zip",
            ["size"] = 100,
            ["sha256"] = new string('a', 64),
        },
        ["mirrors"] = new JsonArray(mirror),
        ["launch"] = new JsonObject
        {
            ["executable"] = "_retail_/Wow.exe",
            ["args"] = new JsonArray("-console"),
            ["config_wtf"] = "_retail_/WTF/Config.wtf",
        },
        ["protected_paths"] = new JsonArray("_retail_/WTF/"),
        ["files"] = new JsonArray(files.Select(f => (JsonNode)new JsonObject
        {
            ["path"] = f.Key,
            ["size"] = f.Value.Length,
            ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(f.Value)),
        }).ToArray()),
    };
}

/// <summary>
/// The portal played at the HttpMessageHandler: bootstrap, sign-in with rotating refresh tokens,
/// the profile, a signed manifest and the client files with range requests.
/// </summary>
public sealed class FakePortal : HttpMessageHandler
{
    public const string Base = "https://portal.test/";
    public const string Mirror = Base + "files/";
    public const string Email = "player@portal.test";
    public const string Password = "right-password";

    /// <summary>
    /// Refresh tokens the portal currently accepts; using one removes it.
    /// </summary>
    private readonly HashSet<string> _refresh = [];
    private readonly HashSet<string> _access = [];
    /// <summary>
    /// One counter serves both kinds, so tokens never repeat: after IssueRefresh gives r1, a
    /// sign-in gives a2 and r3.
    /// </summary>
    private int _next;

    public FakePortal()
    {
        // Property initializers run before this body, so Files is already filled; the manifest is
        // signed once here, and later edits to Files do not change it.
        Manifest = TestKeys.Sign(TestClient.Manifest(Files, Mirror));
    }

    public JsonObject Bootstrap { get; } = JsonNode.Parse("""
        {"api_version":1,"lang":"en","site_name":"Test Realm","realmlist_host":"logon.test",
         "client_build":"3.3.5.12340","client_build_number":12340,
         "server":{"status":"online","realm":"Testrealm","players_online":7},
         "launcher":{"min_version":"0.0.1","feed_url":null},
         "links":{"register":"https://portal.test/register","reset":"https://portal.test/reset",
                  "shop":"https://portal.test/shop","account":"https://portal.test/account",
                  "download":"https://portal.test/download","home":"https://portal.test/",
                  "support":"https://portal.test/support"},
         "news":[{"title":"Patch day","date":"2026-12-01","summary":"New things.","url":"https://portal.test/news/1"}],
         "whats_new":["Faster downloads"],
         "featured":[{"id":"m1","title":"Mount","description":"Fast.","price":"5 EUR","url":"https://portal.test/shop/m1"}]}
        """)!.AsObject();

    public Dictionary<string, byte[]> Files { get; } = TestClient.ServerFiles();

    /// <summary>The manifest body served as it is; null answers 404.</summary>
    public string? Manifest { get; set; }

    /// <summary>Every request fails like an unreachable host.</summary>
    public bool Down { get; set; }

    /// <summary>A path, as in <see cref="Requests"/>, that answers 500.</summary>
    public string? Broken { get; set; }

    /// <summary>
    /// Each request's path and query with the leading slash removed.
    /// </summary>
    public List<string> Requests { get; } = [];

    public int Count(string pathStart)
    {
        lock (Requests) return Requests.Count(r => r.StartsWith(pathStart, StringComparison.Ordinal));
    }

    /// <summary>A session the portal knows, as if signed in earlier; returns its refresh token.</summary>
    public string IssueRefresh()
    {
        // This lock also guards _next, which Tokens increments under the same lock.
        lock (_refresh)
        {
            var token = "r" + ++_next;
            _refresh.Add(token);
            return token;
        }
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri!;
        var body = request.Content is null ? null : await request.Content.ReadAsStringAsync(ct);
        lock (Requests) Requests.Add(uri.PathAndQuery.TrimStart('/'));
        // Down throws only after the request is logged, so refused requests still count.
        if (Down) throw new HttpRequestException("connection refused");

        var path = uri.AbsolutePath.TrimStart('/');
        if (path == Broken) return Error(HttpStatusCode.InternalServerError, "server_error");
        // File downloads are served for any host, with the rest of the path unescaped into the
        // manifest path.
        if (path.StartsWith("files/", StringComparison.Ordinal))
            return ServeFile(Uri.UnescapeDataString(path["files/".Length..]), request);

        var json = body is null ? null : JsonNode.Parse(body);
        switch (path[PortalApiClient.BasePath.Length..])
        {
            case "bootstrap":
                var b = Bootstrap.DeepClone();
                b["lang"] = System.Web.HttpUtility.ParseQueryString(uri.Query)["lang"] ?? "en";
                return Json(HttpStatusCode.OK, b);
            case "auth/login":
                // Only the exact email and password sign in; anything else gets 401 with
                // invalid_credentials.
                return (string?)json?["email"] == Email && (string?)json?["password"] == Password
                    ? Tokens()
                    : Error(HttpStatusCode.Unauthorized, "invalid_credentials");
            case "auth/refresh":
                // Rotation: a refresh token is removed as it is used, so presenting the same token
                // twice fails the second time.
                lock (_refresh)
                    if (!_refresh.Remove((string?)json?["refresh_token"] ?? ""))
                        return Error(HttpStatusCode.Unauthorized, "invalid_token");
                return Tokens();
            case "auth/logout":
                lock (_refresh) _refresh.Remove((string?)json?["refresh_token"] ?? "");
                return Json(HttpStatusCode.OK, new JsonObject());
            case "me":
                // Needs a bearer token from _access; expires_in is only reported, so a token stays
                // valid as long as this portal lives.
                lock (_refresh)
                    if (request.Headers.Authorization?.Parameter is not { } token || !_access.Contains(token))
                        return Error(HttpStatusCode.Unauthorized, "invalid_token");
                return Json(HttpStatusCode.OK, JsonNode.Parse("""
                    {"account":{"email":"player@portal.test","game_accounts":1},
                     "characters":[{"name":"Aldric","level":80,"race":"Human","class":"Paladin","online":true}],
                     "links":{"account":"https://portal.test/me/account"}}
                    """)!);
            case "manifest":
                // The manifest text is returned unchanged, so tests can set an edited or unsigned
                // body.
                return Manifest is null
                    ? Error(HttpStatusCode.NotFound, "not_found")
                    : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Manifest) };
            default:
                return Error(HttpStatusCode.NotFound, "not_found");
        }
    }

    private HttpResponseMessage Tokens()
    {
        lock (_refresh)
        {
            var access = "a" + ++_next;
            _access.Add(access);
            var refresh = "r" + ++_next;
            _refresh.Add(refresh);
            return Json(HttpStatusCode.OK, new JsonObject
            {
                ["access_token"] = access,
                ["refresh_token"] = refresh,
                ["expires_in"] = 900,
            });
        }
    }

    private HttpResponseMessage ServeFile(string path, HttpRequestMessage request)
    {
        if (!Files.TryGetValue(path, out var bytes))
            return Error(HttpStatusCode.NotFound, "not_found");
        // Only the first range's start is read. A request from 1000 on common.dat gets 206 and the
        // last 2000 bytes; no range, or a start of 0, gets 200 and all 3000.
        var from = request.Headers.Range?.Ranges.First().From ?? 0;
        return new HttpResponseMessage(from > 0 ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(bytes[(int)from..]),
        };
    }

    private static HttpResponseMessage Json(HttpStatusCode status, JsonNode node) =>
        new(status) { Content = new StringContent(node.ToJsonString(), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Every error has the same body shape: an error object whose code and message both hold the
    /// given code.
    /// </summary>
    private static HttpResponseMessage Error(HttpStatusCode status, string code) =>
        Json(status, new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = code } });
}

/// <summary>Keeps the refresh token in memory, as DpapiTokenStore does on disk.</summary>
public sealed class MemoryTokenStore : ITokenStore
{
    /// <summary>
    /// Load, Save and Clear all work on this one property, which tests can also set directly.
    /// </summary>
    public string? Token { get; set; }

    public string? Load() => Token;

    public void Save(string refreshToken) => Token = refreshToken;

    public void Clear() => Token = null;
}

/// <summary>Records what the launcher asks of the desktop; Post runs at once.</summary>
public sealed class TestPlatform : IPlatform
{
    public List<string> Opened { get; } = [];
    public List<string> Folders { get; } = [];
    public string? PickedFolder { get; set; }
    public string? PickedFile { get; set; }

    /// <summary>Runs before each posted action, e.g. to cancel from a progress report.</summary>
    public Action? BeforePost { get; set; }

    public bool OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        Opened.Add(url);
        return true;
    }

    public void OpenFolder(string path) => Folders.Add(path);

    public string? PickFolder(string title, string? initialDirectory) => PickedFolder;

    public string? PickFile(string title, string filter, string? initialDirectory) => PickedFile;

    public void Post(Action action)
    {
        // Runs synchronously on the caller's thread, after the optional hook.
        BeforePost?.Invoke();
        action();
    }
}

/// <summary>The launcher as Composition joins it, over the fake portal and a temp folder.</summary>
public sealed class TestApp : IDisposable
{
    public TestApp(bool configured = true)
    {
        // Dir, Portal, Platform and Tokens are property initializers, already made when this body
        // runs. Unconfigured mode gets no portal URL and an error message, which
        // UnconfiguredPortalApi carries.
        var config = configured
            ? new AppConfig(new Uri(FakePortal.Base), "Tests", null, TestKeys.PublicKeyBase64)
            : new AppConfig(null, "Tests", "launcher.config.json is missing");
        // The configured API talks to the fake portal through HttpClient and builds its manifest
        // verifier from the test public key.
        IPortalApi api = configured
            ? new PortalApiClient(new HttpClient(Portal), config.PortalBaseUrl!, config.CreateManifestVerifier())
            : new UnconfiguredPortalApi(config.Error);
        var game = new GameLauncher();
        var updater = new VelopackSelfUpdater();
        Settings = new SettingsStore(Dir["data"]);
        // The repair engine shares the FakePortal and asks the same GameLauncher whether the game
        // runs, so a launched client makes repairs refuse.
        Services = new AppServices(config, Settings, new Localizer("en"), api, new AuthService(api, Tokens),
            new BootstrapCacheAdapter(new BootstrapCache(Dir["data"])), Platform, game, new ClientDiscovery(),
            new RepairEngine(new HttpClient(Portal), new RepairEngineOptions { IsGameRunning = () => game.IsRunning }),
            updater, updater.CurrentVersion);
    }

    public TempDir Dir { get; } = new();
    public FakePortal Portal { get; } = new();
    public TestPlatform Platform { get; } = new();
    public MemoryTokenStore Tokens { get; } = new();
    public SettingsStore Settings { get; }
    public AppServices Services { get; }

    private AppViewModel? _app;
    /// <summary>
    /// Built on first read, so tests can change settings, tokens or the portal before the view
    /// model exists.
    /// </summary>
    public AppViewModel App => _app ??= new AppViewModel(Services);

    /// <summary>Remembers a client folder in settings.json, as an earlier run would have.</summary>
    public string WithClient(string folder = "Game")
    {
        // Creates the client tree and saves its folder as the only setting.
        var root = TestClient.Create(Dir, folder);
        Settings.Save(new LauncherSettings { ClientPath = root });
        return root;
    }

    /// <summary>Starts with a saved session and waits for the main screen to settle.</summary>
    public async Task<MainViewModel> MainAsync()
    {
        // A refresh token the portal already accepts lets StartAsync resume a session without a
        // sign-in.
        Tokens.Token = Portal.IssueRefresh();
        await App.StartAsync();
        await App.MainInitialization;
        return Assert.IsType<MainViewModel>(App.Current);
    }

    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        // Polls every 50 ms until the condition holds, throwing TimeoutException once the deadline
        // has passed.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the condition was not met in time");
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        (App.Current as IDisposable)?.Dispose();
        Dir.Dispose();
    }
}
