/*
 * Replaces the running launcher with a newer build named in the client manifest. TryUpdateAsync
 * first rules out the cases where there is nothing to do. It then streams the new executable into
 * an update folder under the data directory while reporting progress, and compares its SHA-256
 * with the manifest. Finally it writes a batch script that moves the file over the running
 * executable once it is free, then starts it again. Expected network, disk and hash failures
 * become a logged false, so the current launcher keeps running.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <summary>Atualização <i>automática</i> do próprio launcher (o "lançamento direto").
///
/// Quando o manifesto traz uma versão do launcher maior que a instalada, baixa o executável novo,
/// confere o SHA-256 e o substitui após o processo atual fechar. Silenciosa: nenhum prompt do lado
/// do usuário. Falhas são silenciosas também — o launcher atual continua funcionando e a próxima
/// execução tenta de novo.</summary>
public sealed class SelfUpdater(
    ILoggingService? logger = null,
    HttpClient? http = null,
    string? dataDirectory = null,
    string? targetPath = null,
    Version? currentVersion = null,
    bool startProcess = true)
    : ISelfUpdater
{
    private readonly ILoggingService? _logger = logger;
    /// <summary>
    /// Without an injected client, the shared LauncherHttp.Client is used, so this class never
    /// creates or disposes a client of its own.
    /// </summary>
    private readonly HttpClient _http = http ?? LauncherHttp.Client;

    /// <summary>
    /// Resolved to a full path once, at construction. By default it is RalviVan under the user's
    /// local application data folder, and the update subfolder is created beneath it.
    /// </summary>
    private readonly string _dataDirectory = Path.GetFullPath(dataDirectory
                                                              ?? Path.Combine(
                                                                  Environment.GetFolderPath(Environment
                                                                      .SpecialFolder.LocalApplicationData),
                                                                  "RalviVan"));

    /// <summary>
    /// A null target turns TryUpdateAsync into a no-op that returns false. DefaultTarget returns
    /// null whenever the process is not an installed RalviVan.exe.
    /// </summary>
    private readonly string? _targetPath = targetPath;
    private readonly Version _current = currentVersion ?? LauncherConfig.CurrentVersion;
    /// <summary>
    /// When false, the swap script is still written and true is still returned, but cmd.exe is
    /// never started, so nothing gets replaced.
    /// </summary>
    private readonly bool _startProcess = startProcess;

    /// <summary>Caminho do executável do próprio launcher (ou <c>null</c> enquanto roda sob o
    /// <c>dotnet.exe</c> em desenvolvimento — então não tenta se sobrescrever).</summary>
    public static string? DefaultTarget()
    {
        var path = Environment.ProcessPath;
        // All three checks must hold: a known process path, a file name of RalviVan.exe in any
        // letter case, and no bin folder segment anywhere in the path. Any miss gives null.
        return path is not null
               && string.Equals(Path.GetFileName(path), "RalviVan.exe",
                                StringComparison.OrdinalIgnoreCase)
               && !path.Contains(
                   $"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}",
                   StringComparison.OrdinalIgnoreCase)
            ? path
            : null;
    }

    public async Task<bool> TryUpdateAsync(ClientManifest manifest, string? server,
                                           IProgress<UpdateProgress>? progress,
                                           CancellationToken cancellationToken = default)
    {
        // Each guard below returns false with no download. Versions compare numerically, so with a
        // current 1.2.0 a manifest value of "1.2.1" passes, while "1.2.0" or an unparseable string
        // does not.
        var info = manifest.Launcher;
        if (_targetPath is null
            || info is null
            || string.IsNullOrWhiteSpace(info.Url)
            || !Version.TryParse(info.Version, out var latest)
            || latest <= _current)
        {
            return false;
        }

        try
        {
            var directory = Path.Combine(_dataDirectory, "update");
            Directory.CreateDirectory(directory);
            // The name is fixed and FileMode.Create is used, so a file left by an earlier failed
            // attempt is simply truncated and rewritten.
            var downloaded = Path.Combine(directory, "RalviVan.new.exe");
            var url = LauncherConfig.Combine(server, info.Url);

            _logger?.Info(
                $"Nova versão do launcher: {latest.ToString(latest.Build < 0 ? 2 : 3)}. Baixando…");
            // The first report carries only the expected size; percentages follow once bytes
            // arrive.
            progress?.Report(new UpdateProgress
                             {
                                 State = UpdateState.Downloading,
                                 Message = "ATUALIZANDO O LAUNCHER…",
                                 TotalBytes = info.Size
                             });

            // ResponseHeadersRead returns as soon as the headers arrive, so the body is streamed
            // to disk instead of buffered in memory. The using block closes the file before it is
            // hashed below.
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
                                                        cancellationToken).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(cancellationToken)
                                                        .ConfigureAwait(false);
                await using var target = new FileStream(downloaded, FileMode.Create,
                                                         FileAccess.Write, FileShare.None,
                                                         bufferSize: 1 << 18,
                                                         FileOptions.Asynchronous);
                // 1 << 18 is 262,144 bytes, the same size as the file stream's buffer.
                var buffer = new byte[1 << 18];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)
                                           .ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                                .ConfigureAwait(false);
                    total += read;
                    // A Size of 0 from the manifest skips the percentage and avoids dividing by
                    // zero. The cap holds the bar at 99 until the swap: with Size 1000 and 500
                    // bytes received it shows 50, and a download longer than Size still stops at
                    // 99.
                    if (info.Size > 0)
                    {
                        progress?.Report(new UpdateProgress
                                         {
                                             State = UpdateState.Downloading,
                                             Percent = Math.Min(99.0, total * 100.0 / info.Size),
                                             ReceivedBytes = total,
                                             TotalBytes = info.Size,
                                             Message = "ATUALIZANDO O LAUNCHER…"
                                         });
                    }
                }
            }

            // Confiança: o manifesto (servido pelo mesmo TLS) amarra o executável.
            var hash = await ClientUpdater.HashFileAsync(downloaded, cancellationToken)
                                          .ConfigureAwait(false);
            // The comparison ignores case. On a mismatch the file is removed before the throw, and
            // the InvalidDataException lands in the catch below, so a bad download ends as false
            // with nothing left to apply.
            if (!string.Equals(hash, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(downloaded);
                throw new InvalidDataException(
                    "O novo launcher não passou na verificação SHA-256.");
            }

            // O executável em uso não pode ser sobrescrito: um script em lote espera o
            // processo encerrar (tenta mover por até ~90s), reabre o launcher e some sozinho.
            var script = Path.Combine(directory, "apply-update.cmd");
            // A percent sign starts variable expansion in a batch file, so each one is doubled to
            // keep paths containing a literal percent intact inside the set lines.
            var escapedTarget = _targetPath.Replace("%", "%%");
            var escapedDownloaded = downloaded.Replace("%", "%%");
            // The script tries the move once per second, 90 times, and exits with code 1 if the
            // file is still locked, leaving the new build in the update folder. The empty quotes
            // after start are the window title, so the quoted path is taken as the program. The
            // final (goto) line lets the script delete its own file while cmd is still running it.
            var batch = "@echo off\r\n"
                        + $"set \"T={escapedTarget}\"\r\n"
                        + $"set \"N={escapedDownloaded}\"\r\n"
                        + "for /l %%i in (1,1,90) do (\r\n"
                        + "  move /y \"%N%\" \"%T%\" >nul 2>&1 && goto done\r\n"
                        + "  timeout /t 1 /nobreak >nul\r\n"
                        + ")\r\n"
                        + "exit /b 1\r\n"
                        + ":done\r\n"
                        + "start \"\" \"%T%\"\r\n"
                        + "(goto) 2>nul & del \"%~f0\"\r\n";
            await File.WriteAllTextAsync(script, batch, cancellationToken).ConfigureAwait(false);

            if (_startProcess)
            {
                // The child is a hidden cmd.exe that is not waited on. It keeps polling after this
                // process exits, and that exit is what frees the target for the move.
                Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
                              {
                                  CreateNoWindow = true,
                                  UseShellExecute = false,
                                  WindowStyle = ProcessWindowStyle.Hidden
                              });
            }

            _logger?.Info("Launcher atualizado. Reiniciando…");
            // True means the swap is staged, not done; the executable is replaced only after this
            // process ends.
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException
                                        or UnauthorizedAccessException or CryptographicException)
        {
            // Only the filtered exception types reach here. Cancellation and any other exception
            // propagate to the caller.
            _logger?.Warning(
                "Não foi possível atualizar o launcher agora. Ele continuará funcionando na versão atual.",
                ex);
            return false;
        }
    }
}
