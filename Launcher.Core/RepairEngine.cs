using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Launcher.Core;

/// <summary>
/// Verifies and repairs the local client tree against a validated manifest.
/// Atomicity comes from a transaction journal: every original file is moved
/// aside before its replacement is moved in, so a crash or power loss at any
/// point is rolled back by the next start, never left half-applied.
/// </summary>
public sealed partial class RepairEngine : IRepairEngine
{
    /// <summary>Launcher-owned folder inside the client root (never part of a manifest).</summary>
    public const string StagingDirName = ".launcher-staging";

    /// <summary>Completed downloads waiting for the next repair attempt.</summary>
    public const string PartialDirName = "partial";

    internal const string JournalName = "journal.json";
    private const int BufferSize = 1024 * 1024;

    private readonly HttpClient _http;
    private readonly RepairEngineOptions _options;
    private readonly IProcessLister _processes;
    private readonly IFreeSpaceProbe _freeSpace;
    private readonly IFileInUseProbe _fileInUse;

    /// <summary>
    /// Test hook: invoked before each file swap with ("swap", index).
    /// Production code never sets it.
    /// </summary>
    internal Action<string, int>? FaultHook { get; set; }

    public RepairEngine(HttpClient http) : this(http, new RepairEngineOptions()) { }

    public RepairEngine(HttpClient http, RepairEngineOptions options)
    {
        _http = http ?? throw new ArgumentNullException(nameof(http));
        _options = options ?? new RepairEngineOptions();
        _processes = _options.Processes ?? new SystemProcessLister();
        _freeSpace = _options.FreeSpace ?? new DriveFreeSpaceProbe();
        _fileInUse = _options.FileInUse ?? new ExclusiveWriteProbe();
    }

    public async Task<VerifyReport> VerifyAsync(
        string clientRoot,
        ClientManifest manifest,
        IProgress<RepairProgress>? progress = null,
        CancellationToken ct = default)
    {
        var root = NormalizeRoot(clientRoot);
        manifest = ManifestValidator.Normalize(manifest);
        var manifestError = Validate(manifest);
        if (manifestError is not null)
            throw new PortalApiException("bad_manifest", 0, manifestError, null, null);

        var running = RunningGame(root, manifest);
        if (running is not null)
            throw new RepairRefusedException(RepairOutcome.GameRunning, running);

        // Finish a rollback another instance may have been in the middle of, so
        // the verification below does not report files that are about to be put
        // back.
        try
        {
            // Any failure here is swallowed, unlike in RepairAsync, because verifying only reads.
            // A rollback that is still pending shows up as differing files.
            RecoverInterrupted(root);
        }
        catch
        {
            // The final check below reports whatever is actually wrong.
        }

        var totalBytes = manifest.Files.Sum(f => f.Size);
        var doneBytes = 0L;
        var checks = new List<FileCheck>(manifest.Files.Count);
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var path = ClientLocator.ResolveInside(root, file.Path);
            var state = FileState.Ok;
            if (!File.Exists(path))
            {
                state = FileState.Missing;
            }
            else if (new FileInfo(path).Length != file.Size)
            {
                state = FileState.SizeMismatch;
            }
            else
            {
                // The running total is copied into a local, so the callback reports this file's
                // offset from a fixed base even though doneBytes moves on afterwards.
                var base0 = doneBytes;
                var hash = await HashFileAsync(path, n =>
                    progress?.Report(new RepairProgress("verify", file.Path, base0 + n, totalBytes)),
                    ct).ConfigureAwait(false);
                if (!hash.Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    state = FileState.HashMismatch;
            }

            // Only a file that differs is marked protected. An intact protected file stays Ok.
            if (state != FileState.Ok && ManifestValidator.IsProtected(file, manifest.ProtectedPaths))
                state = FileState.ProtectedDiffers;

            checks.Add(new FileCheck(file, state));
            // The full size is added even for missing or wrong-sized files that were never hashed,
            // so the last report always reaches totalBytes.
            doneBytes += file.Size;
            progress?.Report(new RepairProgress("verify", file.Path, doneBytes, totalBytes));
        }

        return new VerifyReport(checks);
    }

