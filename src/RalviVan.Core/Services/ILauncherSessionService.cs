/*
 * Registers a signed launcher session with the server before the game starts.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface ILauncherSessionService
{
    Task<bool> RegisterAsync(LauncherSettings settings, string? manifestVersion,
        CancellationToken cancellationToken = default);
}
