/*
 * Fetches the client manifest and its signature from each server candidate in order, verifies the
 * RSA signature over the exact bytes received and keeps a copy of both in the data directory. A
 * server that fails is logged and the next one is tried; only the caller's cancellation ends the
 * loop. When no server answers, the kept copy is verified again and returned as from cache.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

public sealed class ManifestService(
    ILoggingService? logger = null,
    HttpClient? http = null,
    LauncherConfigData? config = null,
    IReadOnlyList<string>? servers = null,
    string? dataDirectory = null,
    string? publicKeyPem = null)
    : IManifestService
{
    private readonly ILoggingService? _logger = logger;
    private readonly HttpClient _http = http ?? LauncherHttp.Client;
    private readonly LauncherConfigData _config = config ?? LauncherConfig.Current;
    /// <summary>An injected list replaces the candidates taken from the settings.</summary>
    private readonly IReadOnlyList<string>? _servers = servers;
    private readonly string _publicKeyPem = publicKeyPem ?? LauncherConfig.PublicKeyPem;

    private readonly string _dataDirectory = Path.GetFullPath(dataDirectory
                                                              ?? Path.Combine(
                                                                  Environment.GetFolderPath(Environment
                                                                      .SpecialFolder.LocalApplicationData),
                                                                  "RalviVan"));

    public async Task<ManifestResult?> FetchAsync(LauncherSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var manifestPath = Path.Combine(_dataDirectory, "manifest.json");
        var signaturePath = Path.Combine(_dataDirectory, "manifest.sig");
        foreach (var server in _servers ?? LauncherConfig.ServerCandidates(settings))
        {
            try
            {
                // Each server gets 20 seconds while the caller's token still applies.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(20));
                var json = await _http.GetByteArrayAsync(LauncherConfig.Combine(server, _config.ManifestPath), timeout.Token)
                                      .ConfigureAwait(false);
                var signature = await _http.GetStringAsync(LauncherConfig.Combine(server, _config.SignaturePath), timeout.Token)
                                           .ConfigureAwait(false);
                var manifest = Verify(json, signature);
                Keep(manifestPath, json, signaturePath, signature);
                _logger?.Info($"Manifesto {manifest.Version} recebido de {server}.");
                return new ManifestResult(manifest, server, false);
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException
                                                  or InvalidDataException or FormatException or CryptographicException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException(cancellationToken);
                }

                _logger?.Warning($"Não foi possível obter o manifesto em {server}.", exception);
            }
        }

        try
        {
            if (!File.Exists(manifestPath) || !File.Exists(signaturePath))
            {
                return null;
            }

            var cached = Verify(await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false),
                                await File.ReadAllTextAsync(signaturePath, cancellationToken).ConfigureAwait(false));
            _logger?.Warning($"Usando o manifesto guardado (versão {cached.Version}).");
            return new ManifestResult(cached, string.Empty, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException
                                              or InvalidDataException or FormatException or CryptographicException)
        {
            _logger?.Warning("O manifesto guardado não pôde ser usado.", exception);
            return null;
        }
    }

    /// <summary>manifest.sig holds the base64 RSA PKCS#1 v1.5 SHA-256 signature of manifest.json.</summary>
    private ClientManifest Verify(byte[] json, string signature)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(_publicKeyPem);
        if (!rsa.VerifyData(json, Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256,
                            RSASignaturePadding.Pkcs1))
        {
            throw new InvalidDataException("A assinatura do manifesto não confere.");
        }

        return JsonSerializer.Deserialize<ClientManifest>(json)
               ?? throw new InvalidDataException("O manifesto está vazio.");
    }

    /// <summary>A copy that can't be written only costs the offline fallback.</summary>
    private void Keep(string manifestPath, byte[] json, string signaturePath, string signature)
    {
        try
        {
            Directory.CreateDirectory(_dataDirectory);
            File.WriteAllBytes(manifestPath, json);
            File.WriteAllText(signaturePath, signature);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.Warning("Não foi possível guardar o manifesto.", exception);
        }
    }
}
