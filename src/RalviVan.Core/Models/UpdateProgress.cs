/*
 * An immutable progress snapshot for install or update, combining state, file and byte counts,
 * speed, a message and readiness flags. Each report is a new instance built with init setters.
 */
namespace RalviVan.Core.Models;

public sealed record UpdateProgress
{
    public UpdateState State { get; init; }

    public double Percent { get; init; }

    public int ProcessedFiles { get; init; }

    public int TotalFiles { get; init; }

    public string CurrentFile { get; init; } = string.Empty;

    public long ReceivedBytes { get; init; }

    public long TotalBytes { get; init; }

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// These flags are set independently, and nothing here keeps them consistent with State.
    /// </summary>
    public bool GameReady { get; init; }

    public bool NeedsInstall { get; init; }

    public bool UpdateAvailable { get; init; }

    public bool RestartRequired { get; init; }

    public long BytesPerSecond { get; init; }
}
