/*
 * Drives RepairEngine through verify and repair of a small client tree made by TestClient, against
 * the fake portal reached through HttpClient. Each test builds the tree, a manifest from the
 * shared Server files and an engine. It runs VerifyAsync and hands that report to RepairAsync. The
 * Mirrors handler injects a fault per host and logs the Range start of every file request, so a
 * test can tell a resumed download from a full one. Snapshot compares the tree before and after,
 * leaving out the engine's staging folder.
 */
using System.Net;
using System.Text.Json.Nodes;
using Launcher.Core;

namespace Launcher.Tests;

/// <summary>C5: verify the client against the manifest and repair what differs.</summary>
public class RepairTests
{
    private const string Common = "_retail_/Data/common.dat";
    private const string Patch = "_retail_/Data/patch.dat";
    private const string Config = "_retail_/WTF/Config.wtf";
    /// <summary>
    /// Mirror hosts that Mirrors faults by host name; both reach the same fake portal files.
    /// </summary>
    private const string Bad = "https://bad.test/files/";
    private const string Other = "https://other.test/files/";

    /// <summary>
    /// Shared by all tests and only read; the protected-file test copies it before adding
    /// Config.wtf.
    /// </summary>
    private static readonly Dictionary<string, byte[]> Server = TestClient.ServerFiles();

    [Fact]
    public async Task C5_verify_then_repair_resumes_an_interrupted_download()
    {
        using var dir = new TempDir();
        var root = TestClient.Create(dir);
        // A zeroed file of the right length has the right size but the wrong hash, so it reports
        // HashMismatch rather than Missing.
        dir.Write("Game/" + Common, new byte[Server[Common].Length]);
        File.Delete(dir["Game/" + Patch]);
        var manifest = ManifestFor(FakePortal.Mirror);
        // Files[0] is common.dat because the manifest lists files in ServerFiles order, so its
        // first 1000 correct bytes stand as an interrupted download.
        WritePartial(root, manifest, Server[Common][..1000]);
        var http = new Mirrors();
        var engine = new RepairEngine(new HttpClient(http));

        var report = await engine.VerifyAsync(root, manifest);
        var result = await engine.RepairAsync(root, manifest, report);

        Assert.Equal([FileState.HashMismatch, FileState.Missing], report.Files.Select(f => f.State));
        Assert.Equal(RepairOutcome.Repaired, result.Outcome);
        Assert.Equal([Common, Patch], result.Replaced);
        Assert.Equal(Server[Common], File.ReadAllBytes(dir["Game/" + Common]));
        Assert.Equal(Server[Patch], File.ReadAllBytes(dir["Game/" + Patch]));
        // common.dat resumes from the 1000 bytes already held, while patch.dat has no partial and
        // is fetched with no Range header.
        Assert.Equal([1000L], http.RangesFor(Common));
        Assert.Equal([(long?)null], http.RangesFor(Patch));
        // A successful repair leaves no staging folder behind.
        Assert.False(Directory.Exists(Path.Combine(root, RepairEngine.StagingDirName)));
    }

    [Fact]
    public async Task C5_a_whole_file_answer_starts_the_partial_over_and_a_file_mirror_resumes_it()
    {
        using var dir = new TempDir();
        var root = TestClient.Create(dir, "Whole");
        dir.Write("Whole/" + Common, "old common");
        var manifest = ManifestFor(Bad);
        WritePartial(root, manifest, new byte[1000]);
        // Fault.Whole strips the Range header, so the portal answers 200 with the entire 3000-byte
        // file while the partial holds 1000 zero bytes.
        var http = new Mirrors { Faults = { ["bad.test"] = Fault.Whole } };
        var engine = new RepairEngine(new HttpClient(http));
        var result = await engine.RepairAsync(root, manifest, await engine.VerifyAsync(root, manifest));
        Assert.Equal(RepairOutcome.Repaired, result.Outcome);
        // The log records the Range before the fault strips it, so 1000 is what the engine asked
        // for. The correct file shows the whole answer was used and was not appended to the zero
        // partial.
        Assert.Equal([1000L], http.RangesFor(Common));
        Assert.Equal(Server[Common], File.ReadAllBytes(Path.Combine(root, Common)));

        // The local mirror's first bytes are wrong, so only a read from the partial's length repairs.
        root = TestClient.Create(dir, "Local");
        dir.Write("Local/" + Common, "old common");
        WritePartial(root, manifest, Server[Common][..1000]);
        // The mirror's copy has zeros in its first 1000 bytes and the real rest, while the partial
        // holds the real first 1000 bytes.
        dir.Write("mirror/" + Common, [.. new byte[1000], .. Server[Common][1000..]]);
        // A record copy of the manifest whose only mirror is a file URI of the mirror folder.
        manifest = manifest with { Mirrors = [new Uri(dir["mirror"] + "/").AbsoluteUri] };
        engine = new RepairEngine(new HttpClient(http), new RepairEngineOptions { AllowInsecureSources = true });
        result = await engine.RepairAsync(root, manifest, await engine.VerifyAsync(root, manifest));
        Assert.Equal(RepairOutcome.Repaired, result.Outcome);
        Assert.Equal(Server[Common], File.ReadAllBytes(Path.Combine(root, Common)));
    }

