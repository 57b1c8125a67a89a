/*
 * Loads the site's news from the first server candidate that answers, as a JSON array with
 * camel-case keys and yyyy-MM-dd dates; with no server answering the list is empty, so an offline
 * launcher still starts. Opens a news link in the browser, but only an absolute http or https URL.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <param name="settings">Read on every load, because the player can change the server.</param>
public sealed class NewsService(
    Func<LauncherSettings> settings,
    ILoggingService? logger = null,
    HttpClient? http = null,
    IProcessStarter? processStarter = null,
    LauncherConfigData? config = null,
    IReadOnlyList<string>? servers = null)
    : INewsService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly ILoggingService? _logger = logger;
    private readonly HttpClient _http = http ?? LauncherHttp.Client;
    private readonly IProcessStarter _processStarter = processStarter ?? new SystemProcessStarter();
    private readonly LauncherConfigData _config = config ?? LauncherConfig.Current;

    public async Task<IReadOnlyList<NewsItem>> LoadAsync(CancellationToken cancellationToken)
    {
        foreach (var server in servers ?? LauncherConfig.ServerCandidates(settings()))
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                await using var stream = await _http.GetStreamAsync(LauncherConfig.Combine(server, _config.NewsPath), timeout.Token)
                                                    .ConfigureAwait(false);
                return await JsonSerializer.DeserializeAsync<List<NewsItem>>(stream, JsonOptions, timeout.Token)
                                           .ConfigureAwait(false) ?? [];
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                _logger?.Warning($"Não foi possível carregar as notícias de {server}.", exception);
            }
        }

        return [];
    }

    public async Task<bool> OpenAsync(NewsItem item, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(item.Url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        try
        {
            await Task.Run(() => _processStarter.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }),
                           cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            _logger?.Warning("Não foi possível abrir a notícia no navegador.", exception);
            return false;
        }
    }
}
