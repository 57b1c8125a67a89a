/*
 * Drives the launcher's main window. It holds the client state that the window shows and runs each
 * player action as a command that checks, downloads, pauses, installs or launches. Most paths go
 * through CheckCoreAsync, which runs either the full client updater or the plain update check and
 * maps every progress report onto the bound properties through ApplyProgress. IsBusy gates most
 * commands, and each operation sets it and clears it in a finally. A pause cancels the
 * per-transfer token source held in _transfer and sets _pauseRequested, so the cancellation is
 * read as a pause. InitializeAsync must run first, and Dispose cancels the lifetime token that
 * every operation shares.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Windows;
using RalviVan.Core.Infrastructure;
using RalviVan.Core.Models;
using RalviVan.Core.Services;

namespace RalviVan.ViewModels;

/// <summary>
/// Once disposed, the log handler and progress reports return early, so late callbacks never touch
/// the bound state.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    private readonly IGameLaunchService _game;
    private readonly IUpdateService _updates;
    private readonly INewsService _news;
    private readonly ILoggingService _logger;
    /// <summary>
    /// Returns the edited settings, or null when the player cancels; EditSettingsAsync treats null
    /// as no change.
    /// </summary>
    private readonly Func<LauncherSettings, Task<LauncherSettings?>> _editSettings;
    private readonly Action<LauncherSettings> _onGameStarted;
    /// <summary>
    /// Set only when the update service also implements IClientUpdateService; when it is null,
    /// checks use the plain CheckAsync path and no polling timer is created.
    /// </summary>
    private readonly IClientUpdateService? _client;
    private readonly IInstallerService? _installer;
    /// <summary>
    /// Receives the folder to start from and returns the chosen folder; a null or blank result
    /// means the player cancelled.
    /// </summary>
    private readonly Func<string, string?>? _pickFolder;
    private readonly Func<LauncherSettings, Task>? _saveSettings;
    private readonly Action? _onRestart;
    private readonly ILauncherSessionService? _session;
    /// <summary>
    /// Three-way answer: true reuses the found folder, false asks for another one, and null
    /// postpones the install.
    /// </summary>
    private readonly Func<string, bool?>? _confirmExisting;
    private readonly System.Windows.Threading.DispatcherTimer? _poll;
    private bool _needsInstall;
    /// <summary>
    /// Total size from the last report that needed an install; it is passed to Validate for fresh
    /// installs only.
    /// </summary>
    private long _installBytes;
    /// <summary>
    /// Token source of the check in progress, linked to the lifetime token; it exists only while
    /// CheckCoreAsync runs, so a pause cancels just that transfer.
    /// </summary>
    private CancellationTokenSource? _transfer;
    /// <summary>
    /// Set just before _transfer is cancelled, so the resulting OperationCanceledException is
    /// handled as a pause rather than as an error; it is cleared when the transfer ends.
    /// </summary>
    private bool _pauseRequested;
    private bool _paused;
    private bool _downloading;
    private long _speed;
    /// <summary>
    /// Cancelled in Dispose; every service call receives its token, so closing the launcher aborts
    /// outstanding work.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _token;
    private bool _disposed;
    private LauncherSettings _settings;
    private bool _launching;
    private bool _gameAvailable;
    private double _progress;
    private bool _notificationVisible;
    /// <summary>
    /// Starts true so the commands stay disabled until InitializeAsync finishes its first check.
    /// </summary>
    private bool _busy = true;
    private string _status = "INICIALIZANDO LAUNCHER…";
    private string _notification = "";

    public ObservableCollection<NewsItem> News { get; } = [];
    public ObservableCollection<string> Logs { get; } = [];

    public MainViewModel(
        LauncherSettings settings,
        IGameLaunchService game,
        IUpdateService updates,
        INewsService news,
        ILoggingService logger,
        Func<LauncherSettings, Task<LauncherSettings?>> editSettings,
        Action<LauncherSettings> onGameStarted,
        IInstallerService? installer = null,
        Func<string, string?>? pickFolder = null,
        Func<LauncherSettings, Task>? saveSettings = null,
        Action? onRestart = null,
        bool enablePolling = true,
        ILauncherSessionService? session = null,
        Func<string, bool?>? confirmExisting = null)
    {
        _settings = settings;
        _token = _lifetime.Token;
        _game = game;
        _updates = updates;
        _news = news;
        _logger = logger;
        _editSettings = editSettings;
        _onGameStarted = onGameStarted;
        _client = updates as IClientUpdateService;
        _installer = installer;
        _pickFolder = pickFolder;
        _saveSettings = saveSettings;
        _onRestart = onRestart;
        _session = session;
        _confirmExisting = confirmExisting;

        // Polling silencioso só faz sentido com uma aplicação real rodando:
        // em testes (sem Application) ele é desabilitado.
        if (_client is not null && enablePolling && Application.Current is not null)
        {
            _poll = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(5)
            };
            // PollAsync catches all of its own failures, so a tick never throws into the
            // dispatcher.
            _poll.Tick += async (_, _) => await PollAsync();
        }

        // Play, Settings, Refresh and OpenNews are disabled while IsBusy; HandleError receives
        // failures that escape an operation.
        PlayCommand = new AsyncRelayCommand(PlayAsync, () => !IsBusy, HandleError);
        SettingsCommand = new AsyncRelayCommand(EditSettingsAsync, () => !IsBusy, HandleError);
        // Refresh always forces apply, so it downloads even when AutoUpdate is off.
        RefreshCommand = new AsyncRelayCommand(() => CheckAsync(forceApply: true), () => !IsBusy, HandleError);
        OpenNewsCommand = new AsyncRelayCommand(item => OpenNewsAsync(item as NewsItem), _ => !IsBusy, HandleError);
        DismissNotificationCommand = new RelayCommand(() => NotificationVisible = false);
        // Enabled only while downloading or paused; NotifyPauseChanged makes it re-query when
        // either flag changes.
        PauseCommand = new AsyncRelayCommand(TogglePauseAsync, () => IsDownloading || IsPaused, HandleError);
        // Changing the folder is also blocked while a download is running.
        FolderCommand = new AsyncRelayCommand(ChooseFolderAsync,
            () => !IsBusy && !IsDownloading, HandleError);
        // Entries may arrive on any thread, and OnLogEntry marshals them; the handler is removed
        // in Dispose.
        _logger.EntryAdded += OnLogEntry;
    }

    public AsyncRelayCommand PlayCommand { get; }
    public AsyncRelayCommand SettingsCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand OpenNewsCommand { get; }
    public RelayCommand DismissNotificationCommand { get; }
    public AsyncRelayCommand PauseCommand { get; }
    public AsyncRelayCommand FolderCommand { get; }

    public bool IsPaused
    {
        get => _paused;
        private set
        {
            if (SetProperty(ref _paused, value))
            {
                NotifyPauseChanged();
            }
        }
    }

    public bool IsDownloading
    {
        get => _downloading;
        private set
        {
            if (SetProperty(ref _downloading, value))
            {
                NotifyPauseChanged();
            }
        }
    }

    public bool PauseVisible => IsDownloading || IsPaused;

    public string PauseLabel => IsPaused ? "▶  CONTINUAR" : "❚❚  PAUSAR";

    /// <summary>
    /// PauseVisible and PauseLabel are computed, so they need explicit notifications whenever
    /// IsPaused or IsDownloading actually change.
    /// </summary>
    private void NotifyPauseChanged()
    {
        OnPropertyChanged(nameof(PauseVisible));
        OnPropertyChanged(nameof(PauseLabel));
        PauseCommand.NotifyCanExecuteChanged();
    }

    public bool AnimationsEnabled => _settings.AnimationsEnabled;

    public LauncherSettings Settings => _settings;

    public string VersionText =>
        $"IRON LANTERN  ·  v{LauncherConfig.CurrentVersion.ToString(3)}";

    public bool NeedsInstall
    {
        get => _needsInstall;
        private set
        {
            // ClientCaption depends on NeedsInstall, GameAvailable and IsLaunching, so it is
            // raised from their setters; IsLaunching's setter does not raise it, and PlayAsync
            // raises it by hand.
            if (SetProperty(ref _needsInstall, value))
            {
                OnPropertyChanged(nameof(ClientCaption));
            }
        }
    }

    public bool IsDisposed => _disposed;

    public bool IsLaunching
    {
        get => _launching;
        private set => SetProperty(ref _launching, value);
    }

    public bool GameAvailable
    {
        get => _gameAvailable;
        private set
        {
            if (SetProperty(ref _gameAvailable, value))
            {
                OnPropertyChanged(nameof(ClientCaption));
            }
        }
    }

    public string ClientCaption
    {
        get
        {
            // Priority order: launching wins over a pending install, which wins over availability.
            if (IsLaunching)
            {
                return "O mundo de Alvenix está esperando.";
            }

            if (NeedsInstall)
            {
                return "Instale o cliente completo.";
            }

            return GameAvailable ? "Sua jornada começa aqui." : "Cliente não localizado";
        }
    }

    public double Progress
    {
        get => _progress;
        private set => SetProperty(ref _progress, value);
    }

    public string Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public string Notification
    {
        get => _notification;
        private set => SetProperty(ref _notification, value);
    }

    public bool NotificationVisible
    {
        get => _notificationVisible;
        private set => SetProperty(ref _notificationVisible, value);
    }

    public bool IsBusy
    {
        get => _busy;
        private set
        {
            // Commands re-query only on a real change; PauseCommand is left out because it depends
            // on download state instead.
            if (!SetProperty(ref _busy, value))
            {
                return;
            }

            PlayCommand.NotifyCanExecuteChanged();
            SettingsCommand.NotifyCanExecuteChanged();
            RefreshCommand.NotifyCanExecuteChanged();
            OpenNewsCommand.NotifyCanExecuteChanged();
            FolderCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// The news load starts before the client check and is awaited after it, so both run at once; a
    /// failure propagates to the caller, but the finally still clears IsBusy.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.Info("Inicializando launcher…");
        IsBusy = true;

        try
        {
            var newsTask = LoadNewsAsync();
            await CheckCoreAsync();
            await newsTask;
        }
        finally { IsBusy = false; }

        // Cliente ainda não instalado: oferece a instalação logo de cara.
        if (NeedsInstall && !_disposed)
        {
            await AutoInstallAsync();
        }

        // Polling starts only after the first check and any install offer, so the first silent
        // check comes five minutes later.
        _poll?.Start();
    }

    /// <summary>
    /// forceApply true passes true; otherwise null is passed, which makes CheckCoreAsync fall back
    /// to the AutoUpdate setting.
    /// </summary>
    private async Task CheckAsync(bool forceApply = false)
    {
        IsBusy = true;
        try
        {
            await CheckCoreAsync(forceApply ? true : null);
            await LoadNewsAsync();
        }
        finally { IsBusy = false; }
    }

    /// <summary>Verificação silenciosa em segundo plano. Nunca roda enquanto o
    /// jogo está abrindo, o download está pausado ou uma instalação está pendente.</summary>
    private async Task PollAsync()
    {
        // Each of these states means another flow owns the status and progress, so a background
        // check would overwrite it.
        if (_disposed || IsBusy || IsLaunching || IsPaused || NeedsInstall)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The version is captured before the check; a notice appears only if it changed from a
            // non-empty earlier value, so the first version ever seen raises none.
            var before = _client?.LastManifestVersion;
            await CheckCoreAsync(quiet: true);
            if (_client is not null && _client.LastManifestVersion != before && !string.IsNullOrEmpty(before))
            {
                ShowNotification("O cliente foi atualizado com as novidades do servidor.", false);
            }
            await LoadNewsAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // encerrando: nada a reportar
        }
        catch (Exception exception)
        {
            _logger.Warning("Falha na verificação periódica de atualizações.", exception);
        }
        finally { IsBusy = false; }
    }

    /// <param name="quiet">Verificação periódica: só mostra o progresso
    /// enquanto algo está sendo baixado ou aplicado.</param>
    private async Task CheckCoreAsync(bool? apply = null, bool quiet = false)
    {
        // Quiet mode shows only Downloading or Applying reports, so a routine check with nothing
        // to fetch leaves the status bar alone; the final result is still applied below.
        var progress = new Progress<UpdateProgress>(p =>
        {
            if (!quiet || p.State is UpdateState.Downloading or UpdateState.ApplyingUpdates)
            {
                ApplyProgress(p);
            }
        });

        // A check that applies resumes a paused download, so the client no longer counts as paused.
        if (apply ?? _settings.AutoUpdate)
        {
            IsPaused = false;
        }

        // The linked source lets either a shutdown or a pause cancel this transfer.
        var transfer = CancellationTokenSource.CreateLinkedTokenSource(_token);
        _transfer = transfer;
        try
        {
            // apply ?? AutoUpdate: Refresh and resume pass true; poll, play and settings pass
            // null, so with AutoUpdate off they only check.
            var result = _client is not null
                ? await _client.UpdateAsync(_settings, apply ?? _settings.AutoUpdate, progress, transfer.Token)
                : await _updates.CheckAsync(_settings, progress, transfer.Token);
            ApplyProgress(result);
            // The restart callback runs only if one was supplied.
            if (result.RestartRequired)
            {
                _onRestart?.Invoke();
            }
        }
        catch (OperationCanceledException) when (_pauseRequested && !_token.IsCancellationRequested)
        {
            // Pausa pedida pelo jogador: o que já chegou fica guardado de forma
            // segura e o download retoma de onde parou.
            _pauseRequested = false;
            IsDownloading = false;
            IsPaused = true;
            // GameAvailable is cleared because a partly downloaded client is not playable.
            GameAvailable = false;
            Status = "DOWNLOAD PAUSADO";
            _logger.Info("Download pausado.");
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or InvalidDataException or UnauthorizedAccessException)
        {
            _logger.Error("Falha ao atualizar o cliente.", exception);
            IsDownloading = false;
            bool available;
            // The updater failed, but an executable already on disk can still be launched; path
            // errors count as not available.
            try { available = File.Exists(_game.ResolveExecutablePath(_settings)); }
            catch (Exception e) when (e is ArgumentException or IOException or NotSupportedException) { available = false; }
            GameAvailable = available;
            Status = "FALHA NA ATUALIZAÇÃO · CLIQUE EM VERIFICAR CLIENTE";
            ShowNotification($"Não foi possível concluir a atualização: {exception.Message}", true);
        }
        finally
        {
            // _transfer is cleared so a later pause request finds nothing to cancel, and a pause
            // requested too late to cancel this transfer does not carry over to the next one.
            _transfer = null;
            _pauseRequested = false;
            transfer.Dispose();
        }
    }

    /// <summary>Pausa o download em andamento (o que já chegou é preservado) ou
    /// retoma a partir do ponto em que ele parou.</summary>
    private async Task TogglePauseAsync()
    {
        if (IsPaused)
        {
            // Resume is a forced full check; IsPaused is cleared first so the check's progress and
            // PlayAsync no longer treat the client as paused.
            IsPaused = false;
            _logger.Info("Retomando o download…");
            await CheckAsync(forceApply: true);
        }
        else if (IsDownloading)
        {
            // The flag must be set before Cancel so that the catch filter in CheckCoreAsync sees
            // it.
            _pauseRequested = true;
            Status = "PAUSANDO…";
            _transfer?.Cancel();
        }
    }

    private void ApplyProgress(UpdateProgress progress)
    {
        // Reports posted after Dispose are dropped.
        if (_disposed)
        {
            return;
        }

        Progress = progress.Percent;
        Status = progress.Message.ToUpperInvariant();
        // The game counts as available when a report marks it ready or its state is Ready.
        GameAvailable = progress.GameReady || progress.State == UpdateState.Ready;
        // Downloading reports that arrive after a pause request no longer mark the client as
        // downloading while the cancellation completes.
        IsDownloading = progress.State == UpdateState.Downloading && !_pauseRequested;
        _speed = progress.BytesPerSecond;
        NeedsInstall = progress.NeedsInstall;
        // The install size changes only when an install is needed; otherwise the last value is
        // kept.
        if (progress.NeedsInstall)
        {
            _installBytes = progress.TotalBytes;
        }
    }

    private async Task LoadNewsAsync()
    {
        // Clear runs only after the load succeeds, so a failed load leaves the old items on the
        // list.
        var items = await _news.LoadAsync(_token);
        News.Clear();
        foreach (var item in items)
        {
            News.Add(item);
        }
    }

    /// <summary>
    /// Order: a paused download refuses, a pending install installs, then a pre-launch check runs,
    /// then the launch.
    /// </summary>
    private async Task PlayAsync()
    {
        if (IsPaused)
        {
            ShowNotification("O download está pausado. Clique em CONTINUAR para terminar de baixar o cliente.", true);
            return;
        }

        // Cliente ainda não instalado: o botão vira o instalador.
        if (NeedsInstall)
        {
            await InstallAsync();
            return;
        }

        IsBusy = true;
        // Garante o cliente em dia antes de jogar; falha de rede não impede
        // abrir o que já está instalado.
        if (_client is not null)
        {
            // CheckCoreAsync already handles network and file errors; any other failure except
            // cancellation is only logged, and GameAvailable decides below.
            try { await CheckCoreAsync(); }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.Warning("Não foi possível verificar atualizações antes de jogar.", exception);
            }

            if (!GameAvailable)
            {
                // The current Status, such as a failure text, becomes the error notice; an empty
                // Status gets the generic text.
                ShowNotification(Status.Length > 0 ? Status : "Cliente não está pronto.", true);
                IsBusy = false;
                return;
            }
        }

        IsLaunching = true;
        // Raised by hand because IsLaunching's setter does not raise ClientCaption.
        OnPropertyChanged(nameof(ClientCaption));
        NotificationVisible = false;

        try
        {
            // Yielding at Render priority lets the window draw the launching caption before the
            // launch work starts.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            if (_session is not null)
            {
                // Receives the last manifest version, or an empty string without the client
                // updater; a failure propagates out and skips the launch, while the finally still
                // resets the flags.
                await _session.RegisterAsync(_settings, _client?.LastManifestVersion ?? string.Empty, _token);
            }

            var result = await _game.LaunchAsync(_settings, _token);
            if (!result.Success)
            {
                ShowNotification(result.Message, true);
                // Não abriu: verifica o cliente de novo.
                await CheckCoreAsync();
                return;
            }

            Status = "LINEAGE II INICIADO";
            ShowNotification(result.Message, false);
            _onGameStarted(_settings);
        }
        finally
        {
            // Runs on every path, including exceptions, so the buttons never stay disabled.
            IsLaunching = false;
            OnPropertyChanged(nameof(ClientCaption));
            IsBusy = false;
        }
    }

    /// <summary>Instalação automática (1ª abertura): procura uma instalação
    /// já existente e oferece usar essa pasta; senão pede a pasta da
    /// instalação. A partir daí o launcher instalado baixa o cliente.</summary>
    private async Task AutoInstallAsync()
    {
        // Returns silently without an installer or picker, unlike InstallAsync, which shows a
        // notice.
        if (_installer is null || _pickFolder is null)
        {
            return;
        }

        IsBusy = true;
        string? existing;
        try
        {
            Status = "PROCURANDO O ALVENIX NESTE COMPUTADOR…";
            // File or access errors during the search count as nothing found; IsBusy is released
            // before any dialog opens.
            existing = await _installer.FindExistingAsync(_settings, _token);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Falha ao procurar uma instalação existente.", exception);
            existing = null;
        }
        finally { IsBusy = false; }

        if (existing is not null)
        {
            _logger.Info($"Instalação do Alvenix encontrada em {existing}.");
            // Without a confirm callback, the found folder is used without asking.
            var answer = _confirmExisting is null ? true : _confirmExisting(existing);
            if (answer is null)
            {
                // Fechou a janelinha: a instalação fica para depois, sem
                // ninguém ficar travado na tela.
                _logger.Info("Instalação adiada pelo jogador.");
                Status = "CLIQUE EM JOGAR PARA ESCOLHER A PASTA E INSTALAR";
                return;
            }

            if (answer is true)
            {
                _logger.Info($"Usando o cliente existente em {existing}.");
                // Reusing an install makes Validate require zero free bytes.
                await InstallToAsync(existing, existing: true);
                return;
            }

            _logger.Info("O jogador escolheu outra pasta.");
        }

        Status = "ESCOLHA A PASTA DA INSTALAÇÃO";
        await InstallAsync();
        // InstallAsync returns without installing when the picker is cancelled, which leaves
        // NeedsInstall set and needs this hint.
        if (NeedsInstall && !_disposed) // ainda sem cliente instalado
        {
            Status = "CLIQUE EM JOGAR PARA ESCOLHER A PASTA E INSTALAR";
        }
    }

    /// <summary>Troca a pasta do jogo por outra. Pasta que já tem o cliente
    /// é reaproveitada; numa pasta vazia o cliente é baixado.</summary>
    private async Task ChooseFolderAsync()
    {
        if (_installer is null || _pickFolder is null)
        {
            ShowNotification("Escolher a pasta só está disponível no launcher baixado do site.", true);
            return;
        }

        // The current root is known only with the client updater; otherwise the picker starts at
        // the installer's default root.
        var current = _client?.Layout.GameRoot;
        var root = _pickFolder(current ?? _installer.DefaultInstallRoot);
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        // Full paths are compared without case and without trailing backslashes, so C:\Games\X\
        // and c:\games\x count as the same folder.
        if (current is not null && string.Equals(
                Path.GetFullPath(root).TrimEnd('\\'), Path.GetFullPath(current).TrimEnd('\\'),
                StringComparison.OrdinalIgnoreCase))
        {
            ShowNotification("O launcher já está usando esta pasta.", false);
            return;
        }

        // A folder that already holds a client is reused with no space requirement; any other
        // folder gets a fresh install.
        var existing = InstallerService.LooksLikeClient(root);
        _logger.Info(existing
            ? $"Pasta escolhida já tem o jogo: {root}"
            : $"Pasta escolhida para a instalação nova: {root}");
        await InstallToAsync(root, existing);
    }

    private async Task InstallAsync()
    {
        if (_installer is null || _pickFolder is null)
        {
            ShowNotification("A instalação só está disponível no launcher baixado do site.", true);
            return;
        }

        var root = _pickFolder(_installer.DefaultInstallRoot);
        if (string.IsNullOrWhiteSpace(root))
        {
            return;
        }

        // Picking a folder here always means a fresh install.
        await InstallToAsync(root, existing: false);
    }

    private async Task InstallToAsync(string root, bool existing)
    {
        if (_installer is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // Required space is zero when reusing, otherwise the last reported total, e.g. 0 if no
            // report ever needed an install.
            _installer.Validate(root, existing ? 0 : _installBytes);

            Status = "INSTALANDO O LAUNCHER…";
            var launcher = await _installer.PrepareAsync(root, _token);

            // Works on a copy, so _settings stays unchanged if preparing or saving throws.
            var saved = _settings.Copy();
            saved.InstallPath = root;
            saved.ShortcutsCreated = true;
            if (_saveSettings is not null)
            {
                await _saveSettings(saved);
            }

            // The new settings are adopted even when there is no save callback.
            _settings = saved;

            // O launcher instalado é aberto e baixa o cliente na pasta escolhida.
            _logger.Info("Instalação pronta. Abrindo o launcher instalado para baixar o cliente…");
            // The prepared launcher is started through the shell, with its own folder as the
            // working directory.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(launcher)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(launcher)!
            });
            // The same callback as a game launch is used after handing off to the installed
            // launcher.
            _onGameStarted(_settings);
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            _logger.Warning("Não foi possível instalar.", exception);
            ShowNotification(exception.Message, true);
            Status = "CLIQUE EM JOGAR PARA ESCOLHER A PASTA E INSTALAR";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task EditSettingsAsync()
    {
        IsBusy = true;
        try
        {
            // A null result means the player cancelled, and nothing changes.
            var saved = await _editSettings(_settings);
            if (saved is null)
            {
                return;
            }

            _settings = saved;
            // AnimationsEnabled reads from the settings, so it is raised by hand; TrimLogs applies
            // a possibly smaller log limit at once.
            OnPropertyChanged(nameof(AnimationsEnabled));
            TrimLogs();
            _logger.Info("Preferências salvas.");
            // The check reruns so that changed settings, such as AutoUpdate or the install path,
            // take effect.
            await CheckCoreAsync();
            ShowNotification("Configurações salvas.", false);
        }
        finally { IsBusy = false; }
    }

    private async Task OpenNewsAsync(NewsItem? item)
    {
        // Items without a URL are ignored.
        if (item is null || string.IsNullOrWhiteSpace(item.Url))
        {
            return;
        }

        if (!await _news.OpenAsync(item, _token))
        {
            ShowNotification("Não foi possível abrir esta notícia. Apenas links HTTP e HTTPS são permitidos.", true);
        }
    }

    private void OnLogEntry(object? sender, LogEntry entry)
    {
        if (_disposed)
        {
            return;
        }

        // Without an application, or while the dispatcher is shutting down, the entry is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            // From another thread, the call is re-posted to the UI thread and repeats these checks
            // there, because the bound Logs collection is changed only on that thread.
            dispatcher.BeginInvoke(new Action(() => OnLogEntry(sender, entry)));
            return;
        }

        Logs.Add(entry.Message);
        TrimLogs();
    }

    private void TrimLogs()
    {
        // Keeps the newest entries: with a limit of 200 and 201 entries, the oldest one is
        // removed; a limit of zero or less empties the list.
        while (Logs.Count > _settings.MaxVisibleLogEntries)
        {
            Logs.RemoveAt(0);
        }
    }

    private void ShowNotification(string message, bool error)
    {
        Notification = message;
        // The text is always updated; errors are always shown, other messages only when
        // notifications are enabled.
        NotificationVisible = error || _settings.NotificationsEnabled;
    }

    private void HandleError(Exception exception)
    {
        // A cancellation caused by shutdown is ignored; any other cancellation is reported like an
        // error.
        if (exception is OperationCanceledException && _lifetime.IsCancellationRequested)
        {
            return;
        }

        _logger.Error("Não foi possível concluir a operação.", exception);
        ShowNotification("Não foi possível concluir a operação. Consulte o log do launcher.", true);
        // Resets the busy and launching flags so the window is not left locked after a failure.
        IsBusy = false;
        IsLaunching = false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that late log entries and progress reports return early.
        _disposed = true;
        _poll?.Stop();
        _logger.EntryAdded -= OnLogEntry;
        // Cancel comes before Dispose so running operations, and any linked _transfer source, see
        // the cancellation.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