    [Fact]
    public async Task C5_download_retries_a_corrupt_source_moves_past_failing_mirrors_and_rolls_back_when_none_serve()
    {
        // A mirror that serves corrupt bytes gets one more full transfer, then the next mirror serves.
        using var dir = new TempDir();
        // bad.test inverts every byte of its answer, so the length is right and the hash is not.
        var corrupt = await RepairPatch(dir, "Corrupt", Fault.Corrupt, Fault.None);
        Assert.Equal(RepairOutcome.Repaired, corrupt.Result.Outcome);
        // Two requests, both without a Range: the corrupt bytes are not kept as a partial, so the
        // retry starts from zero before other.test serves.
        Assert.Equal([null, null], corrupt.Http.RangesFor(Patch, "bad.test"));
        Assert.Single(corrupt.Http.RangesFor(Patch, "other.test"));
        Assert.Equal(Server[Patch], File.ReadAllBytes(Path.Combine(corrupt.Root, Patch)));

        // An HTTP error moves on to the next mirror at once.
        var error = await RepairPatch(dir, "Error", Fault.Error, Fault.None);
        Assert.Equal(RepairOutcome.Repaired, error.Result.Outcome);
        // A 500 from bad.test gets no second request on that host.
        Assert.Single(error.Http.RangesFor(Patch, "bad.test"));
        Assert.Equal(Server[Patch], File.ReadAllBytes(Path.Combine(error.Root, Patch)));

        // A short transfer is kept and resumed from the next mirror; when that fails too, nothing changes.
        var none = await RepairPatch(dir, "None", Fault.Short, Fault.Error);
        // bad.test returns the first 6 of patch.dat's 13 bytes and other.test answers 500, so no
        // source completes the file.
        Assert.Equal(RepairOutcome.RolledBack, none.Result.Outcome);
        Assert.Empty(none.Result.Replaced);
        // The tree equals the snapshot taken after patch.dat was deleted, so the rollback adds
        // nothing.
        Assert.Equal(none.Before, Snapshot(none.Root));
        // other.test was asked to resume from 13 / 2 = 6, the length of the kept short transfer.
        Assert.Equal([(long?)Server[Patch].Length / 2], none.Http.RangesFor(Patch, "other.test"));
        var partialDir = Path.Combine(none.Root, RepairEngine.StagingDirName, RepairEngine.PartialDirName);
        // The short transfer stays as the partial for Files[1], patch.dat, for a later resume.
        Assert.Equal(Server[Patch][..(Server[Patch].Length / 2)],
            File.ReadAllBytes(RepairEngine.PartialPath(partialDir, none.Manifest.Files[1])));
    }

