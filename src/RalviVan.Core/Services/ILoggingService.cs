/*
 * The log that every service and the main window write to; EntryAdded hands each new entry to the
 * window's log list.
 */
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public interface ILoggingService
{
    event EventHandler<LogEntry>? EntryAdded;

    void Info(string message);

    void Warning(string message, Exception? exception = null);

    void Error(string message, Exception? exception = null);
}
