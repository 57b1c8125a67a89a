/*
 * Pairs a loaded manifest with its source server and a from-cache flag.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed record ManifestResult(ClientManifest Manifest, string Server, bool FromCache);
