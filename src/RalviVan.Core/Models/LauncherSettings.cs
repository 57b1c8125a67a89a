/*
 * Mutable user preferences with defaults, a copy helper and an in-place cleanup step. Normalize
 * edits this same instance and returns it, so call it before reading values that must be within
 * range.
 */
namespace RalviVan.Core.Models;

public sealed record LauncherSettings
{
    public bool MinimizeAfterLaunch { get; set; }

    public bool CloseAfterLaunch { get; set; } = true;

    public bool StartMinimized { get; set; }

    public bool AnimationsEnabled { get; set; } = true;

    public bool NotificationsEnabled { get; set; } = true;

    public bool AdvancedMode { get; set; }

    public string? ExecutablePath { get; set; }

    public int MaxVisibleLogEntries { get; set; } = 4;

    public bool AutoUpdate { get; set; } = true;

    public string? ServerUrl { get; set; }

    public string? InstallPath { get; set; }

    public bool ShortcutsCreated { get; set; }

    /// <summary>
    /// Both copies share no mutable state, because every property is a bool, an int or an immutable
    /// string.
    /// </summary>
    public LauncherSettings Copy()
        => this with { };

    public LauncherSettings Normalize()
    {
        // This overrides any stored choice: launching always closes the launcher and never
        // minimizes it.
        CloseAfterLaunch = true;
        MinimizeAfterLaunch = false;
        // For example, 0 becomes 1 and 20 becomes 12.
        MaxVisibleLogEntries = Math.Clamp(MaxVisibleLogEntries, 1, 12);
        ExecutablePath = string.IsNullOrWhiteSpace(ExecutablePath) ? null : ExecutablePath.Trim();
        // Null or blank becomes null, and every trailing slash is stripped, so " host// " becomes
        // "host".
        ServerUrl = string.IsNullOrWhiteSpace(ServerUrl) ? null : ServerUrl.Trim().TrimEnd('/');
        InstallPath = string.IsNullOrWhiteSpace(InstallPath) ? null : InstallPath.Trim();
        return this;
    }
}
