/*
 * Starts the game executable through an IProcessStarter; the default SystemProcessStarter hands
 * the start to the operating system and disposes the Process handle at once, without waiting for
 * the game. GameLaunchService resolves the executable against a base directory, which is the
 * launcher's own folder unless one is given, and insists on a .exe extension. A gate that never
 * waits makes a second concurrent LaunchAsync return a failure straight away. Expected start
 * errors become a failed GameLaunchResult, while cancellation is rethrown.
 */
using System.ComponentModel;
using System.Diagnostics;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <summary>Starts processes through the operating system.</summary>
public sealed class SystemProcessStarter : IProcessStarter
{
    public void Start(ProcessStartInfo startInfo)
    {
        // Disposing releases only the handle; the started game keeps running, and a null return is
        // handled by using.
        using var process = Process.Start(startInfo);
    }
}

public sealed class GameLaunchService : IGameLaunchService
{
    private readonly ILoggingService? _logger;
    private readonly IProcessStarter _processStarter;
    private readonly string _baseDirectory;
    private readonly SemaphoreSlim _launchGate = new(1, 1);

    public GameLaunchService(ILoggingService? logger = null, string? baseDirectory = null, IProcessStarter? processStarter = null)
    {
        _logger = logger;
        // Normalized once, so relative executable paths and the working directory resolve against
        // the same absolute folder.
        _baseDirectory = Path.GetFullPath(baseDirectory ?? AppContext.BaseDirectory);
        _processStarter = processStarter ?? new SystemProcessStarter();
    }

    public string ResolveExecutablePath(LauncherSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Outside advanced mode, or when the configured path is blank, the default name is used
        // and ExecutablePath is ignored.
        var configured = settings.AdvancedMode && !string.IsNullOrWhiteSpace(settings.ExecutablePath)
            ? settings.ExecutablePath.Trim()
            : "L2.exe";
        // An absolute configured path is kept as given; a relative one such as system\L2.exe is
        // joined to _baseDirectory.
        var filePath = Path.GetFullPath(configured, _baseDirectory);
        // Only the extension is checked, case-insensitively: game.EXE passes, game.bat throws.
        if (!string.Equals(Path.GetExtension(filePath), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Selecione um arquivo executável do Windows (.exe).", nameof(settings));
        return filePath;
    }

    public async Task<GameLaunchResult> LaunchAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A zero timeout tries once and returns at once if a launch is already running.
        if (!await _launchGate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return new GameLaunchResult(false, "O jogo já está sendo iniciado. Aguarde.");

        // Declared outside the try so that failure results can carry the path; it stays null if
        // resolution threw.
        string? executablePath = null;
        try
        {
            executablePath = ResolveExecutablePath(settings);
            if (!File.Exists(executablePath))
            {
                _logger?.Warning("L2.exe não foi encontrado. Coloque o launcher na pasta do jogo ou confira o caminho nas configurações avançadas.");
                return new GameLaunchResult(
                    false,
                    "L2.exe não foi encontrado. Coloque o launcher na pasta do jogo ou confira o caminho nas configurações avançadas.",
                    executablePath);
            }

            _logger?.Info("Iniciando Lineage II...");
            // The working directory is always the base directory, even when an advanced path
            // points to an executable elsewhere.
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = _baseDirectory,
                UseShellExecute = true
            };
            // The token only stops the start if it is cancelled before the task runs; a start that
            // has begun is not interrupted.
            await Task.Run(() => _processStarter.Start(startInfo), cancellationToken).ConfigureAwait(false);
            _logger?.Info("Lineage II iniciado.");
            return new GameLaunchResult(true, "Lineage II iniciado.", executablePath);
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller instead of becoming a failure result, and the
            // finally block still releases the gate.
            throw;
        }
        catch (Exception exception) when (exception is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            _logger?.Error("Falha ao iniciar Lineage II.", exception);
            return new GameLaunchResult(
                false,
                "Não foi possível iniciar Lineage II. Verifique o executável e consulte os logs do launcher.",
                executablePath);
        }
        finally
        {
            // Runs on every path once the gate was acquired, so a failed launch never blocks the
            // next one.
            _launchGate.Release();
        }
    }
}
