/*
 * Compares a client folder with a manifest and downloads what differs.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface IClientUpdater
{
    Task<UpdatePlan> PlanAsync(string root, ClientManifest manifest, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken);

    Task ApplyAsync(UpdatePlan plan, string server, IProgress<UpdateProgress>? progress,
        CancellationToken cancellationToken);
}
