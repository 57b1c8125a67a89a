/*
 * Installs the launcher into a client folder: finds a client already on this computer, checks that
 * a chosen folder is a full path with room for the client, copies the running launcher into the
 * folder's system subfolder and puts a shortcut to it on the desktop. The installed launcher then
 * downloads the client itself.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <param name="launcherSource">The launcher to copy; by default the running one.</param>
/// <param name="desktopDirectory">Where the shortcut goes; by default the user's desktop.</param>
public sealed class InstallerService(
    ILoggingService? logger = null,
    string? launcherSource = null,
    string? desktopDirectory = null)
    : IInstallerService
{
    private readonly ILoggingService? _logger = logger;

    /// <summary>Under the user's profile, so installing needs no administrator rights.</summary>
    public string DefaultInstallRoot { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Alvenix");

    /// <summary>A client has its executable in its system folder.</summary>
    public static bool LooksLikeClient(string root) => File.Exists(Path.Combine(root, "system", "L2.exe"));

    public Task<string?> FindExistingAsync(LauncherSettings settings, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Lazy, so the drives are looked at only when neither known folder holds a client.
        var candidates = new[] { settings.InstallPath, DefaultInstallRoot }
                         .OfType<string>()
                         .Concat(DriveInfo.GetDrives()
                                          .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                                          .Select(drive => Path.Combine(drive.RootDirectory.FullName, "Alvenix")));
        return Task.Run(() => candidates.FirstOrDefault(LooksLikeClient), cancellationToken);
    }

    public void Validate(string root, long requiredBytes)
    {
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException("Escolha uma pasta completa, com a letra do disco (por exemplo C:\\Alvenix).",
                                        nameof(root));
        }

        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        if (drive.AvailableFreeSpace < requiredBytes)
        {
            throw new IOException($"Espaço insuficiente em {drive.Name}: o cliente precisa de " +
                                  $"{ClientUpdater.FormatBytes(requiredBytes)} livres.");
        }
    }

    public async Task<string> PrepareAsync(string root, CancellationToken cancellationToken)
    {
        var system = Directory.CreateDirectory(Path.Combine(Path.GetFullPath(root), "system")).FullName;
        var target = Path.Combine(system, "RalviVan.exe");
        var source = launcherSource ?? Environment.ProcessPath
                     ?? throw new IOException("Não foi possível localizar o launcher em execução.");
        if (!string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase))
        {
            await Task.Run(() => File.Copy(source, target, overwrite: true), cancellationToken).ConfigureAwait(false);
        }

        // A plain Internet shortcut opens the launcher from the desktop without any COM.
        var shortcut = Path.Combine(desktopDirectory ?? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                    "Alvenix.url");
        await File.WriteAllTextAsync(shortcut,
                                     $"[InternetShortcut]\r\nURL={new Uri(target).AbsoluteUri}\r\n" +
                                     $"WorkingDirectory={system}\r\nIconFile={target}\r\nIconIndex=0\r\n",
                                     cancellationToken).ConfigureAwait(false);
        _logger?.Info($"Launcher instalado em {system}.");
        return target;
    }
}
