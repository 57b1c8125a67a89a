/*
 * An update service that keeps the whole client in step with the server's manifest and can be told
 * whether to download what is missing.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface IClientUpdateService : IUpdateService
{
    LauncherLayout Layout { get; }

    string LastManifestVersion { get; }

    Task<UpdateProgress> UpdateAsync(LauncherSettings settings, bool apply, IProgress<UpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
