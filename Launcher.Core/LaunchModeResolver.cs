namespace Launcher.Core;

/// <summary>
/// ManifestRejection is kept even on a direct launch, so the caller can say why the manifest's tool
/// was not used.
/// </summary>
public sealed record ResolvedLaunch(
    ConnectionMode Mode,
    LaunchSource Source,
    string? ToolPath,
    IReadOnlyList<string> Arguments,
    ExternalRejection ManifestRejection = ExternalRejection.None);

/// <summary>
/// Connection mode from user preferences, with the manifest's external tool as
/// the fallback.
///
/// <para><c>Direct</c> always launches directly. <c>External</c> with a configured
/// path uses the user's tool. Otherwise a manifest-named tool that passed
/// verification is used. <c>External</c> without either stays external and
/// carries the manifest rejection; every other mode falls back to a direct launch.</para>
/// </summary>
public static class LaunchModeResolver
{
    public static ResolvedLaunch Resolve(LauncherSettings settings, LaunchSpec? launch, string clientRoot)
    {
        var mode = settings.LaunchMode;
        if (mode == LaunchMode.Direct)
            return Direct();

        // A configured external tool outranks the manifest's; it is user-supplied
        // and needs no verification.
        if (mode == LaunchMode.External && !string.IsNullOrWhiteSpace(settings.ExternalPath))
            return new ResolvedLaunch(ConnectionMode.External, LaunchSource.UserExternal,
                settings.ExternalPath.Trim(), CommandLine.Split(settings.ExternalArgs));

        var check = CheckManifestTool(launch, clientRoot);
        if (check.Verified)
        {
            return new ResolvedLaunch(
                ConnectionMode.External,
                LaunchSource.ManifestExternal,
                check.FullPath,
                (IReadOnlyList<string>?)launch!.External.Args?.Where(a => a is not null).ToList()
                    ?? Array.Empty<string>());
        }

        // An explicit external mode does not degrade to a direct launch; it keeps
        // the rejection so the caller can surface it.
        if (mode == LaunchMode.External)
            return new ResolvedLaunch(ConnectionMode.External, LaunchSource.Unconfigured, null,
                Array.Empty<string>(), check.Rejection);

        return Direct(check.Rejection);
    }

    public static ManifestToolCheck CheckManifestTool(LaunchSpec? launch, string clientRoot)
    {
        var ext = launch?.External;
        if (ext is null || string.IsNullOrWhiteSpace(ext.Path))
            return new ManifestToolCheck(false, null, null, ExternalRejection.None);

        // With no client root there is nothing to resolve against, so the tool is rejected as
        // outside the root.
        var full = string.IsNullOrWhiteSpace(clientRoot)
            ? null
            : ClientLocator.ResolveInside(clientRoot, ext.Path);

        // The .exe test runs on the manifest path as written. A tool that is not an .exe gets the
        // same OutsideRoot rejection as one that escapes the folder.
        if (full is null || !ext.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return new ManifestToolCheck(true, ext.Path, null, ExternalRejection.OutsideRoot);

        if (!File.Exists(full))
            return new ManifestToolCheck(true, ext.Path, null, ExternalRejection.Missing);

        string hash;
        try
        {
            using var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
            // ToHexString yields uppercase hex. The comparison below ignores case, so the manifest
            // may list the hash in either case.
            hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ManifestToolCheck(true, ext.Path, null, ExternalRejection.Unreadable);
        }

        // A manifest that names a tool but gives no hash counts as a mismatch, so an unhashed tool
        // is never verified.
        if (string.IsNullOrEmpty(ext.Sha256) || !hash.Equals(ext.Sha256, StringComparison.OrdinalIgnoreCase))
            return new ManifestToolCheck(true, ext.Path, null, ExternalRejection.HashMismatch);

        return new ManifestToolCheck(true, ext.Path, full, ExternalRejection.None);
    }

    private static ResolvedLaunch Direct(ExternalRejection why = ExternalRejection.None) =>
        new(ConnectionMode.None, LaunchSource.Direct, null, Array.Empty<string>(), why);
}

/// <summary>
/// Local file/hash outcome, separate from "manifest was named": an out-of-root
/// path, a missing file, an unreadable file and a file that hashes wrong are
/// each their own rejection. Only a named tool with no rejection and a resolved
/// path is verified.
/// </summary>
public sealed record ManifestToolCheck(bool Named, string? Path, string? FullPath, ExternalRejection Rejection)
{
    public bool Verified => Named && Rejection == ExternalRejection.None && FullPath is not null;
}
