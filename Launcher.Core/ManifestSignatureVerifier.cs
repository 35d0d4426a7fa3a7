using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Launcher.Core;

/// <summary>
/// The acceptance gate applied to every <c>manifest_fetch</c> body.
/// <para>
/// A fetched manifest that names files is accepted only if an Ed25519 signature by the
/// configured public key verifies against the body's canonical bytes. A manifest with no
/// files, mirrors, base client or launch section is inert and may pass unsigned, and so may
/// any manifest under the dev-only unsigned allowance.
/// </para>
/// <para>
/// The bytes that are signed are the received body minus its top-level <c>signature</c>
/// member, in I-JSON canonical form (<see cref="CanonicalJson"/>).
/// </para>
/// <para>
/// The signature is checked before the manifest's structure is parsed.
/// </para>
/// </summary>
public sealed class ManifestSignatureVerifier
{
    /// <summary>
    /// Compared verbatim, so "Ed25519" does not match.
    /// </summary>
    public const string Algorithm = "ed25519";

    public const string UnsignedCode = "manifest_unsigned";
    public const string BadSignatureCode = "manifest_bad_signature";
    public const string NoKeyCode = "manifest_no_key";

    /// <summary>
    /// Null in the DevUnsigned and NoKey modes; Verify is reached only in Strict mode, where it is
    /// set.
    /// </summary>
    readonly Ed25519PublicKeyParameters? _key;

    /// <summary>
    /// Without a key KeyId stays null; it is compared only in Strict mode.
    /// </summary>
    ManifestSignatureVerifier(ManifestTrustMode mode, byte[]? publicKey)
    {
        Mode = mode;
        if (publicKey is not null)
        {
            _key = new Ed25519PublicKeyParameters(publicKey);
            KeyId = ComputeKeyId(publicKey);
        }
    }

    public ManifestTrustMode Mode { get; }
    public string KeyId { get; }

    /// <summary>A verifier with no key: only inert manifests pass.</summary>
    public static ManifestSignatureVerifier FailClosed { get; } =
        new(ManifestTrustMode.NoKey, null);

    /// <summary>
    /// UNTRUSTING outcomes. A <c>network</c> refusal or a portal must not raise the downgrade
    /// alarm; an unsigned or wrong-keyed one must.
    /// </summary>
    public static bool IsTrustError(string? code) =>
        code == UnsignedCode || code == BadSignatureCode || code == NoKeyCode;

    /// <summary>
    /// Builds the verifier from the configured key. A key that is present but unusable fails
    /// here, before the portal is ever asked for anything.
    /// </summary>
    public static ManifestSignatureVerifier Create(
        string? publicKeyBase64, bool allowUnsignedRequested, bool? isReleaseBuild = null)
    {
        // A blank or whitespace-only key counts as absent and never throws.
        if (!string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            if (!TryDecodePublicKey(publicKeyBase64, out byte[] key, out string? error))
                throw new ArgumentException(error!, nameof(publicKeyBase64));
            return new ManifestSignatureVerifier(ManifestTrustMode.Strict, key);
        }

        // A null argument falls back to BuildFlavor; only an explicit false bypasses it.
        if (!(isReleaseBuild ?? BuildFlavor.IsRelease))
        {
            // The unsigned allowance exists only outside release builds.
            if (allowUnsignedRequested)
                return new ManifestSignatureVerifier(ManifestTrustMode.DevUnsigned, null);
        }

        return FailClosed;
    }

    /// <returns>false with <paramref name="error"/> naming why not</returns>
    public static bool TryDecodePublicKey(string? text, out byte[] key, out string? error)
    {
        key = Array.Empty<byte>();

        // Surrounding whitespace is trimmed first; 32 raw bytes are 44 base64 chars ending in one
        // '='.
        byte[]? raw = StrictBase64(text?.Trim(), 32);
        if (raw is null)
        {
            error = "manifest_public_key must be the standard base64 of a raw 32-byte Ed25519 public key";
            return false;
        }

        try
        {
            // Construction serves as the validity check; the instance is discarded.
            _ = new Ed25519PublicKeyParameters(raw);
        }
        catch (ArgumentException)
        {
            error = "manifest_public_key is not a valid Ed25519 public key";
            return false;
        }

        key = raw;
        error = null;
        return true;
    }

