/*
 * Replaces the running launcher when the manifest names a newer one.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface ISelfUpdater
{
    Task<bool> TryUpdateAsync(ClientManifest manifest, string? server, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken = default);
}
