/*
 * Describes where the launcher runs; Mode decides whether ClientUpdateService offers a full
 * install or updates the client under GameRoot.
 */
namespace RalviVan.Core.Services;

/// <summary>
/// Where the launcher is running from, and what it is meant to manage.
/// </summary>
public enum LauncherMode
{
    /// <summary>Run from a player copy that already has an install next to it.</summary>
    Play,

    /// <summary>The installer itself. The client still has to be installed.</summary>
    Setup
}

public sealed record LauncherLayout(
    LauncherMode Mode,
    string ExeDirectory,
    string? GameRoot,
    string? InstalledLauncher);
