/*
 * The launcher's start: loads the settings, works out where the launcher runs, creates the real
 * services, joins them in MainViewModel with the window callbacks and shows the main window. On
 * exit it disposes the view model and then the logger, so the log file gets every line.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using RalviVan.Core.Models;
using RalviVan.Core.Services;
using RalviVan.ViewModels;

namespace RalviVan;

public partial class App : Application
{
    private LoggingService? _logger;
    private MainViewModel? _viewModel;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var logger = _logger = new LoggingService();
        var settingsService = new SettingsService(logger);
        var settings = await settingsService.LoadAsync();

        // InstallerService.PrepareAsync puts the launcher in the client's system folder, beside L2.exe.
        var exeDirectory = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        var layout = string.Equals(Path.GetFileName(exeDirectory), "system", StringComparison.OrdinalIgnoreCase)
            ? new LauncherLayout(LauncherMode.Play, exeDirectory, Path.GetDirectoryName(exeDirectory), Environment.ProcessPath)
            : new LauncherLayout(LauncherMode.Setup, exeDirectory, null, null);

        var game = new GameLaunchService(logger);
        var updates = new ClientUpdateService(game, new ManifestService(logger), new ClientUpdater(logger),
            new SelfUpdater(logger, targetPath: SelfUpdater.DefaultTarget()), layout, logger);
        var news = new NewsService(() => _viewModel?.Settings ?? settings, logger);
        var viewModel = _viewModel = new MainViewModel(settings, game, updates, news, logger,
            editSettings: current => EditSettingsAsync(current, settingsService),
            onGameStarted: _ => Shutdown(),
            installer: new InstallerService(logger),
            pickFolder: PickFolder,
            saveSettings: edited => settingsService.SaveAsync(edited),
            onRestart: Shutdown,
            session: new LauncherSessionService(logger),
            confirmExisting: ConfirmExisting);

        MainWindow = new MainWindow { DataContext = viewModel };
        if (settings.StartMinimized)
        {
            MainWindow.WindowState = WindowState.Minimized;
        }

        MainWindow.Show();
        try
        {
            await viewModel.InitializeAsync();
        }
        catch (Exception exception)
        {
            // After the window closes the logger drops entries, so a cancelled start says nothing.
            logger.Error("Não foi possível inicializar o launcher.", exception);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _viewModel?.Dispose();
        _logger?.Dispose();
        base.OnExit(e);
    }

    private async Task<LauncherSettings?> EditSettingsAsync(LauncherSettings current, SettingsService settingsService)
    {
        var window = new SettingsWindow(current.Copy()) { Owner = MainWindow };
        if (window.ShowDialog() != true)
        {
            return null;
        }

        var edited = window.Settings.Normalize();
        await settingsService.SaveAsync(edited);
        return edited;
    }

    private static string? PickFolder(string start)
    {
        var dialog = new OpenFolderDialog { InitialDirectory = start, Title = "Escolha a pasta do Alvenix" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    private static bool? ConfirmExisting(string folder) =>
        MessageBox.Show($"Encontramos o Alvenix em {folder}.\n\nUsar esta pasta?", "RalviVan",
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch
        {
            MessageBoxResult.Yes => true,
            MessageBoxResult.No => false,
            _ => null
        };
}
