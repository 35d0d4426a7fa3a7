using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Core;

/// <summary>
/// The refresh token on the user's machine, encrypted with Windows DPAPI under
/// the current user's scope. Windows only.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    /// <summary>File name in the store directory.</summary>
    public const string FileName = "session.dat";

    // additional entropy that ties the protected data to this application
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Launcher.Core/refresh-token/v1");

    private readonly string _dir;
    /// <summary>
    /// Serializes Save's write-and-move with Load and Clear within this process; other processes
    /// are not covered.
    /// </summary>
    private readonly object _lock = new();

    public DpapiTokenStore(string dir)
    {
        _dir = dir ?? throw new ArgumentNullException(nameof(dir));
    }

    /// <summary>The token file's path without creating it.</summary>
    public string Path => System.IO.Path.Combine(_dir, FileName);

    public string? Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(Path))
                {
                    return null;
                }
                var blob = File.ReadAllBytes(Path);
                // Changing Entropy or the Windows user makes existing files fail here with
                // CryptographicException. The file is then deleted and the user has to sign in
                // again.
                var plain = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
                var token = Encoding.UTF8.GetString(plain);
                // the decrypted buffer is zeroed: the token's copy remains
                // only in the returned string
                CryptographicOperations.ZeroMemory(plain);
                if (string.IsNullOrWhiteSpace(token))
                {
                    // an empty token is malformed storage: clean up
                    TryDelete();
                    return null;
                }
                return token;
            }
            catch (Exception ex) when (
                ex is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
            {
                // a malformed/foreign/inaccessible file is not a sign of a
                // valid session -> cleanup, as if there were nothing
                TryDelete();
                return null;
            }
        }
    }

    public void Save(string refreshToken)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            throw new ArgumentException("the refresh token is empty", nameof(refreshToken));
        }
        lock (_lock)
        {
            // Creates the directory on first save; it is a no-op when the directory already
            // exists.
            Directory.CreateDirectory(_dir);
            var plain = Encoding.UTF8.GetBytes(refreshToken);
            var blob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            CryptographicOperations.ZeroMemory(plain);
            // write + replace: an interrupted write must not leave a
            // truncated token file
            var tmp = Path + ".tmp";
            File.WriteAllBytes(tmp, blob);
            // The temporary file sits next to the target, so a crash before the move leaves the
            // old session.dat intact.
            File.Move(tmp, Path, overwrite: true);
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            TryDelete();
        }
    }

    private void TryDelete()
    {
        try
        {
            // File.Delete does not throw when the file is absent, so Clear on an empty store is a
            // no-op.
            File.Delete(Path);
        }
        catch
        {
            // no access -> the file will be overwritten/deleted later;
            // Clear does not throw
        }
        try
        {
            File.Delete(Path + ".tmp");
        }
        catch
        {
            // a leftover temporary file of an interrupted write is removed
            // on a best-effort basis
        }
    }
}