    public async Task<RepairResult> RepairAsync(
        string clientRoot,
        ClientManifest manifest,
        VerifyReport report,
        IProgress<RepairProgress>? progress = null,
        CancellationToken ct = default)
    {
        // From here on, every failure is returned as a result instead of thrown. VerifyAsync
        // throws for the same conditions.
        string root;
        try
        {
            root = NormalizeRoot(clientRoot);
        }
        catch (Exception ex)
        {
            return new RepairResult(RepairOutcome.Failed, Array.Empty<string>(), ex.Message);
        }

        manifest = ManifestValidator.Normalize(manifest);
        if (Validate(manifest) is { } manifestError)
            return new RepairResult(RepairOutcome.Failed, Array.Empty<string>(), "bad manifest: " + manifestError);

        if (RunningGame(root, manifest) is { } running)
            return new RepairResult(RepairOutcome.GameRunning, Array.Empty<string>(), running);

        try
        {
            // Unlike VerifyAsync, a failed recovery stops the repair. Swapping on top of an
            // unfinished transaction could overwrite the backups it still needs.
            RecoverInterrupted(root);
        }
        catch (Exception ex)
        {
            return new RepairResult(RepairOutcome.Failed, Array.Empty<string>(),
                "an interrupted earlier repair could not be rolled back: " + ex.Message);
        }

        // Work off the current manifest (the report may be one click old): only
        // files that really differ, and never a protected one.
        var byPath = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<ManifestFile>();
        foreach (var check in report.ToRepair)
        {
            // Report entries that are no longer in the manifest are dropped. Duplicates are
            // dropped too, since two entries for one path would swap the same destination twice.
            if (!byPath.TryGetValue(check.File.Path, out var file)) continue;
            if (!seen.Add(file.Path)) continue;
            if (ManifestValidator.IsProtected(file, manifest.ProtectedPaths)) continue;
            items.Add(file);
        }

        if (items.Count == 0)
            return new RepairResult(RepairOutcome.NothingToDo, Array.Empty<string>());

        // The partials folder sits outside the transaction folder, so downloads survive a rollback
        // and can be resumed by the next attempt.
        var partialDir = Path.Combine(root, StagingDirName, PartialDirName);
        if (SpaceShortfall(root, partialDir, items) is { } shortfall)
            return new RepairResult(RepairOutcome.InsufficientSpace, Array.Empty<string>(),
                $"not enough free space: {shortfall.needed} bytes needed, {shortfall.available} available",
                shortfall.needed, shortfall.available);

        // The folder name is 14 timestamp digits, "-" and 8 hex characters of a new GUID. Runs
        // never share a journal or a backup folder.
        var txDir = Path.Combine(root, StagingDirName,
            DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N")[..8]);
        var newDir = Path.Combine(txDir, "new");

        var entries = new List<JournalEntry>();
        var staged = new List<(string StagedPath, string PartialSource)>();
        var swapStarted = false;
        try
        {
            Directory.CreateDirectory(newDir);
            Directory.CreateDirectory(partialDir);

            // --- Download & verify every file into the partials folder ----
            var totalBytes = items.Sum(f => f.Size);
            var doneBytes = 0L;
            // The verified partial of every item, in item order. Identical files
            // (and one already in place under another name) share one partial.
            var downloaded = new string[items.Count];
            for (var i = 0; i < items.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var baseline = doneBytes;
                downloaded[i] = await DownloadAsync(items[i], manifest.Mirrors, partialDir,
                    n => progress?.Report(new RepairProgress("download", items[i].Path, baseline + n, totalBytes)), ct)
                    .ConfigureAwait(false);
                doneBytes += items[i].Size;
                progress?.Report(new RepairProgress("download", items[i].Path, doneBytes, totalBytes));
            }

            // Nothing has been modified yet, so a cancel right before the swap
            // removes the staging folder and leaves the client exactly as it was.
            ct.ThrowIfCancellationRequested();

            // --- Put every replacement beside its final destination -------
            // A partial that is already staged is copied rather than moved, so
            // the next damaged file still finds it in the partials folder.
            var staging = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < items.Count; i++)
            {
                // Staged files are named by item index. The journal index and the backup name use
                // the same number, which is how Rollback pairs them.
                var stagedPath = Path.Combine(newDir, i.ToString());
                // The dictionary is keyed by partial path. The first item moves the partial, and
                // later items with the same content copy from that staged file.
                if (staging.TryGetValue(downloaded[i], out var earlierStaged))
                {
                    File.Copy(earlierStaged, stagedPath);
                }
                else
                {
                    File.Move(downloaded[i], stagedPath);
                    staging[downloaded[i]] = stagedPath;
                    // Only moved partials are recorded, because only those must go back to the
                    // partials folder if the run stops before the swap.
                    staged.Add((stagedPath, downloaded[i]));
                }
            }

            // --- Journal the intent before the first destructive step -----
            for (var i = 0; i < items.Count; i++)
            {
                var destPath = ClientLocator.ResolveInside(root, items[i].Path);
                // HadOriginal is taken before any swap. Rollback relies on it to delete files that
                // the swap created rather than replaced.
                entries.Add(new JournalEntry(items[i].Path, i, File.Exists(destPath)));
            }

            // Last moment to stop without touching the client: once the journal
            // is written, any failure or cancel rolls the swap back from it.
            ct.ThrowIfCancellationRequested();
            WriteJournal(txDir, entries);
            // Set only after the journal is on disk. If WriteJournal throws, the catch returns the
            // partials instead of rolling back.
            swapStarted = true;

            // --- Swap: original (if any) to backup, replacement in place ---
            // A cancel or error here rolls back every file swapped so far.
            var backupDir = Path.Combine(txDir, "backup");
            Directory.CreateDirectory(backupDir);
            for (var i = 0; i < entries.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                // The hook runs before this file moves, so a fault at index i leaves exactly i
                // files swapped.
                FaultHook?.Invoke("swap", i);

                var entry = entries[i];
                var destPath = ClientLocator.ResolveInside(root, entry.Path);
                // A file that is new to the client may need its parent folders created.
                Directory.CreateDirectory(Path.GetDirectoryName(destPath)!);
                if (entry.HadOriginal)
                    File.Move(destPath, Path.Combine(backupDir, i.ToString()));
                File.Move(Path.Combine(newDir, i.ToString()), destPath);
                progress?.Report(new RepairProgress("apply", entry.Path, i + 1, entries.Count));
            }

            // --- Commit: the journal disappears, the backups go ------------
            File.Delete(Path.Combine(txDir, JournalName));
            TryDeleteDir(txDir);
            // After success every partial has been consumed, so the folder is removed whole. After
            // a failure it is removed only if empty.
            TryDeleteDir(partialDir);
            TryDeleteEmptyStagingBase(root);

            return new RepairResult(RepairOutcome.Repaired, items.Select(f => f.Path).ToList());
        }
        catch (Exception ex)
        {
            var message = ex is OperationCanceledException ? "cancelled" : ex.Message;
            try
            {
                if (swapStarted) Rollback(root, txDir, entries);
                else ReturnToPartials(staged);
                TryDeleteDir(txDir);
                TryDeleteEmptyDir(partialDir);
                TryDeleteEmptyStagingBase(root);
            }
            catch (Exception rollbackEx)
            {
                // The journal is still present here, so RecoverInterrupted retries the rollback at
                // the next start.
                return new RepairResult(RepairOutcome.Failed, Array.Empty<string>(),
                    message + "; the rollback did not complete (it is retried on the next start): " +
                    rollbackEx.Message);
            }

            return new RepairResult(RepairOutcome.RolledBack, Array.Empty<string>(), message);
        }
    }

