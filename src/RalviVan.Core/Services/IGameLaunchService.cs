/*
 * Finds and starts the game executable.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface IGameLaunchService
{
    string ResolveExecutablePath(LauncherSettings settings);

    Task<GameLaunchResult> LaunchAsync(LauncherSettings settings, CancellationToken cancellationToken = default);
}
