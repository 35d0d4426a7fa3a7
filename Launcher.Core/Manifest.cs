/*
 * Records that map a launcher client manifest to and from JSON with snake_case names through
 * System.Text.Json attributes. ClientManifest is the root: it holds the schema number, build,
 * generated text, mirror list, an optional base client download, the launch spec, and the
 * protected path and file lists. Each record redeclares its positional parameters as init
 * properties so that the JsonPropertyName attributes sit on the properties. Signature is kept out
 * of JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// One manifest entry; ProtectedUserData and Url take false and null when the constructor call
/// leaves them out.
/// </summary>
public sealed record ManifestFile(string Path, long Size, string Sha256, bool ProtectedUserData = false, string? Url = null)
{
    /// <summary>
    /// Redeclaring a positional member replaces the synthesized property, and the initializer
    /// copies the constructor argument into it.
    /// </summary>
    [JsonPropertyName("path")]
    public string Path { get; init; } = Path;

    [JsonPropertyName("size")]
    public long Size { get; init; } = Size;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;

    [JsonPropertyName("protected_user_data")]
    public bool ProtectedUserData { get; init; } = ProtectedUserData;

    [JsonPropertyName("url")]
    public string? Url { get; init; } = Url;
}

public sealed record BaseClient(string Url, long Size, string Sha256)
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = Url;

    [JsonPropertyName("size")]
    public long Size { get; init; } = Size;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;
}

/// <summary>
/// External is optional, so a launch spec can be built without an external tool.
/// </summary>
public sealed record LaunchSpec(
    string Executable,
    IReadOnlyList<string> Args,
    string ConfigWtf,
    ExternalToolSpec? External = null)
{
    [JsonPropertyName("executable")]
    public string Executable { get; init; } = Executable;

    [JsonPropertyName("args")]
    public IReadOnlyList<string> Args { get; init; } = Args;

    [JsonPropertyName("config_wtf")]
    public string ConfigWtf { get; init; } = ConfigWtf;

    [JsonPropertyName("external")]
    public ExternalToolSpec? External { get; init; } = External;
}

/// <summary>
/// Args may be null here, unlike LaunchSpec.Args.
/// </summary>
public sealed record ExternalToolSpec(
    string Path,
    string Sha256,
    IReadOnlyList<string>? Args = null)
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = Path;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = Sha256;

    [JsonPropertyName("args")]
    public IReadOnlyList<string>? Args { get; init; } = Args;
}

public sealed record ClientManifest(
    int Schema,
    string Build,
    string Generated,
    BaseClient? BaseClient,
    IReadOnlyList<string> Mirrors,
    LaunchSpec Launch,
    IReadOnlyList<string> ProtectedPaths,
    IReadOnlyList<ManifestFile> Files,
    ManifestSignature? Signature = null)
{
    [JsonPropertyName("schema")]
    public int Schema { get; init; } = Schema;

    [JsonPropertyName("build")]
    public string Build { get; init; } = Build;

    [JsonPropertyName("generated")]
    public string Generated { get; init; } = Generated;

    [JsonPropertyName("base_client")]
    public BaseClient? BaseClient { get; init; } = BaseClient;

    [JsonPropertyName("mirrors")]
    public IReadOnlyList<string> Mirrors { get; init; } = Mirrors;

    [JsonPropertyName("launch")]
    public LaunchSpec Launch { get; init; } = Launch;

    [JsonPropertyName("protected_paths")]
    public IReadOnlyList<string> ProtectedPaths { get; init; } = ProtectedPaths;

    [JsonPropertyName("files")]
    public IReadOnlyList<ManifestFile> Files { get; init; } = Files;

    /// <summary>
    /// JsonIgnore keeps Signature out of the JSON mapping, so a value for it comes from code rather
    /// than from the manifest text.
    /// </summary>
    [JsonIgnore]
    public ManifestSignature? Signature { get; init; } = Signature;
}