    /// <summary>
    /// Finishes whatever an interrupted run left behind. Called at the start of
    /// every repair and every verification; harmless and fast when there is
    /// nothing to do.
    /// </summary>
    public bool RecoverInterrupted(string clientRoot)
    {
        var root = NormalizeRoot(clientRoot);
        var staging = Path.Combine(root, StagingDirName);
        if (!Directory.Exists(staging)) return false;

        var recovered = false;
        foreach (var dir in Directory.EnumerateDirectories(staging).ToList())
        {
            // The partials folder holds resumable downloads, not a transaction.
            if (Path.GetFileName(dir).Equals(PartialDirName, StringComparison.OrdinalIgnoreCase)) continue;

            var journalPath = Path.Combine(dir, JournalName);
            if (File.Exists(journalPath))
            {
                var entries = ReadJournal(journalPath);
                // A journal that does not parse and no backups means no original has been moved,
                // so the folder is deleted below.
                if (entries is null)
                {
                    // The journal itself was torn. If backups exist the client
                    // may already be half-swapped, so keep the folder for the
                    // next attempt instead of discarding the evidence.
                    if (HasFiles(Path.Combine(dir, "backup")))
                        continue;
                }
                else
                {
                    Rollback(root, dir, entries);
                    recovered = true;
                }
            }

            // No journal: the transaction had not started swapping yet, so the
            // client tree is still whole.
            TryDeleteDir(dir);
        }

        TryDeleteEmptyStagingBase(root);
        return recovered;
    }

