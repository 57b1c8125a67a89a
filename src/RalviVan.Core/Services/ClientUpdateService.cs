/*
 * Works out, for one check or update request, whether the client is ready, needs a full install,
 * has an update waiting, or must be updated now, and returns that as an UpdateProgress. CheckAsync
 * and UpdateAsync both pass through one semaphore, so only one UpdateCoreAsync runs at a time.
 * UpdateCoreAsync fetches a manifest and branches on advanced mode, a missing server, Setup layout
 * and a cached manifest. The self-updater then gets the first chance to apply, before the client
 * updater plans downloads and, when apply is set, performs them. Ready and LocalOnly both end by
 * checking that the resolved executable exists on disk.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed class ClientUpdateService : IClientUpdateService
{
    private readonly IGameLaunchService _game;
    private readonly IManifestService _manifests;
    private readonly IClientUpdater _updater;
    private readonly ISelfUpdater _self;
    private readonly ILoggingService? _logger;
    /// <summary>
    /// Shared by every UpdateAsync call; a second caller waits for the running one to finish
    /// instead of being turned away.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Set only when a manifest version is confirmed, either because the plan was empty or because
    /// its files were applied, and stays empty until then.
    /// </summary>
    private string _lastVersion = string.Empty;

    public ClientUpdateService(IGameLaunchService game, IManifestService manifests,
        IClientUpdater updater, ISelfUpdater self, LauncherLayout layout,
        ILoggingService? logger = null)
    {
        _game = game ?? throw new ArgumentNullException(nameof(game));
        _manifests = manifests ?? throw new ArgumentNullException(nameof(manifests));
        _updater = updater ?? throw new ArgumentNullException(nameof(updater));
        _self = self ?? throw new ArgumentNullException(nameof(self));
        Layout = layout ?? throw new ArgumentNullException(nameof(layout));
        _logger = logger;
    }

    public LauncherLayout Layout { get; }
    public string LastManifestVersion => _lastVersion;

    /// <summary>
    /// The AutoUpdate setting decides whether a plain check also downloads.
    /// </summary>
    public Task<UpdateProgress> CheckAsync(LauncherSettings settings, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
        => UpdateAsync(settings, settings.AutoUpdate, progress, cancellationToken);

    public async Task<UpdateProgress> UpdateAsync(LauncherSettings settings, bool apply, IProgress<UpdateProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // If cancelled while waiting, this throws before the try block, so Release is never called
        // for a slot that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await UpdateCoreAsync(settings, apply, progress, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private bool GameExists(LauncherSettings settings)
    {
        // ResolveExecutablePath throws ArgumentException for a non-.exe path; that counts as a
        // missing game here rather than failing the whole check, and other exception types still
        // propagate.
        try { return File.Exists(_game.ResolveExecutablePath(settings)); }
        catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { return false; }
    }

    private async Task<UpdateProgress> UpdateCoreAsync(LauncherSettings settings, bool apply,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        // Reported before any network call, so callers see activity even if the fetch is slow.
        progress?.Report(new UpdateProgress { State = UpdateState.CheckingFiles, Message = "VERIFICANDO ATUALIZAÇÕES…" });
        _logger?.Info("Verificando atualizações no servidor…");

        // Advanced mode points at a user-managed executable. Never download into it.
        if (settings.AdvancedMode && !string.IsNullOrWhiteSpace(settings.ExecutablePath))
            return LocalOnly(settings, "PRONTO PARA JOGAR");

        // A null result is treated as the server being unavailable.
        ManifestResult? fetched = await _manifests.FetchAsync(settings, cancellationToken).ConfigureAwait(false);
        if (fetched == null)
        {
            _logger?.Warning("Servidor de atualização indisponível.");
            // First install needs the server: there is nothing local to play.
            if (Layout.Mode == LauncherMode.Setup)
                return new UpdateProgress { State = UpdateState.Error, Message = "SERVIDOR INDISPONÍVEL — TENTE DE NOVO" };
            return LocalOnly(settings, "PRONTO PARA JOGAR · SEM VERIFICAR ATUALIZAÇÕES");
        }

        var manifest = fetched.Manifest;

        // Installer mode: report the full download size; the install starts on request.
        if (Layout.Mode == LauncherMode.Setup)
        {
            // Setup mode ignores apply: nothing is planned or written, and the caller receives
            // NeedsInstall with the full manifest size and file count.
            var size = ClientUpdater.FormatBytes(manifest.TotalBytes);
            _logger?.Info("Cliente não instalado. Download completo: " + size + ".");
            return new UpdateProgress
            {
                State = UpdateState.Idle,
                NeedsInstall = true,
                TotalBytes = manifest.TotalBytes,
                TotalFiles = manifest.FileCount,
                Message = "CLIQUE EM JOGAR PARA INSTALAR · " + size
            };
        }

        // Offline launcher: play with what is already installed. Never overwrite the client.
        if (fetched.FromCache)
            return LocalOnly(settings, "PRONTO PARA JOGAR · SERVIDOR DE ATUALIZAÇÃO OFFLINE");

        // Make sure the game is present before reporting ready. A damaged folder must repair.
        if (!apply && !GameExists(settings))
            apply = true;

        // The launcher itself first. When it is replaced, the relaunched copy finishes the job.
        if (apply && await _self.TryUpdateAsync(manifest, fetched.Server, progress, cancellationToken).ConfigureAwait(false))
            return new UpdateProgress
            {
                State = UpdateState.ApplyingUpdates,
                Percent = 100,
                RestartRequired = true,
                Message = "LAUNCHER ATUALIZADO · REINICIANDO"
            };

        // In Play mode a missing GameRoot throws instead of returning an Error result; the
        // exception leaves through UpdateAsync after the gate is released.
        var root = Layout.GameRoot ?? throw new InvalidOperationException("Pasta do cliente desconhecida.");
        var plan = await _updater.PlanAsync(root, manifest, progress, cancellationToken).ConfigureAwait(false);
        if (plan.IsEmpty)
        {
            // The version is recorded only once nothing remains to download.
            _lastVersion = manifest.Version;
            _logger?.Info("Cliente atualizado. Versão " + manifest.Version + ".");
            return Ready(settings, "PRONTO PARA JOGAR");
        }

        var summary = $"{plan.Downloads.Count} arquivo(s), {ClientUpdater.FormatBytes(plan.DownloadBytes)}";
        // When this branch is reached, the executable existed at the start of the run, because a
        // missing one forced apply to true above.
        if (!apply)
        {
            _logger?.Info("Atualização disponível: " + summary + ".");
            // GameReady is true only if the executable still exists and no planned file is the
            // executable; a plan with only data files leaves the game playable, while one
            // containing a path ending in /L2.exe does not.
            return new UpdateProgress
            {
                State = UpdateState.Idle,
                UpdateAvailable = true,
                GameReady = GameExists(settings) && plan.Downloads.All(item => !IsCritical(item)),
                TotalFiles = plan.Downloads.Count,
                TotalBytes = plan.DownloadBytes,
                Message = "ATUALIZAÇÃO DISPONÍVEL · " + ClientUpdater.FormatBytes(plan.DownloadBytes)
            };
        }

        _logger?.Info("Baixando atualização: " + summary + ".");
        // If applying throws, _lastVersion keeps its previous value and the exception reaches the
        // caller.
        await _updater.ApplyAsync(plan, fetched.Server, progress, cancellationToken).ConfigureAwait(false);
        _lastVersion = manifest.Version;
        _logger?.Info("Atualização aplicada. Versão " + manifest.Version + ".");

        return Ready(settings, "PRONTO PARA JOGAR");
    }

    /// <summary>The client executable. A pending update to it keeps the game from being ready.</summary>
    private static bool IsCritical(PlannedFile item) =>
        item.File.Path.EndsWith("/L2.exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks the disk again, because a completed plan does not by itself prove the executable is
    /// present.
    /// </summary>
    private UpdateProgress Ready(LauncherSettings settings, string message)
    {
        if (GameExists(settings))
            return new UpdateProgress { State = UpdateState.Ready, GameReady = true, Percent = 100, ProcessedFiles = 1, TotalFiles = 1, Message = message };

        _logger?.Warning("L2.exe não foi encontrado depois da atualização.");
        return new UpdateProgress { State = UpdateState.Error, Message = "L2.EXE NÃO ENCONTRADO" };
    }

    /// <summary>
    /// Used on paths that never reach the client updater, so the result depends only on what is
    /// already installed.
    /// </summary>
    private UpdateProgress LocalOnly(LauncherSettings settings, string readyMessage)
    {
        if (GameExists(settings))
        {
            _logger?.Info("L2.exe encontrado. Pronto para jogar.");
            return new UpdateProgress { State = UpdateState.Ready, GameReady = true, Percent = 100, ProcessedFiles = 1, TotalFiles = 1, Message = readyMessage };
        }
        _logger?.Warning("L2.exe não foi encontrado. Selecione a pasta correta do jogo.");
        return new UpdateProgress { State = UpdateState.Error, Message = "L2.EXE NÃO ENCONTRADO" };
    }
}
