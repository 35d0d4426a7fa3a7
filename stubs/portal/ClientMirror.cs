/*
 * Serves a local client folder for the test portal. On construction it reads the launch settings
 * and a base64 Ed25519 seed: the first line that is neither blank nor starting with '#'. From that
 * it derives the public key and rebuilds the base-client zip, keeping the zip's size and SHA-256.
 * Each manifest request re-hashes every file and signs the canonical JSON before the signature
 * object is added.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Launcher.Core;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Portal.Stub;

/// <summary>The served client folder: its file list, the base-client zip and the signed manifest.</summary>
public sealed class ClientMirror
{
    private const string WtfPrefix = "_retail_/WTF/";

    private readonly string _root;
    private readonly string _launchJson;
    private readonly Ed25519PrivateKeyParameters _key;

    public ClientMirror(string clientDir, string launchJsonPath, string keyPath, string zipPath)
    {
        _root = Path.GetFullPath(clientDir);
        _launchJson = File.ReadAllText(launchJsonPath);
        var seed = File.ReadAllLines(keyPath)
            .Select(l => l.Trim())
            .First(l => l.Length > 0 && !l.StartsWith('#'));
        _key = new Ed25519PrivateKeyParameters(Convert.FromBase64String(seed));
        PublicKey = _key.GeneratePublicKey().GetEncoded();
        ZipPath = zipPath;
        BuildZip();
    }

    public byte[] PublicKey { get; }
    public string ZipPath { get; }
    public long ZipSize { get; private set; }
    public string ZipSha256 { get; private set; } = "";

    public ClientBuild? Build => BuildInfoReader.Read(Path.Combine(_root, ".build.info"));

    /// <summary>Relative '/'-separated paths of the client files, WTF left out.</summary>
    public IEnumerable<string> Files() =>
        Directory.EnumerateFiles(_root, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(_root, f).Replace('\\', '/'))
            .Where(p => !p.StartsWith(WtfPrefix, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal);

    /// <summary>The full path of a served file, or null outside the client folder.</summary>
    public string? Resolve(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_root, relative));
        return full.StartsWith(_root + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(full)
            ? full : null;
    }

    /// <summary>The manifest text, signed over its canonical form without "signature".</summary>
    public string SignedManifest(string apiBase)
    {
        var files = new JsonArray();
        foreach (var rel in Files())
        {
            var full = Path.Combine(_root, rel);
            files.Add(new JsonObject
            {
                ["path"] = rel,
                ["size"] = new FileInfo(full).Length,
                ["sha256"] = Sha256Hex(full),
            });
        }

        var body = new JsonObject
        {
            ["schema"] = 1,
            ["build"] = Build?.Version ?? "",
            ["generated"] = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            ["base_client"] = new JsonObject
            {
                ["url"] = apiBase + "base-client.zip",
                ["size"] = ZipSize,
                ["sha256"] = ZipSha256,
            },
            ["mirrors"] = new JsonArray(apiBase + "files/"),
            ["launch"] = JsonNode.Parse(_launchJson),
            ["protected_paths"] = new JsonArray("_retail_/WTF/"),
            ["files"] = files,
        };

        var message = CanonicalJson.Canonicalize(body.ToJsonString());
        var signer = new Ed25519Signer();
        signer.Init(true, _key);
        signer.BlockUpdate(message, 0, message.Length);
        body["signature"] = new JsonObject
        {
            ["alg"] = ManifestSignatureVerifier.Algorithm,
            ["key_id"] = ManifestSignatureVerifier.ComputeKeyId(PublicKey),
            ["sig"] = Convert.ToBase64String(signer.GenerateSignature()),
        };
        return body.ToJsonString();
    }

    private void BuildZip()
    {
        File.Delete(ZipPath);
        using (var zip = ZipFile.Open(ZipPath, ZipArchiveMode.Create))
        {
            foreach (var rel in Files())
            {
                zip.CreateEntryFromFile(Path.Combine(_root, rel), rel, CompressionLevel.Optimal);
            }
        }
        ZipSize = new FileInfo(ZipPath).Length;
        ZipSha256 = Sha256Hex(ZipPath);
    }

    private static string Sha256Hex(string path)
    {
        using var s = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }
}