    private string? Validate(ClientManifest m)
    {
        var error = ManifestValidator.Validate(m, _options.AllowInsecureSources);
        if (error is not null) return error;

        // The staging folder is launcher-owned and must never be overwritten,
        // deleted, or listed as protected by a manifest.
        foreach (var file in m.Files)
        {
            // Only the first segment is compared, so a nested folder with the same name elsewhere
            // is allowed.
            if (file.Path.Split('/')[0].Equals(StagingDirName, StringComparison.OrdinalIgnoreCase))
                return "a manifest path points into the launcher's staging folder: " + file.Path;
        }

        return null;
    }

    private static string NormalizeRoot(string clientRoot)
    {
        if (string.IsNullOrWhiteSpace(clientRoot))
            throw new ArgumentException("the client root is empty", nameof(clientRoot));
        // For example "C:\Games\Client\" and "C:\Games\Client" both become "C:\Games\Client". A
        // relative root is resolved against the current directory.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientRoot));
    }

    /// <summary>Puts every original back and deletes the transaction's leavings.</summary>
    private static void Rollback(string root, string txDir, IReadOnlyList<JournalEntry> entries)
    {
        var backupDir = Path.Combine(txDir, "backup");

        // Reverse order: undo the swap from the last file back to the first.
        for (var i = entries.Count - 1; i >= 0; i--)
        {
            var entry = entries[i];
            var destPath = ClientLocator.ResolveInside(root, entry.Path);
            // Entries read from disk may be malformed. One that does not resolve inside the root,
            // or has a negative index, is skipped.
            if (destPath is null || entry.Index < 0) continue;

            var backupPath = Path.Combine(backupDir, entry.Index.ToString());
            // A backup means the original was moved, so the replacement in its place is deleted
            // first. If the entry had an original but no backup, the original was never moved and
            // is left as it is.
            if (File.Exists(backupPath))
            {
                DeleteFile(destPath);
                File.Move(backupPath, destPath);
            }
            else if (!entry.HadOriginal)
            {
                DeleteFile(destPath); // newly created by the swap
            }
        }

        var journalPath = Path.Combine(txDir, JournalName);
        // The journal goes last, so a crash mid-rollback repeats it at the next start. Repeating
        // is harmless: restored backups are gone, and deleting an absent file does nothing.
        if (File.Exists(journalPath)) File.Delete(journalPath);
    }

