/*
 * Decides whether the game can be launched by checking only that the executable path resolved by
 * the game launch service exists. CheckAsync reports a checking state, derives the final state
 * from it with a record copy, reports that too and returns it. A missing file yields an Error
 * state with a not-found message. A path that resolution or the check rejects yields an Error
 * state with an invalid-path message; neither case throws.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed class UpdateService(IGameLaunchService gameLaunchService,
                                  ILoggingService? logger = null) : IUpdateService
{
    /// <summary>
    /// Null is refused at construction, so CheckAsync can call the service without a check.
    /// </summary>
    private readonly IGameLaunchService _gameLaunchService = gameLaunchService
                                                             ?? throw new ArgumentNullException(
                                                                 nameof(gameLaunchService));

    private readonly ILoggingService? _logger = logger;

    public async Task<UpdateProgress> CheckAsync(LauncherSettings settings,
                                                 IProgress<UpdateProgress>? progress = null,
                                                 CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        cancellationToken.ThrowIfCancellationRequested();
        // Baseline copied by both outcomes below. TotalFiles is 1 because exactly one file is
        // checked, and "L2.exe" is shown until the real file name is known.
        var checking = new UpdateProgress
                       {
                           State = UpdateState.CheckingFiles,
                           TotalFiles = 1,
                           CurrentFile = "L2.exe",
                           Message = "VERIFICANDO EXECUTÁVEL..."
                       };
        progress?.Report(checking);

        _logger?.Info("Verificando executável...");
        UpdateProgress result;
        try
        {
            var executablePath = _gameLaunchService.ResolveExecutablePath(settings);
            // The file-system probe runs on the thread pool, so a slow drive does not block the
            // caller's thread. The token only stops it from starting.
            var exists = await Task.Run(() => File.Exists(executablePath), cancellationToken)
                                   .ConfigureAwait(false);
            // An existing executable gives Percent 100, ProcessedFiles 1 and the resolved file
            // name; a missing one gives Percent 0 and the Error state.
            result = checking with
                     {
                         State = exists ? UpdateState.Ready : UpdateState.Error,
                         Percent = exists ? 100 : 0,
                         ProcessedFiles = 1,
                         CurrentFile = Path.GetFileName(executablePath),
                         Message = exists ? "PRONTO PARA JOGAR" : "L2.exe NÃO ENCONTRADO"
                     };
            if (exists)
            {
                _logger?.Info("L2.exe encontrado. Pronto para jogar.");
            }
            else
            {
                _logger?.Warning("L2.exe não foi encontrado. Selecione a pasta correta do jogo.");
            }
        }
        catch (Exception ex) when (ex is ArgumentException
                                        or IOException
                                        or UnauthorizedAccessException
                                        or NotSupportedException)
        {
            // Only these exception types become a result; others, including cancellation,
            // propagate. The result keeps the baseline's fields except for its state and message.
            _logger?.Error("Não foi possível verificar o executável.", ex);
            result = checking with
                     {
                         State = UpdateState.Error,
                         Message = "CAMINHO DO EXECUTÁVEL INVÁLIDO"
                     };
        }

        // A cancel that arrives during the check throws here instead of reporting a result.
        cancellationToken.ThrowIfCancellationRequested();
        progress?.Report(result);
        return result;
    }
}
