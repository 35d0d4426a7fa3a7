/*
 * Declares the shared vocabulary of the launcher core: enums for sign-in, verification, trust and
 * launch outcomes, and interfaces for the portal API, token storage, authentication, repair,
 * self-update, process handling, client discovery and disk probes. Only signatures live here, so
 * any behaviour comes from the implementing classes. The signatures still fix some data flow:
 * RepairAsync consumes the VerifyReport that VerifyAsync produces for the same root and manifest,
 * and IGameLauncher.LaunchAsync receives an IConnectionProvider that exposes a ConnectionMode and
 * builds a ConnectionPlan from a ConnectionContext.
 */
namespace Launcher.Core
{
    /// <summary>Состояние входа аккаунта.</summary>
    public enum AuthState
    {
        SignedOut,
        SignedIn,
    }

    /// <summary>Причина отказа внешнего патчера.</summary>
    public enum ExternalRejection
    {
        None,
        OutsideRoot,
        Missing,
        HashMismatch,
        Unreadable,
    }

    /// <summary>Режим подключения, определённый по выбранному клиенту.</summary>
    public enum ConnectionMode
    {
        None,
        /// <summary>
        /// External is pinned to 1, which leaves None as 0, the value an uninitialised
        /// ConnectionMode field or variable holds.
        /// </summary>
        External = 1,
    }

    /// <summary>Политика доверия к подписи манифеста.</summary>
    public enum ManifestTrustMode
    {
        Strict,
        NoKey,
        DevUnsigned,
    }

    /// <summary>Состояние проверки файла.</summary>
    public enum FileState
    {
        /// <summary>
        /// Ok is the first member and therefore 0, so a default FileState reads as Ok rather than
        /// as a failure.
        /// </summary>
        Ok,
        Missing,
        SizeMismatch,
        HashMismatch,
        ProtectedDiffers,
    }

    public enum LaunchMode
    {
        Auto,
        Direct,
        External,
    }

    public enum LaunchSource
    {
        Direct,
        UserExternal,
        ManifestExternal,
        Unconfigured,
    }

    public enum LaunchStatus
    {
        /// <summary>
        /// Started is the only member that names a successful launch; the other members each name a
        /// different reason the launch did not proceed.
        /// </summary>
        Started,
        AlreadyRunning,
        ExecutableMissing,
        PortalWriteFailed,
        ConnectionFailed,
        Failed,
    }

    /// <summary>
    /// Token handling is explicit here: LoginAsync and RefreshAsync return a TokenPair,
    /// RefreshAsync and LogoutAsync take the refresh token, and GetMeAsync takes the access token.
    /// </summary>
    public interface IPortalApi
    {
        /// <summary>Публичный bootstrap.</summary>
        Task<Bootstrap> GetBootstrapAsync(string lang, CancellationToken ct = default);
        Task<TokenPair> LoginAsync(string email, string password, CancellationToken ct = default);
        Task<TokenPair> RefreshAsync(string refreshToken, CancellationToken ct = default);
        Task LogoutAsync(string refreshToken, CancellationToken ct = default);
        Task<Profile> GetMeAsync(string accessToken, string lang, CancellationToken ct = default);
        Task<ClientManifest> GetManifestAsync(CancellationToken ct = default);
    }

    /// <summary>
    /// Save takes a single string, so only the refresh token is persisted, never the access token.
    /// </summary>
    public interface ITokenStore
    {
        /// <summary>Refresh-токен или null, если не сохранён.</summary>
        string? Load();
        void Save(string refreshToken);
        void Clear();
    }

    /// <summary>
    /// Unlike IPortalApi, none of these members take a token, so tokens are obtained and renewed
    /// behind this interface.
    /// </summary>
    public interface IAuthService
    {
        AuthState State { get; }
        /// <summary>Текущий профиль; непустой только при SignedIn.</summary>
        Profile? Profile { get; }
        Task<Profile> LoginAsync(string email, string password, string lang, CancellationToken ct = default);
        /// <summary>Восстановить сессию из сохранённого refresh-токена; true, если сессия активна.</summary>
        Task<bool> TryResumeAsync(string lang, CancellationToken ct = default);
        /// <summary>Действующий access-токен для закрытых запросов (Bearer).</summary>
        Task<string> GetAccessTokenAsync(CancellationToken ct = default);
        Task LogoutAsync(CancellationToken ct = default);
    }

    public interface IRepairEngine
    {
        Task<VerifyReport> VerifyAsync(string clientRoot, ClientManifest manifest, IProgress<RepairProgress>? progress = null, CancellationToken ct = default);
        Task<RepairResult> RepairAsync(string clientRoot, ClientManifest manifest, VerifyReport report, IProgress<RepairProgress>? progress = null, CancellationToken ct = default);
    }

    /// <summary>
    /// CheckAsync, DownloadAsync and ApplyAndRestart share no parameters, so any link between a
    /// check, a download and an apply must be kept by the implementing object.
    /// </summary>
    public interface ISelfUpdater
    {
        string CurrentVersion { get; }
        bool IsInstalled { get; }
        Task<SelfUpdateInfo?> CheckAsync(string feedUrl, CancellationToken ct = default);
        Task DownloadAsync(IProgress<int>? percent = null, CancellationToken ct = default);
        void ApplyAndRestart();
    }

    public interface IProcessStarter
    {
        IRunningProcess Start(ProcessStartRequest request);
    }

    /// <summary>
    /// A started process is IDisposable, so whoever calls IProcessStarter.Start owns the returned
    /// handle and must dispose it.
    /// </summary>
    public interface IRunningProcess : IDisposable
    {
        int Id { get; }
        bool HasExited { get; }
        event EventHandler Exited;
    }

    public interface IProcessLister
    {
        IReadOnlyList<RunningProcessInfo> List();
    }

    public interface IConnectionProvider
    {
        ConnectionMode Mode { get; }
        ConnectionPlan Prepare(ConnectionContext ctx);
    }

    public interface IGameLauncher
    {
        bool IsRunning { get; }
        event EventHandler Exited;
        Task<LaunchResult> LaunchAsync(
            ClientInstall install,
            string realmlistHost,
            LaunchSpec launch,
            IConnectionProvider connection,
            string? externalPatcherPath = null,
            CancellationToken ct = default);
    }

    public interface IClientDiscovery
    {
        IReadOnlyList<string> AutoDetect(string? rememberedPath = null);
        ClientInstall Inspect(string path, LaunchSpec? launch = null);
    }

    public interface IFreeSpaceProbe
    {
        /// <summary>
        /// The result is nullable, so callers must handle null as well as a byte count.
        /// </summary>
        long? AvailableBytes(string path);
    }

    public interface IFileInUseProbe
    {
        /// <summary>
        /// Three-valued result: callers must handle null as a third case alongside true and false.
        /// </summary>
        bool? IsInUse(string path);
    }
}
