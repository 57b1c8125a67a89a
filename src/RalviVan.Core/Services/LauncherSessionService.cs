/*
 * Registers a launcher session by posting a signed form to each server candidate in order,
 * stopping at the first success status. Each attempt builds a fresh timestamp and random nonce and
 * reduces the manifest version to hex digits. It then signs the values with the configured secret
 * through Sign and sends the signature alongside them. A failure on one server is logged and the
 * next server is tried; only cancellation by the caller ends the loop early.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed class LauncherSessionService : ILauncherSessionService
{
    private readonly ILoggingService? _logger;
    private readonly HttpClient _http;
    private readonly LauncherConfigData _config;
    private readonly IReadOnlyList<string>? _servers;
    private readonly Version _version;

    /// <summary>
    /// A null argument falls back to the shared client, the embedded config, candidates taken from
    /// the settings, or the current version.
    /// </summary>
    public LauncherSessionService(ILoggingService? logger = null, HttpClient? http = null,
        LauncherConfigData? config = null, IReadOnlyList<string>? servers = null, Version? version = null)
    {
        _logger = logger;
        _http = http ?? LauncherHttp.Client;
        _config = config ?? LauncherConfig.Current;
        _servers = servers;
        _version = version ?? LauncherConfig.CurrentVersion;
    }

    /// <summary>
    /// Computes HMAC-SHA256 over the UTF-8 string "timestamp|version|manifest|nonce", so the server
    /// must rebuild that exact string; for example 100, "1.2.3", "ab" and "cd" hash
    /// "100|1.2.3|ab|cd". The result is always 64 lowercase hex characters.
    /// </summary>
    public static string Sign(string secret, long timestamp, string version, string manifest, string nonce)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(
            $"{timestamp}|{version}|{manifest}|{nonce}"))).ToLowerInvariant();
    }

    public async Task<bool> RegisterAsync(LauncherSettings settings, string? manifestVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrEmpty(_config.SessionSecret))
        {
            return false;
        }

        // An injected list replaces the candidates from settings; an empty list means no attempt
        // and a false result.
        var servers = _servers ?? LauncherConfig.ServerCandidates(settings);
        foreach (var server in servers)
        {
            try
            {
                var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Eight random bytes give a 16-character lowercase nonce, new for every server
                // attempt.
                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                var version = _version.ToString(3);
                // Non-hex characters are dropped, so "v1.2-AB" becomes "12ab"; a null manifest
                // version is sent and signed as an empty string.
                var manifest = new string((manifestVersion ?? string.Empty).Where(Uri.IsHexDigit).ToArray()).ToLowerInvariant();
                var body = new Dictionary<string, string>
                {
                    ["ts"] = timestamp.ToString(),
                    ["ver"] = version,
                    ["mv"] = manifest,
                    ["nonce"] = nonce,
                    ["sig"] = Sign(_config.SessionSecret, timestamp, version, manifest, nonce)
                };
                using var content = new FormUrlEncodedContent(body);

                // Limits each attempt to 8 seconds while still honouring the caller's token;
                // disposal at the end of each iteration stops that attempt's timer.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                using var response = await _http.PostAsync(LauncherConfig.Combine(server, _config.SessionPath), content,
                        timeout.Token).ConfigureAwait(false);
                // A non-success status is not logged and just moves on to the next server.
                if (response.IsSuccessStatusCode)
                {
                    _logger?.Info("Sessão do launcher registrada no servidor.");
                    return true;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                                  or System.Text.Json.JsonException)
            {
                // A TaskCanceledException comes either from the 8-second limit or from the caller;
                // only the caller's token ends the loop, while a timeout moves on to the next
                // server.
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                _logger?.Warning($"Não foi possível registrar a sessão do launcher em {server}.", exception);
            }
        }

        // Reached when every server failed or none was listed.
        return false;
    }
}
