/*
 * Loads and saves the player's launcher settings.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface ISettingsService
{
    Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(LauncherSettings settings, CancellationToken cancellationToken = default);
}
