/*
 * The severity of a log entry, written into each log file line.
 */
namespace RalviVan.Core.Models;

public enum LogLevel
{
    Information,
    Warning,
    Error
}