    /// <summary>
    /// Returns why the game counts as running, or null. A process whose program
    /// path lies inside the client folder refuses outright. A process that only
    /// matches a client program by name refuses while a client EXE is in use
    /// or when that cannot be checked.
    /// </summary>
    private string? RunningGame(string root, ClientManifest manifest)
    {
        try
        {
            // Only an explicit true refuses. A null callback, false, or an exception falls through
            // to the process scan.
            if (_options.IsGameRunning?.Invoke() == true) return "the game is running";
        }
        catch
        {
            // A broken callback does not disable the process scan.
        }

        // Process names are compared with a trailing ".exe" removed; any other
        // dot stays part of the name.
        static string Normalize(string? fileName)
        {
            var name = fileName ?? "";
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            return name;
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFileNameWithoutExtension(ClientLocator.ClientExe),
        };
        if (manifest.Launch?.Executable is { Length: > 0 } exe)
            names.Add(Path.GetFileNameWithoutExtension(exe.Replace('/', Path.DirectorySeparatorChar)));

        IReadOnlyList<RunningProcessInfo> all;
        try
        {
            all = _processes.List();
        }
        catch
        {
            // A broken probe must never make repair look permanently stuck.
            return null;
        }

        var selfId = Environment.ProcessId;
        RunningProcessInfo? anonymousNameMatch = null;

        foreach (var p in all)
        {
            // The launcher's own process is skipped, since it may live inside the client folder.
            if (p is null || p.Id == selfId) continue;

            if (!string.IsNullOrEmpty(p.Path))
            {
                try
                {
                    if (ClientLocator.IsInside(root, p.Path))
                        return $"a program from the client folder is running ({Path.GetFileName(p.Path)}, process {p.Id})";
                }
                catch
                {
                    // Weird path from the OS: it proves nothing.
                }
                // A process with a known path outside the client folder is not checked by name.
                continue;
            }

            var fileName = Normalize(p.Name);
            // Only the first name match is kept. It is used for the process id in the message.
            if (names.Contains(fileName) && anonymousNameMatch is null)
                anonymousNameMatch = p;
        }

        // Without a name match there is nothing left pointing at the game.
        if (anonymousNameMatch is null) return null;

        // A name alone may belong to an unrelated process: refuse only while a
        // client EXE is in use, or when that cannot be checked.
        foreach (var candidate in ClientExeCandidates(root, manifest))
        {
            bool? inUse;
            try
            {
                inUse = _fileInUse.IsInUse(candidate);
            }
            catch
            {
                inUse = null;
            }

            // Unknown (null) counts as in use. The repair goes ahead only if every candidate
            // reports false.
            if (inUse != false)
                return $"the game may be running ({Path.GetFileName(candidate)} of the client folder is in use; process {anonymousNameMatch.Id})";
        }

        return null;
    }

