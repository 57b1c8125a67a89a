/*
 * Checks whether the game can be played, reporting progress on the way.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface IUpdateService
{
    Task<UpdateProgress> CheckAsync(LauncherSettings settings, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
