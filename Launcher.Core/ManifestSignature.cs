using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <param name="Alg">
/// The algorithm; the wire field is <c>alg</c>. Verification accepts <c>"ed25519"</c> and
/// nothing else. The signature does not cover it: the whole signature member is left out of
/// the signed bytes.
/// </param>
/// <param name="KeyId">
/// 16 lowercase hex digits: SHA-256 of the raw public key, cut to 8 bytes, hexed. Compared
/// verbatim. It is NOT authenticated by the signature.
/// </param>
/// <param name="Sig">Base64 STANDARD, 64 bytes, padded. No line wraps.</param>
public sealed record ManifestSignature(
    [property: JsonPropertyName("alg")]    string Alg,
    [property: JsonPropertyName("key_id")] string KeyId,
    [property: JsonPropertyName("sig")]    string Sig);