    /// <summary>Client-tree executables a running game holds (deterministic, de-duplicated).</summary>
    private static IEnumerable<string> ClientExeCandidates(string root, ClientManifest manifest)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var paths = new List<string?>
        {
            ClientLocator.ResolveInside(root, manifest.Launch?.Executable),
            Path.Combine(root, ClientLocator.RetailDir, ClientLocator.ClientExe),
            Path.Combine(root, ClientLocator.ClientExe),
        };
        foreach (var p in paths)
        {
            // Candidates are compared by full path, so a launch executable that is "Wow.exe" at
            // the root is probed once. An unresolvable launch path is skipped.
            if (p is not null && seen.Add(Path.GetFullPath(p)))
                yield return p;
        }
    }

    /// <summary>
    /// Worst-case estimate: every item fully downloaded on its own, the old copy
    /// still on disk during the swap, plus a safety margin. When the free space
    /// cannot be known the repair goes ahead.
    /// </summary>
    private (long needed, long available)? SpaceShortfall(
        string root, string partialDir, IReadOnlyList<ManifestFile> items)
    {
        long download = 0, old = 0;
        foreach (var f in items)
        {
            var have = Length(PartialPath(partialDir, f));
            // Bytes already in a partial are counted as done. For example, a 100-byte file with 40
            // bytes present needs 60 more. A partial longer than the file counts the full size.
            download += have > 0 && have <= f.Size ? f.Size - have : f.Size;

            var destPath = ClientLocator.ResolveInside(root, f.Path);
            // The old copy stays in backup until commit, so its size is needed on top of the
            // download.
            if (destPath is not null) old += Length(destPath);
        }

        // A negative margin counts as zero.
        var needed = download + old + Math.Max(0, _options.SafetyMarginBytes);
        long? available;
        try
        {
            available = _freeSpace.AvailableBytes(root);
        }
        catch
        {
            available = null;
        }

        // When free space cannot be read, no shortfall is reported and the repair proceeds.
        if (available is { } free && free < needed)
            return (needed, free);
        return null;
    }

    /// <summary>
    /// Partials are named by lower-case hash and size. Files with identical content share one
    /// partial, and a content change in the manifest gets a new name.
    /// </summary>
    internal static string PartialPath(string partialDir, ManifestFile f) =>
        Path.Combine(partialDir, f.Sha256.ToLowerInvariant() + "-" + f.Size + ".partial");

    /// <summary>
    /// Returns a verified partial for <paramref name="f"/>. A full file that
    /// fails verification is thrown away and fetched once more before the next
    /// source is tried; ranges keep the download resumable across attempts.
    /// </summary>
    private async Task<string> DownloadAsync(
        ManifestFile f,
        IReadOnlyList<string> mirrors,
        string partialDir,
        Action<long> onBytes,
        CancellationToken ct)
    {
        var partialPath = PartialPath(partialDir, f);
        var existing = Length(partialPath);
        if (existing > f.Size)
        {
            // A partial longer than the file cannot be a prefix of it.
            DeleteFile(partialPath);
        }
        else if (existing == f.Size && File.Exists(partialPath))
        {
            var hash = await HashFileAsync(partialPath, onBytes, ct).ConfigureAwait(false);
            if (hash.Equals(f.Sha256, StringComparison.OrdinalIgnoreCase)) return partialPath;
            DeleteFile(partialPath); // kept name, but the bytes are wrong
        }

        string? lastError = null;
        // The flag is shared by all sources, so a file gets only one repeated full transfer in
        // total.
        var fullRetryUsed = false;
        foreach (var url in CandidateUrls(f, mirrors))
        {
            if (!ManifestValidator.IsAllowedUrl(url, _options.AllowInsecureSources))
            {
                lastError = "not an https URL";
                continue;
            }

            Step step;
            while (true)
            {
                string? error;
                (step, error) = await FetchAsync(url, f, partialPath, onBytes, ct).ConfigureAwait(false);
                if (step == Step.Done) return partialPath;

                lastError = error;
                if (step != Step.RetryFull || fullRetryUsed) break;

                // The full transfer came back corrupt: fetch it once more from
                // the same source (a mirror may have served damaged bytes)
                // before moving on.
                fullRetryUsed = true;
                DeleteFile(partialPath);
            }

            // A corrupt full transfer is deleted so the next source starts from zero. Any other
            // failure keeps the partial.
            if (step == Step.RetryFull) DeleteFile(partialPath);
        }

        throw new IOException("could not download " + f.Path + ": " + (lastError ?? "no source"));
    }

    /// <summary>A file's own url is its only source; otherwise each mirror in order (percent-encoded relative path).</summary>
    internal static IEnumerable<string> CandidateUrls(ManifestFile f, IReadOnlyList<string> mirrors)
    {
        // A file's own URL replaces the mirrors entirely.
        if (!string.IsNullOrWhiteSpace(f.Url))
        {
            yield return f.Url;
            yield break;
        }

        // Each segment is escaped on its own so the slashes survive. For example, "Data/My
        // File.dat" becomes "Data/My%20File.dat".
        var encoded = string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
        foreach (var mirror in mirrors)
            yield return mirror.TrimEnd('/') + "/" + encoded;
    }

    private static async Task<string> HashFileAsync(string path, Action<long> onBytes, CancellationToken ct)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // ReadWrite + Delete sharing: the file is in use by the client, and
        // verification must not block the game from holding it open.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete, BufferSize, useAsync: true);
        var buffer = new byte[BufferSize];
        long total = 0;
        int read;
        while ((read = await fs.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
        {
            hash.AppendData(buffer, 0, read);
            total += read;
            // The callback gets the running total for this file, not the size of each chunk.
            onBytes(total);
        }

        // The hash is lower-case hex. All comparisons ignore case anyway.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    private static void WriteJournal(string txDir, IReadOnlyList<JournalEntry> entries)
    {
        var path = Path.Combine(txDir, JournalName);
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Journal(1, entries)));
            fs.Write(bytes);
            // The bytes are flushed to disk before the rename, so a crash leaves either no journal
            // or a complete one, never a torn file under the final name.
            fs.Flush(flushToDisk: true);
        }

        File.Move(tmp, path, overwrite: true);
    }

    private static IReadOnlyList<JournalEntry>? ReadJournal(string path)
    {
        try
        {
            var journal = JsonSerializer.Deserialize<Journal>(File.ReadAllText(path));
            // A journal with missing entries or a null path is treated as torn.
            if (journal?.Entries is null || journal.Entries.Any(e => e is null || e.Path is null))
                return null;
            return journal.Entries;
        }
        catch
        {
            return null;
        }
    }

    private static void DeleteFile(string path)
    {
        if (!File.Exists(path)) return;
        // Deleting a read-only file throws on Windows, so the attribute is cleared first.
        File.SetAttributes(path, FileAttributes.Normal);
        File.Delete(path);
    }

    private static long Length(string path)
    {
        // Returns 0 both for a missing file and for a file that cannot be read.
        try { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        catch { return 0; }
    }

    private static void TryDeleteFile(string path)
    {
        try { DeleteFile(path); } catch { }
    }

    private static void ReturnToPartials(IEnumerable<(string StagedPath, string PartialSource)> staged)
    {
        foreach (var (stagedPath, partialSource) in staged)
        {
            try
            {
                // A partial that already exists again is not overwritten. The staged copy is swept
                // with the folder.
                if (File.Exists(stagedPath) && !File.Exists(partialSource))
                    File.Move(stagedPath, partialSource);
            }
            catch
            {
                // The staging folder is swept below either way.
            }
        }
    }

    private static void TryDeleteEmptyDir(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }
        catch { }
    }

    private static bool HasFiles(string dir)
    {
        try
        {
            return Directory.Exists(dir) && Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Any();
        }
        catch
        {
            // Returns true when the folder cannot be read, so a torn journal's folder is kept
            // rather than deleted.
            return true; // cannot prove it is empty
        }
    }

    private static void TryDeleteDir(string dir)
    {
        try
        {
            if (!Directory.Exists(dir)) return;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                File.SetAttributes(file, FileAttributes.Normal);
            Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    private static void TryDeleteEmptyStagingBase(string root)
    {
        try
        {
            var staging = Path.Combine(root, StagingDirName);
            if (Directory.Exists(staging) && !Directory.EnumerateFileSystemEntries(staging).Any())
                Directory.Delete(staging);
        }
        catch { }
    }

    /// <summary>
    /// These JSON names are the on-disk format. Renaming them makes journals left by a crashed run
    /// unreadable, and those runs are never rolled back.
    /// </summary>
    internal sealed record JournalEntry(
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("index")] int Index,
        [property: JsonPropertyName("had_original")] bool HadOriginal);

    private sealed record Journal(
        [property: JsonPropertyName("version")] int Version,
        [property: JsonPropertyName("entries")] IReadOnlyList<JournalEntry> Entries);

    private enum Step { Done, NextSource, RetryFull }
}
