/*
 * An immutable log line whose display text shows only the message, without timestamp or level.
 */
namespace RalviVan.Core.Models;

public sealed record LogEntry(DateTimeOffset Timestamp, LogLevel Level, string Message)
{
    public string DisplayText => Message;
}
