/*
 * Checks the client updater against a temporary install folder and a fake HTTP handler.
 * `PlanAsync` compares the manifest with the files on disk and yields downloads, deletes and a
 * byte total. `ApplyAsync` then fetches each planned file from the server, verifies it and removes
 * leftovers. The resume test runs `ApplyAsync` twice on one plan, cancelling the first run, and
 * checks the second run's Range request.
 */
using System.Net;
using System.Net.Http;
using RalviVan.Core.Models;
using RalviVan.Core.Services;

namespace RalviVan.Core.Tests;

public sealed class ClientUpdaterTests : IDisposable
{
    /// <summary>
    /// Base URL passed to `ApplyAsync`; `Serve` ignores the host and matches only the path.
    /// </summary>
    private const string Server = "http://update.test";
    private readonly TempDir _root = new();

    public void Dispose() => _root.Dispose();

    /// <summary>
    /// Builds a manifest entry whose size and lowercase SHA-256 come from the text itself, so a
    /// file written with the same text matches it exactly.
    /// </summary>
    private static ManifestFile Entry(string path, string text, int keep = 0) =>
        new() { Path = path, Size = text.Length, Hash = Hash.Of(text), Keep = keep };

    private static HttpResponseMessage Serve(HttpRequestMessage request, Dictionary<string, string> files)
    {
        // The updater requests each file under "/launcher/client/", so stripping that prefix
        // leaves the manifest path, e.g. "/launcher/client/system/L2.exe" gives "system/L2.exe";
        // unknown paths get 404.
        var path = request.RequestUri!.AbsolutePath["/launcher/client/".Length..];
        return files.TryGetValue(path, out var text) ? TestHandler.Text(text) : new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    [Fact]
    public void FormatBytes_UsesBinaryStepsAndPortugueseDecimals()
    {
        Assert.Equal("512 B", ClientUpdater.FormatBytes(512));
        // 1536 is 1.5 × 1024, shown with a comma as the decimal separator; 2L << 30 is 2 × 2^30,
        // hence "2,0 GB".
        Assert.Equal("1,5 KB", ClientUpdater.FormatBytes(1536));
        Assert.Equal("2,0 GB", ClientUpdater.FormatBytes(2L << 30));
    }

    [Fact]
    public async Task Plan_ListsMissingAndChangedFilesAndExistingLeftovers()
    {
        _root.Write("system/same.dat", "same");
        _root.Write("system/changed.dat", "old!");
        _root.Write("system/user.ini", "mine");
        _root.Write("old/leftover.dat", "x");
        var manifest = new ClientManifest
        {
            Files = [Entry("system/L2.exe", "exe"), Entry("system/changed.dat", "new!"), Entry("system/same.dat", "same"),
                     Entry("system/user.ini", "preset", keep: 1)],
            Delete = ["old/leftover.dat", "old/gone.dat"]
        };

        // The tracked files are: L2.exe is absent, changed.dat has other content, same.dat
        // matches, and user.ini differs but has keep set, so it is left alone.
        var plan = await new ClientUpdater().PlanAsync(_root.Path, manifest, null, CancellationToken.None);

        // Only the missing and the changed file are downloaded, in manifest order.
        Assert.Equal(["system/L2.exe", "system/changed.dat"], plan.Downloads.Select(item => item.File.Path));
        Assert.Equal([true, false], plan.Downloads.Select(item => item.Missing));
        Assert.Equal(Path.Combine(_root.Path, "system", "L2.exe"), plan.Downloads[0].FullPath);
        // 3 bytes for "exe" plus 4 for "new!" gives 7.
        Assert.Equal(7, plan.DownloadBytes);
        // Only deletes that exist on disk are planned, so "old/gone.dat" is dropped.
        Assert.Equal(["old/leftover.dat"], plan.Deletes);
    }

    [Fact]
    public async Task Apply_DownloadsPlannedFilesAndDeletesLeftovers()
    {
        _root.Write("old/leftover.dat", "x");
        var files = new Dictionary<string, string> { ["system/L2.exe"] = "exe", ["system/data/l2.ini"] = "ini" };
        var manifest = new ClientManifest
        {
            Files = files.Select(file => Entry(file.Key, file.Value)).ToList(),
            Delete = ["old/leftover.dat"]
        };
        var handler = new TestHandler(request => Serve(request, files));
        var updater = new ClientUpdater(http: handler.Client());
        var reports = new List<UpdateProgress>();

        var plan = await updater.PlanAsync(_root.Path, manifest, null, CancellationToken.None);
        // `SyncProgress` records reports as they happen, so `reports[^1]` below is really the last
        // state reported.
        await updater.ApplyAsync(plan, Server, new SyncProgress(reports), CancellationToken.None);

        Assert.Equal("exe", File.ReadAllText(Path.Combine(_root.Path, "system", "L2.exe")));
        Assert.Equal("ini", File.ReadAllText(Path.Combine(_root.Path, "system", "data", "l2.ini")));
        Assert.False(File.Exists(Path.Combine(_root.Path, "old", "leftover.dat")));
        Assert.Contains(reports, report => report is { State: UpdateState.Downloading, Percent: 100, ProcessedFiles: 2 });
        Assert.Equal(UpdateState.ApplyingUpdates, reports[^1].State);
        // A fresh plan after applying is empty, which shows the written files now match the
        // manifest hashes.
        Assert.True((await updater.PlanAsync(_root.Path, manifest, null, CancellationToken.None)).IsEmpty);
    }

    [Fact]
    public async Task Apply_RefusesAFileWhoseHashDiffers()
    {
        var manifest = new ClientManifest { Files = [Entry("system/L2.exe", "exe")] };
        // The server sends "bad" where the manifest expects the hash of "exe", so verification has
        // to fail.
        var handler = new TestHandler(request => Serve(request, new() { ["system/L2.exe"] = "bad" }));
        var updater = new ClientUpdater(http: handler.Client());
        var plan = await updater.PlanAsync(_root.Path, manifest, null, CancellationToken.None);

        await Assert.ThrowsAsync<InvalidDataException>(() => updater.ApplyAsync(plan, Server, null, CancellationToken.None));

        // A rejected download must not leave the target or any partial file behind.
        Assert.Empty(Directory.GetFiles(_root.Path, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task Apply_ResumesACancelledDownloadWithARangeRequest()
    {
        // The first response sends only text[..11], "first half|", and then pauses.
        const string text = "first half|second half";
        var manifest = new ClientManifest { Files = [Entry("system/L2.exe", text)] };
        using var pause = new CancellationTokenSource();
        // Requests with a Range header get 206 and the text from the requested offset; a plain
        // request gets 200 with a stream that stops after 11 bytes.
        var handler = new TestHandler(request => request.Headers.Range is { } range
            ? new HttpResponseMessage(HttpStatusCode.PartialContent)
            { Content = new StringContent(text[(int)range.Ranges.First().From!.Value..]) }
            : new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StreamContent(new PausingStream(System.Text.Encoding.UTF8.GetBytes(text[..11]), pause)) });
        var updater = new ClientUpdater(http: handler.Client());
        var plan = await updater.PlanAsync(_root.Path, manifest, null, CancellationToken.None);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => updater.ApplyAsync(plan, Server, null, pause.Token));
        await updater.ApplyAsync(plan, Server, null, CancellationToken.None);

        // The resumed request must start at byte 11, right after the bytes already saved by the
        // cancelled run.
        Assert.Equal(11, handler.Requests.Last().Request.Headers.Range!.Ranges.First().From);
        Assert.Equal(text, File.ReadAllText(plan.Downloads[0].FullPath));
        // No ".part" file remains once the file is complete.
        Assert.False(File.Exists(plan.Downloads[0].FullPath + ".part"));
    }

    /// <summary>Gives its bytes on the first read, then cancels the transfer as a pause would.</summary>
    private sealed class PausingStream(byte[] first, CancellationTokenSource pause) : MemoryStream(first)
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // When the first read has returned all the bytes, the next read returns 0; cancelling
            // there makes the transfer look paused mid-file instead of finished.
            var read = await base.ReadAsync(buffer, cancellationToken);
            if (read == 0)
            {
                pause.Cancel();
                throw new OperationCanceledException(pause.Token);
            }

            return read;
        }
    }
}
