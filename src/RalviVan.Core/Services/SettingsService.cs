/*
 * Loads and saves the launcher preferences as indented camel-case JSON in settings.json inside the
 * data directory. One semaphore per instance lets only one load or save run at a time. A missing,
 * oversized, unreadable or malformed file loads as default settings. Saving writes a normalized
 * snapshot to a unique temporary file and then moves it over settings.json, so the old file stays
 * whole until the new one is complete. Save failures are logged and rethrown.
 */
using System.Text.Json;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed class SettingsService(ILoggingService? logger = null, string? dataDirectory = null)
    : ISettingsService
{
    /// <summary>
    /// Shared by both methods. Case-insensitive reading accepts property names that differ only in
    /// case from the camel-case output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
                                                                {
                                                                    PropertyNamingPolicy =
                                                                        JsonNamingPolicy.CamelCase,
                                                                    PropertyNameCaseInsensitive = true,
                                                                    WriteIndented = true
                                                                };

    /// <summary>
    /// An initial and maximum count of one makes this a mutual-exclusion lock that holds across
    /// awaits. It guards only this instance, not other processes.
    /// </summary>
    private readonly SemaphoreSlim _access = new(1, 1);
    private readonly ILoggingService? _logger = logger;

    public string DataDirectory { get; } = Path.GetFullPath(dataDirectory
                                                            ?? Path.Combine(
                                                                Environment.GetFolderPath(Environment
                                                                   .SpecialFolder.LocalApplicationData),
                                                                "RalviVan"));

    /// <summary>
    /// Built from the same argument as DataDirectory, so the file always sits directly in that
    /// directory.
    /// </summary>
    public string SettingsPath { get; } = Path.Combine(
        Path.GetFullPath(dataDirectory
                         ?? Path.Combine(
                             Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             "RalviVan")), "settings.json");

    public async Task<LauncherSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // The wait happens before the try, so a wait cancelled here throws without reaching the
        // finally and never releases a slot it did not take.
        await _access.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!File.Exists(SettingsPath))
            {
                // The directory is not created here; only SaveAsync creates it.
                return new LauncherSettings();
            }

            // Arquivo pertence ao usuário na %LocalAppData%, mas trate como entrada não confiável.
            if (new FileInfo(SettingsPath).Length > 1024 * 1024)
            {
                // The limit is 1,048,576 bytes. Throwing a JsonException sends an oversized file
                // into the same catch as bad JSON, which returns defaults.
                throw new JsonException("Arquivo de preferências excedeu o limite de tamanho.");
            }

            await using var stream = new FileStream(SettingsPath, FileMode.Open, FileAccess.Read,
                                                     FileShare.Read, bufferSize: 4096,
                                                     FileOptions.Asynchronous |
                                                     FileOptions.SequentialScan);
            var settings = await JsonSerializer
                               .DeserializeAsync<LauncherSettings>(stream, JsonOptions,
                                                                   cancellationToken)
                               .ConfigureAwait(false);
            // A file holding only the JSON literal null deserializes to null, so defaults are
            // used; Normalize runs on every successfully read result.
            return (settings ?? new LauncherSettings()).Normalize();
        }
        catch (Exception ex) when (ex is IOException
                                        or UnauthorizedAccessException
                                        or JsonException)
        {
            _logger?.Warning("Não foi possível ler as preferências. Os valores padrão foram carregados.",
                             ex);
            // The unreadable file stays on disk until the next successful save replaces it.
            return new LauncherSettings();
        }
        finally
        {
            _access.Release();
        }
    }

    public async Task SaveAsync(LauncherSettings settings,
                                CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The snapshot is built before the lock is awaited, and the snapshot, not the caller's
        // object, is what gets serialized.
        var snapshot = settings.Copy().Normalize();

        await _access.WaitAsync(cancellationToken).ConfigureAwait(false);
        string? temporaryPath = null;
        try
        {
            Directory.CreateDirectory(DataDirectory);
            // The N format gives 32 hex digits without dashes, so each save uses a fresh name, and
            // CreateNew below fails instead of reusing an existing file.
            temporaryPath = Path.Combine(DataDirectory, $"settings.{Guid.NewGuid():N}.tmp");

            // WriteThrough asks the OS to push writes to disk. The block disposes the stream, so
            // the file is closed before it is moved.
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew,
                                                      FileAccess.Write, FileShare.None,
                                                      bufferSize: 4096,
                                                      FileOptions.Asynchronous |
                                                      FileOptions.WriteThrough))
            {
                await JsonSerializer.SerializeAsync(stream, snapshot, JsonOptions,
                                                    cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // A cancel that arrives after writing stops here; the finally then deletes the
            // temporary file and settings.json stays untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // The temporary file and the target share a directory, so the complete new file takes
            // the old one's place in a single rename.
            File.Move(temporaryPath, SettingsPath, overwrite: true);
            // Clearing the path marks success, so the finally does not try to delete a file that
            // is now settings.json.
            temporaryPath = null;
        }
        catch (Exception ex) when (ex is IOException
                                        or UnauthorizedAccessException
                                        or JsonException)
        {
            // Unlike LoadAsync, a save error is rethrown after logging so the caller learns the
            // preferences were not stored. Cancellation is not logged, but it still passes through
            // the finally.
            _logger?.Error("Não foi possível salvar as preferências do launcher.", ex);
            throw;
        }
        finally
        {
            if (temporaryPath is not null)
            {
                try
                {
                    // Cleanup errors are swallowed so they cannot replace the exception that
                    // caused the failure.
                    File.Delete(temporaryPath);
                }
                catch (IOException) {}
                catch (UnauthorizedAccessException) {}
            }

            // Released last, so no other load or save starts until the temporary file has been
            // dealt with.
            _access.Release();
        }
    }
}
