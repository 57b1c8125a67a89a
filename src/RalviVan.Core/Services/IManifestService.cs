/*
 * Fetches the signed client manifest; null means that no server answered and nothing was kept.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface IManifestService
{
    Task<ManifestResult?> FetchAsync(LauncherSettings settings, CancellationToken cancellationToken = default);
}