    [Fact]
    public async Task C5_repair_never_replaces_a_protected_file_and_rolls_back_a_failed_or_interrupted_swap()
    {
        using var dir = new TempDir();
        var root = TestClient.Create(dir);
        // Config.wtf sits under the manifest's protected path _retail_/WTF/, and its local text
        // differs from the server's.
        var config = dir.Write("Game/" + Config, "SET portal \"mine\"\n");
        File.Delete(dir["Game/" + Patch]);
        var files = new Dictionary<string, byte[]>(Server) { [Config] = "SET portal \"server\"\n"u8.ToArray() };
        var manifest = ManifestValidator.Parse(TestClient.Manifest(files, FakePortal.Mirror).ToJsonString());
        var portal = new FakePortal();
        // The portal can serve the server's Config.wtf, so only its protection keeps it from being
        // replaced.
        portal.Files[Config] = files[Config];
        var engine = new RepairEngine(new HttpClient(portal));

        var report = await engine.VerifyAsync(root, manifest);
        Assert.Equal(FileState.ProtectedDiffers, report.Files.Single(f => f.File.Path == Config).State);
        // Even a report that lists it as damaged (one click old) does not get it replaced.
        var stale = new VerifyReport(report.Files
            .Select(f => f.State == FileState.ProtectedDiffers ? f with { State = FileState.HashMismatch } : f).ToList());
        // Given the edited report, RepairAsync still replaces only patch.dat and leaves the local
        // Config.wtf text unchanged.
        var result = await engine.RepairAsync(root, manifest, stale);
        Assert.Equal(RepairOutcome.Repaired, result.Outcome);
        Assert.Equal([Patch], result.Replaced);
        Assert.Equal("SET portal \"mine\"\n", File.ReadAllText(config));

        // A fault before the second swap puts the first file back as it was; a copy of the
        // tree taken at that moment, as a crash leaves it, is put back at the next verify.
        using var faulty = new TempDir();
        root = TestClient.Create(faulty);
        faulty.Write("Game/" + Common, "old common");
        faulty.Write("Game/" + Patch, "old patch");
        var before = Snapshot(root);
        var crashed = faulty["Crashed"];
        manifest = ManifestFor(FakePortal.Mirror);
        engine = new RepairEngine(new HttpClient(new FakePortal()))
        {
            // At the second swap, the hook copies every file under the root, staging folder
            // included, into the sibling Crashed folder, then throws as a failed disk would.
            FaultHook = (stage, i) =>
            {
                if (stage != "swap" || i != 1) return;
                foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                    faulty.Write(Path.Combine("Crashed", Path.GetRelativePath(root, file)), File.ReadAllBytes(file));
                throw new IOException("disk removed");
            },
        };
        result = await engine.RepairAsync(root, manifest, await engine.VerifyAsync(root, manifest));
        Assert.Equal(RepairOutcome.RolledBack, result.Outcome);
        // Rollback puts back the file already swapped, so the tree equals its state before the
        // repair.
        Assert.Equal(before, Snapshot(root));
        // The copy was taken between swaps and holds the first replaced file, so it differs from
        // before.
        Assert.NotEqual(before, Snapshot(crashed));
        // A fresh engine's VerifyAsync on the copied tree, staging folder included, brings it back
        // to the pre-repair state.
        await new RepairEngine(new HttpClient(new FakePortal())).VerifyAsync(crashed, manifest);
        Assert.Equal(before, Snapshot(crashed));
    }

    [Fact]
    public async Task C5_repair_refuses_while_the_game_runs_or_space_is_short()
    {
        using var dir = new TempDir();
        var root = TestClient.Create(dir);
        dir.Write("Game/" + Common, "old common");
        File.Delete(dir["Game/" + Patch]);
        var manifest = ManifestFor(FakePortal.Mirror);
        var before = Snapshot(root);
        var portal = new FakePortal();
        var report = await new RepairEngine(new HttpClient(portal)).VerifyAsync(root, manifest);

        var running = new RepairEngine(new HttpClient(portal), new RepairEngineOptions { IsGameRunning = () => true });
        // VerifyAsync throws when the game runs, while RepairAsync returns GameRunning as its
        // outcome.
        var refused = await Assert.ThrowsAsync<RepairRefusedException>(() => running.VerifyAsync(root, manifest));
        Assert.Equal(RepairOutcome.GameRunning, refused.Outcome);
        Assert.Equal(RepairOutcome.GameRunning, (await running.RepairAsync(root, manifest, report)).Outcome);
        // A process known only by the client's name refuses while the client exe is in use.
        RepairEngine ByName(bool inUse) => new(new HttpClient(portal), new RepairEngineOptions
        {
            Processes = new Listed(new RunningProcessInfo(4242, "Wow.exe", null)), FileInUse = new InUse(inUse),
        });
        // The process list holds one entry matched only by the name Wow.exe. The file-in-use probe
        // then decides: in use refuses the repair, and not in use lets verify finish without
        // throwing.
        Assert.Equal(RepairOutcome.GameRunning, (await ByName(true).RepairAsync(root, manifest, report)).Outcome);
        await ByName(false).VerifyAsync(root, manifest);

        // Needed: both downloads, the old copy kept until commit, and the margin.
        var needed = Server[Common].Length + Server[Patch].Length + "old common".Length + 100L;
        // Here 3000 + 13 + 10 + 100 = 3123 bytes are needed, and the probe reports 3122.
        var full = new RepairEngine(new HttpClient(portal),
            new RepairEngineOptions { SafetyMarginBytes = 100, FreeSpace = new FreeSpace(needed - 1) });
        var result = await full.RepairAsync(root, manifest, report);
        Assert.Equal(RepairOutcome.InsufficientSpace, result.Outcome);
        Assert.Equal(needed, result.RequiredBytes);
        Assert.Equal(needed - 1, result.AvailableBytes);

        // No file request reached the portal from any engine, verify included, and the tree is
        // unchanged.
        Assert.Equal(0, portal.Count("files/"));
        Assert.Equal(before, Snapshot(root));
    }