    /// <summary>
    /// The first 16 lowercase hex digits of the SHA-256 of the raw public key.
    /// </summary>
    public static string ComputeKeyId(byte[] publicKey) =>
        Convert.ToHexString(SHA256.HashData(publicKey))[..16].ToLowerInvariant();

    /// <summary>
    /// Standard alphabet only, '=' allowed only at the end; the length rule is checked in
    /// StrictBase64.
    /// </summary>
    static readonly Regex Base64Re = new(
        @"\A[A-Za-z0-9+/]+={0,2}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    static readonly Regex KeyIdRe = new(
        @"\A[0-9a-f]{16}\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// INERT — no files, no mirrors, no base client and no launch section.
    /// </summary>
    public static bool IsInert(ClientManifest m) =>
        m.Files.Count == 0 && m.Mirrors.Count == 0 && m.BaseClient is null && m.Launch is null;

    /// <summary>
    /// Verify, <b>then</b> parse. One call, because the order is the whole control.
    /// <para>
    /// <paramref name="status"/> comes from the fetch result and is forwarded into every
    /// error raised here.
    /// </para>
    /// </summary>
    public ClientManifest VerifyAndParse(string body, int status = 0)
    {
        JsonDocument doc;
        try
        {
            // The same depth limit as CanonicalJson.Canonicalize(string).
            doc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = CanonicalJson.MaxDepth + 1 });
        }
        catch (JsonException e)
        {
            throw new PortalApiException("bad_manifest", status,
                                         "the manifest is not valid JSON: " + e.Message, null, e);
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;

            // Only an object can carry a signature member.
            if (root.ValueKind != JsonValueKind.Object)
                throw new PortalApiException("bad_manifest", status,
                                             "the manifest is not a JSON object");

            // Canonical bytes with the top-level signature member omitted.
            byte[] message;
            try
            {
                // Canonicalisation runs before the envelope is read, so a body that cannot be
                // canonicalised is bad_manifest even when its signature is also malformed.
                message = CanonicalJson.Canonicalize(root, omitTopLevelMember: "signature");
            }
            catch (CanonicalJsonException e)
            {
                throw new PortalApiException("bad_manifest", status,
                    "the manifest cannot be canonicalised: " + e.Message, null, e);
            }

            // Then the envelope, and only then the checks that depend on the key.
            ManifestSignature? signature = ReadSignature(root, status);

            // Outside Strict mode a present signature has its shape checked but is never verified.
            if (Mode == ManifestTrustMode.Strict && signature is not null)
            {
                // A signature by some OTHER key is indistinguishable from a forgery.
                if (signature.KeyId != KeyId)
                    throw new PortalApiException(BadSignatureCode, status,
                        $"the manifest is signed with key {signature.KeyId}, this launcher trusts {KeyId}");

                // ReadSignature already proved sig decodes to exactly 64 bytes, so this cannot
                // throw.
                if (!Verify(message, Convert.FromBase64String(signature.Sig)))
                    throw new PortalApiException(BadSignatureCode, status,
                        "the manifest signature does not match its content");
            }

            // The parse uses the signed bytes, not the raw body, so the manifest holds exactly
            // what was verified and no signature member.
            ClientManifest man = ManifestValidator.Parse(
                Encoding.UTF8.GetString(message), false, status);

            // The trust decision follows the parse because inertness depends on parsed content;
            // for an unsigned body a parse error surfaces first.
            switch (Mode)
            {
                case ManifestTrustMode.Strict when signature is not null:
                    // The signature is reattached because the parsed bytes left it out.
                    return man with { Signature = signature };

                case ManifestTrustMode.Strict when IsInert(man):
                    return man;

                case ManifestTrustMode.Strict:
                    throw new PortalApiException(UnsignedCode, status,
                        "the manifest is not signed");

                case ManifestTrustMode.DevUnsigned:
                    return man;

                // Also reached in NoKey mode, which FailClosed uses.
                default:
                    if (IsInert(man))
                        return man;
                    throw new PortalApiException(NoKeyCode, status,
                        "this launcher build has no manifest public key: a manifest with files cannot be trusted");
            }
        }
    }

    bool Verify(byte[] message, byte[] sig)
    {
        var verifier = new Ed25519Signer();
        verifier.Init(false, _key);
        verifier.BlockUpdate(message, 0, message.Length);
        return verifier.VerifySignature(sig);
    }

    static PortalApiException BadShape(int status, string why) =>
        new(BadSignatureCode, status, "malformed manifest signature: " + why);

    /// <summary>
    /// The envelope, exactly: an optional object with the members <c>alg</c>, <c>key_id</c>
    /// and <c>sig</c> and no others. Any shape problem is <b>bad_signature</b>, whatever the
    /// verifier's mode.
    /// </summary>
    static ManifestSignature? ReadSignature(JsonElement root, int status)
    {
        // A value that cannot be read as the expected kind is a malformed envelope too.
        try
        {
            return ReadSignatureCore(root, status);
        }
        catch (InvalidOperationException e)
        {
            throw new PortalApiException(BadSignatureCode, status, "malformed manifest signature", null, e);
        }
    }

    static ManifestSignature? ReadSignatureCore(JsonElement root, int status)
    {
        PortalApiException Bad(int status, string why) => BadShape(status, why);

        // An explicit "signature": null counts as absent.
        if (!root.TryGetProperty("signature", out JsonElement sig) || sig.ValueKind == JsonValueKind.Null)
            return null;

        if (sig.ValueKind != JsonValueKind.Object)
            throw Bad(status, "not an object");

        // A missing member and an unexpected one are the same defect.
        var members = sig.EnumerateObject()
            .Select(p => p.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        // Sorting makes member order irrelevant; duplicate keys were already rejected during
        // canonicalisation.
        if (!members.SequenceEqual(new[] { "alg", "key_id", "sig" }))
            throw Bad(status, "expected exactly {alg, key_id, sig}");

        string? alg   = ReadString("alg");
        string? keyId = ReadString("key_id");
        string? text  = ReadString("sig");

        // A non-string alg reads as null and fails here.
        if (alg != Algorithm)
            throw Bad(status, "alg must be ed25519");

        if (keyId is null || !KeyIdRe.IsMatch(keyId))
            throw Bad(status, "key_id must be 16 lowercase hex digits");

        // A null sig fails here too; 64 bytes are 88 chars ending in "==".
        if (StrictBase64(text, 64) is null)
            throw Bad(status, "sig must be the base64 of 64 bytes");

        return new ManifestSignature(alg, keyId, text!);

        string? ReadString(string name)
        {
            JsonElement e = sig.GetProperty(name);
            // GetProperty cannot miss, since the member set was checked above.
            return e.ValueKind == JsonValueKind.String ? e.GetString() : null;
        }
    }

    static byte[]? StrictBase64(string? text, int size)
    {
        if (string.IsNullOrEmpty(text) || text.Length % 4 != 0 || !Base64Re.IsMatch(text))
            return null;
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(text);
        }
        catch (FormatException)
        {
            return null;
        }
        // The round trip rejects non-zero unused bits: "AB==" decodes to 0x00, which re-encodes as
        // "AA==".
        return bytes.Length == size && Convert.ToBase64String(bytes) == text ? bytes : null;
    }
}
