using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <summary>
/// A manifest file that still has to be fetched, with the local path it goes to.
/// </summary>
/// <param name="File">The manifest file to fetch.</param>
/// <param name="FullPath">The destination path.</param>
/// <param name="Missing">
/// True when the destination doesn't exist at all, false when it exists but doesn't match.
/// </param>
public sealed record PlannedFile(
    ManifestFile File,
    string FullPath,
    bool Missing);

/// <summary>
/// The pending state of a launcher directory relative to its manifest.
/// </summary>
/// <param name="Root">The full path of the launcher directory.</param>
/// <param name="Manifest">The manifest the plan is built against.</param>
/// <param name="Downloads">The files still missing or out of date.</param>
/// <param name="DownloadBytes">The total number of bytes to download.</param>
/// <param name="Deletes">
/// The files on disk the manifest doesn't know about, as relative paths.
/// </param>
public sealed record UpdatePlan(
    string Root,
    ClientManifest Manifest,
    IReadOnlyList<PlannedFile> Downloads,
    long DownloadBytes,
    IReadOnlyList<string> Deletes)
{
    /// <summary>True when the directory already matches the manifest: nothing to download, nothing to delete.</summary>
    public bool IsEmpty => Downloads.Count == 0 && Deletes.Count == 0;
}
