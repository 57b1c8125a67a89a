/*
 * The stage that an install, update or check has reached, carried by every UpdateProgress.
 */
namespace RalviVan.Core.Models;

public enum UpdateState
{
    Idle,
    CheckingFiles,
    Downloading,
    ApplyingUpdates,
    Ready,
    Error
}