    /// <summary>
    /// Builds the manifest for the Server files, swaps in the given mirror URLs, then parses it
    /// through ManifestValidator.
    /// </summary>
    private static ClientManifest ManifestFor(params string[] mirrors)
    {
        var json = TestClient.Manifest(Server, FakePortal.Mirror);
        json["mirrors"] = new JsonArray(mirrors.Select(m => (JsonNode)m).ToArray());
        return ManifestValidator.Parse(json.ToJsonString());
    }

    /// <summary>A resumable download of the manifest's first file, as an interrupted run leaves it.</summary>
    private static void WritePartial(string root, ClientManifest manifest, byte[] bytes)
    {
        // Puts the bytes where PartialPath places the partial download of the manifest's first
        // file, common.dat.
        var partialDir = Path.Combine(root, RepairEngine.StagingDirName, RepairEngine.PartialDirName);
        Directory.CreateDirectory(partialDir);
        File.WriteAllBytes(RepairEngine.PartialPath(partialDir, manifest.Files[0]), bytes);
    }

    /// <summary>Repairs a client whose patch.dat is missing from mirrors bad.test and other.test.</summary>
    private static async Task<(RepairResult Result, Mirrors Http, string Root, ClientManifest Manifest, Dictionary<string, string> Before)>
        RepairPatch(TempDir dir, string folder, Fault bad, Fault other)
    {
        var root = TestClient.Create(dir, folder);
        // patch.dat is deleted before the snapshot, so Before records a tree that lacks it.
        File.Delete(Path.Combine(root, Patch));
        var before = Snapshot(root);
        var manifest = ManifestFor(Bad, Other);
        var http = new Mirrors { Faults = { ["bad.test"] = bad, ["other.test"] = other } };
        var engine = new RepairEngine(new HttpClient(http));
        var result = await engine.RepairAsync(root, manifest, await engine.VerifyAsync(root, manifest));
        return (result, http, root, manifest, before);
    }

    /// <summary>The client's files and their bytes, outside the launcher's staging folder.</summary>
    private static Dictionary<string, string> Snapshot(string root) => Directory
        .EnumerateFiles(root, "*", SearchOption.AllDirectories)
        .Where(p => !Path.GetRelativePath(root, p).StartsWith(RepairEngine.StagingDirName, StringComparison.Ordinal))
        .ToDictionary(p => Path.GetRelativePath(root, p), p => Convert.ToBase64String(File.ReadAllBytes(p)));

    /// <summary>Whole answers a range request with 200 and the whole file.</summary>
    private enum Fault { None, Corrupt, Error, Short, Whole }

    /// <summary>
    /// Reports the same free byte count for any path.
    /// </summary>
    private sealed class FreeSpace(long bytes) : IFreeSpaceProbe
    {
        public long? AvailableBytes(string path) => bytes;
    }

    private sealed class Listed(params RunningProcessInfo[] processes) : IProcessLister
    {
        public IReadOnlyList<RunningProcessInfo> List() => processes;
    }

    private sealed class InUse(bool inUse) : IFileInUseProbe
    {
        public bool? IsInUse(string path) => inUse;
    }

    /// <summary>The fake portal behind any host, with a fault per host, noting each file request's range.</summary>
    private sealed class Mirrors() : DelegatingHandler(new FakePortal())
    {
        /// <summary>
        /// Fault per host name; a host with no entry gets the default, Fault.None.
        /// </summary>
        public Dictionary<string, Fault> Faults { get; } = [];

        private readonly List<(string Host, string Path, long? From)> _log = [];

        /// <summary>
        /// Range starts in request order for requests whose path ends with the given path, from one
        /// host or from all; null means no Range header.
        /// </summary>
        public List<long?> RangesFor(string path, string? host = null)
        {
            lock (_log)
                return _log.Where(r => r.Path.EndsWith(path, StringComparison.Ordinal) && (host is null || r.Host == host))
                    .Select(r => r.From).ToList();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var uri = request.RequestUri!;
            // Logged under the list's lock before any fault changes the request, so the log shows
            // what the engine asked for.
            lock (_log) _log.Add((uri.Host, uri.AbsolutePath, request.Headers.Range?.Ranges.First().From));
            var fault = Faults.GetValueOrDefault(uri.Host);
            if (fault == Fault.Error)
                return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            // With no Range header, the portal answers 200 with the whole file.
            if (fault == Fault.Whole) request.Headers.Range = null;
            var response = await base.SendAsync(request, ct);
            if (fault is Fault.None or Fault.Whole) return response;
            var bytes = await response.Content.ReadAsByteArrayAsync(ct);
            // Corrupt keeps the length and flips every bit. Short keeps the first half, so 13
            // bytes become 6, under the portal's status code.
            response.Content = new ByteArrayContent(fault == Fault.Corrupt
                ? bytes.Select(b => (byte)~b).ToArray()
                : bytes[..(bytes.Length / 2)]);
            return response;
        }
    }
}
