/*
 * Keeps a client folder in step with a manifest. PlanAsync compares every manifest file (Keep 0)
 * with the disk by size and SHA-256 and lists the leftovers to delete. ApplyAsync downloads each
 * planned file into "<target>.part", resuming a paused .part with a Range request, verifies its
 * size and SHA-256, moves it over the target and then deletes the leftovers. Progress is reported
 * throughout; the token pauses a download, and the .part waits for the next run.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <summary>
/// PlanAsync resolves the root once and returns an UpdatePlan holding that root, the files to
/// fetch, their summed size and the leftovers that exist now. ApplyAsync then works from that plan
/// alone. Both methods map manifest paths through FullPath, and HashFileAsync is the same check
/// used before and after a download. Per-file bytes and the run totals feed Downloading, which
/// shapes every download report. A failed verification throws out of the whole run: files already
/// moved stay in place, and no leftovers are deleted.
/// </summary>
public sealed class ClientUpdater(ILoggingService? logger = null, HttpClient? http = null) : IClientUpdater
{
    /// <summary>
    /// A fixed culture makes the decimal separator a comma on every machine, whatever its own
    /// culture.
    /// </summary>
    private static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");
    private static readonly string[] Units = ["KB", "MB", "GB"];

    private readonly ILoggingService? _logger = logger;
    private readonly HttpClient _http = http ?? LauncherHttp.Client;

    /// <summary>Bytes below 1024 are whole; from KB up one decimal, e.g. 1536 is "1,5 KB".</summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes + " B";
        }

        double value = bytes;
        // Starting at -1 makes the first division land on KB. The loop stops at GB, so 5 TB reads
        // as "5120,0 GB".
        var unit = -1;
        while (value >= 1024 && unit < Units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return value.ToString("0.0", PtBr) + " " + Units[unit];
    }

    public static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        // Sequential scan with a 64 KB buffer; FileShare.Read lets other readers keep the file
        // open while it is hashed.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                                                bufferSize: 1 << 16, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // The result is lower-case hex, but callers still compare case-insensitively against the
        // manifest hash.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public async Task<UpdatePlan> PlanAsync(string root, ClientManifest manifest, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The root is normalised once, so every FullPath and the plan's Root share the same
        // absolute base.
        root = Path.GetFullPath(root);
        // Entries with a nonzero Keep are left out entirely: they are never checked, downloaded or
        // counted in the total.
        var files = manifest.Files.Where(file => file.Keep == 0).ToList();
        var downloads = new List<PlannedFile>();
        for (var index = 0; index < files.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[index];
            // The report is made before each file is checked, so Percent peaks at (n-1)/n. For
            // example, it is 75 for the last of four files and never 100 here.
            progress?.Report(new UpdateProgress
            {
                State = UpdateState.CheckingFiles,
                Percent = index * 100.0 / files.Count,
                ProcessedFiles = index,
                TotalFiles = files.Count,
                CurrentFile = file.Path,
                Message = "VERIFICANDO ARQUIVOS…"
            });

            var fullPath = FullPath(root, file.Path);
            var info = new FileInfo(fullPath);
            // The hash is read only when the size already matches.
            if (!info.Exists)
            {
                downloads.Add(new PlannedFile(file, fullPath, true));
            }
            else if (info.Length != file.Size
                     || !string.Equals(await HashFileAsync(fullPath, cancellationToken).ConfigureAwait(false),
                                       file.Hash, StringComparison.OrdinalIgnoreCase))
            {
                downloads.Add(new PlannedFile(file, fullPath, false));
            }
        }

        // Only leftovers whose file exists now are kept, stored as the manifest's relative
        // strings, not as full paths.
        var deletes = manifest.Delete.Where(path => File.Exists(FullPath(root, path))).ToList();
        // DownloadBytes sums full manifest sizes; download reports also count a resumed .part's
        // existing bytes, so the percent stays on that scale.
        return new UpdatePlan(root, manifest, downloads, downloads.Sum(item => item.File.Size), deletes);
    }

    public async Task ApplyAsync(UpdatePlan plan, string server, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken)
    {
        var clientUrl = LauncherConfig.Combine(server, plan.Manifest.ClientUrl);
        var clock = Stopwatch.StartNew();
        var lastReport = TimeSpan.Zero;
        // done counts bytes of files already verified and moved. received counts only bytes read
        // in this run, and only it drives the speed.
        long done = 0;
        long received = 0;
        for (var index = 0; index < plan.Downloads.Count; index++)
        {
            var item = plan.Downloads[index];
            var part = item.FullPath + ".part";
            // Creates the target's folders so that both the .part and the final move have a
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(item.FullPath)!);
            // A .part left by a pause is kept and continued from its length; a complete one is only
            // verified.
            var offset = File.Exists(part) ? new FileInfo(part).Length : 0;
            // A .part as long as or longer than the manifest size skips the request and goes
            // straight to verification, where an oversized one fails.
            if (offset == 0 || offset < item.File.Size)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, LauncherConfig.Combine(clientUrl, item.File.Path));
                if (offset > 0)
                {
                    // An open-ended range from the offset, e.g. bytes=1048576- for a 1 MB .part.
                    request.Headers.Range = new RangeHeaderValue(offset, null);
                }

                using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                                                .ConfigureAwait(false);
                // Any non-success status throws here, and the .part stays as it was.
                response.EnsureSuccessStatusCode();
                // A server that ignores the range sends the whole file again.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                {
                    offset = 0;
                }

                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                // Append continues the .part; Create truncates it when the server sent the whole
                // file.
                await using var target = new FileStream(part, offset > 0 ? FileMode.Append : FileMode.Create,
                                                        FileAccess.Write, FileShare.None, bufferSize: 1 << 16,
                                                        FileOptions.Asynchronous);
                var buffer = new byte[1 << 16];
                // Starts at the resumed length, so the reported bytes cover the whole file.
                var fileBytes = offset;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    fileBytes += read;
                    received += read;
                    // At most five reports a second, so a fast download doesn't flood the window.
                    if (clock.Elapsed - lastReport >= TimeSpan.FromMilliseconds(200))
                    {
                        lastReport = clock.Elapsed;
                        // Speed is run-wide: received bytes over elapsed seconds, with a 1 ms
                        // floor. For example, 10 MB in 4 s gives 2621440 B/s.
                        progress?.Report(Downloading(plan, index, item, done + fileBytes,
                                                     (long)(received / Math.Max(clock.Elapsed.TotalSeconds, 0.001))));
                    }
                }
            }

            // This check runs even when nothing was downloaded, so a complete .part left by a
            // pause must still match both size and hash.
            if (new FileInfo(part).Length != item.File.Size
                || !string.Equals(await HashFileAsync(part, cancellationToken).ConfigureAwait(false), item.File.Hash,
                                  StringComparison.OrdinalIgnoreCase))
            {
                // The bad .part is deleted so the next run starts from zero instead of resuming
                // corrupt bytes.
                File.Delete(part);
                throw new InvalidDataException($"O arquivo {item.File.Path} chegou corrompido. Tente de novo.");
            }

            // Until this move the old file stays intact; overwrite then replaces it in one step.
            File.Move(part, item.FullPath, overwrite: true);
            done += item.File.Size;
            // Speed 0 marks a finished file. This report is made whatever the 200 ms throttle
            // says.
            progress?.Report(Downloading(plan, index + 1, item, done, 0));
        }

        progress?.Report(new UpdateProgress
        {
            State = UpdateState.ApplyingUpdates,
            Percent = 100,
            ProcessedFiles = plan.Downloads.Count,
            TotalFiles = plan.Downloads.Count,
            Message = "APLICANDO ATUALIZAÇÕES…"
        });
        // Reached only when every download passed verification, since a failure or cancellation
        // throws first.
        foreach (var path in plan.Deletes)
        {
            File.Delete(FullPath(plan.Root, path));
            _logger?.Info("Arquivo antigo removido: " + path);
        }
    }

    /// <summary>
    /// Percent falls back to 100 when the plan holds no bytes, which avoids a division by zero.
    /// </summary>
    private static UpdateProgress Downloading(UpdatePlan plan, int processed, PlannedFile item, long bytes, long speed) => new()
    {
        State = UpdateState.Downloading,
        Percent = plan.DownloadBytes > 0 ? bytes * 100.0 / plan.DownloadBytes : 100,
        ProcessedFiles = processed,
        TotalFiles = plan.Downloads.Count,
        CurrentFile = item.File.Path,
        ReceivedBytes = bytes,
        TotalBytes = plan.DownloadBytes,
        BytesPerSecond = speed,
        Message = $"BAIXANDO {processed}/{plan.Downloads.Count} · {FormatBytes(bytes)} DE {FormatBytes(plan.DownloadBytes)}"
    };

    /// <summary>
    /// Manifest paths use forward slashes; GetFullPath also resolves any ".." segments against the
    /// root.
    /// </summary>
    private static string FullPath(string root, string path) =>
        Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar)));
}
