/*
 * Provides one lazily created HttpClient for the whole launcher, so connections are pooled and
 * reused; pooled connections are replaced after ten minutes, and a connect attempt is limited to
 * ten seconds.
 */
using System.Net;

namespace RalviVan.Core.Services;

/// <summary>Cliente compartilhado, com conexões reaproveitadas e limites para estados travados de conexão.</summary>
public static class LauncherHttp
{
    private static readonly Lazy<HttpClient> Shared = new(() =>
    {
        var client = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(10)
        })
        {
            // Downloads são cancelados pelo operador; leituras avulsas colocam limite no CancellationTokenSource.
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("RalviVan/" + LauncherConfig.CurrentVersion.ToString(3));
        return client;
    });

    public static HttpClient Client => Shared.Value;
}
