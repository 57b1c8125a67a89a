/*
 * Finds, checks and prepares the folder that the client is installed into.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface IInstallerService
{
    string DefaultInstallRoot { get; }

    Task<string?> FindExistingAsync(LauncherSettings settings, CancellationToken cancellationToken);

    void Validate(string root, long requiredBytes);

    Task<string> PrepareAsync(string root, CancellationToken cancellationToken);
}
