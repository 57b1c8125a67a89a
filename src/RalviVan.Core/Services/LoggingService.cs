/*
 * Keeps a bounded in-memory history of recent log entries and appends each entry in the background
 * to a file per day. Write updates the history under a lock, queues the entry on an unbounded
 * channel, and then notifies EntryAdded subscribers synchronously. One writer task, started in the
 * constructor, drains the channel in order. FlushAsync queues a barrier behind the pending entries
 * and waits for the writer to reach it; disposal completes the channel and waits until the queued
 * entries are written.
 */
using System.Text;
using System.Threading.Channels;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed class LoggingService : ILoggingService, IDisposable, IAsyncDisposable
{
    private readonly object _historyLock = new();
    private readonly Queue<LogEntry> _history = new();
    /// <summary>
    /// Synchronous continuations are off, so TryWrite never runs the writer loop on the thread of
    /// the code that is logging.
    /// </summary>
    private readonly Channel<PendingEntry> _pending = Channel.CreateUnbounded<PendingEntry>(new UnboundedChannelOptions
    {
        SingleReader = true,
        AllowSynchronousContinuations = false
    });
    private readonly Task _writer;
    private readonly int _maxRecentEntries;
    /// <summary>
    /// 0 while open and 1 once disposal has begun; it changes only through Interlocked.Exchange.
    /// </summary>
    private int _disposed;

    public string LogDirectory { get; }
    public event EventHandler<LogEntry>? EntryAdded;

    public LoggingService(string? dataDirectory = null, int maxRecentEntries = 100)
    {
        // A limit of 0 keeps one entry, and 5000 keeps 1000.
        _maxRecentEntries = Math.Clamp(maxRecentEntries, 1, 1000);
        // GetFullPath turns a relative directory into an absolute one against the current
        // directory at construction time.
        LogDirectory = Path.Combine(Path.GetFullPath(dataDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalviVan")), "logs");
        _writer = Task.Run(WritePendingAsync);
    }

    public IReadOnlyList<LogEntry> RecentEntries
    {
        // Returns a copy, so callers can enumerate it while other threads keep logging.
        get { lock (_historyLock) { return _history.ToArray(); } }
    }

    public void Info(string message) => Write(LogLevel.Information, message, null);
    public void Warning(string message, Exception? exception = null) => Write(LogLevel.Warning, message, exception);
    public void Error(string message, Exception? exception = null) => Write(LogLevel.Error, message, exception);

    private void Write(LogLevel level, string message, Exception? exception)
    {
        // After disposal begins, entries are dropped completely: they are neither kept in history
        // nor raised to subscribers.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        // Line breaks become spaces so each message stays on one file line; exception text,
        // appended separately, can still span lines.
        var entry = new LogEntry(DateTimeOffset.Now, level, message.Replace('\r', ' ').Replace('\n', ' '));
        lock (_historyLock)
        {
            _history.Enqueue(entry);
            // With a limit of 100, the 101st entry evicts the oldest one.
            while (_history.Count > _maxRecentEntries)
            {
                _history.Dequeue();
            }
        }

        // This fails only once disposal has completed the channel; the entry is then in the
        // history but never reaches the file.
        _pending.Writer.TryWrite(new PendingEntry(entry, exception));
        var handlers = EntryAdded;
        if (handlers is not null)
        {
            foreach (EventHandler<LogEntry> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, entry);
                }
                catch
                {
                    // Um assinante com falha não deve interromper o registro.
                }
            }
        }
    }

    /// <summary>Garante que entradas já notificadas chegaram ao arquivo em ordem, mesmo sob escrita intensa.</summary>
    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var barrier = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // A failed write means the channel is completed, so waiting for the writer task covers
        // everything queued before that.
        if (!_pending.Writer.TryWrite(new PendingEntry(null, null, barrier)))
        {
            await _writer.WaitAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await barrier.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private async Task WritePendingAsync()
    {
        await foreach (var pending in _pending.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            // A barrier is reached only after every earlier entry was appended, because the single
            // reader handles the channel in order.
            if (pending.Barrier is not null)
            {
                pending.Barrier.TrySetResult();
                continue;
            }

            var entry = pending.Entry!;
            try
            {
                Directory.CreateDirectory(LogDirectory);
                // The day comes from the entry's own local timestamp, not from when the entry is
                // written, so a late write still goes to that entry's day file.
                var file = Path.Combine(LogDirectory, $"launcher-{entry.Timestamp:yyyy-MM-dd}.log");
                var text = $"{entry.Timestamp:O} [{entry.Level}] {entry.Message}{Environment.NewLine}";
                if (pending.Exception is not null)
                {
                    text += pending.Exception + Environment.NewLine;
                }

                await File.AppendAllTextAsync(file, text, Encoding.UTF8).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Falha de armazenamento não deve impedir o launcher.
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call completes the channel; later calls just await the same writer task.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            _pending.Writer.TryComplete();
        }

        await _writer.ConfigureAwait(false);
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Holds either a log entry with an optional exception or, when Barrier is set, a flush marker
    /// with no entry.
    /// </summary>
    private sealed record PendingEntry(LogEntry? Entry, Exception? Exception = null, TaskCompletionSource? Barrier = null);
}
