/*
 * Reads the launcher configuration and public key from resources embedded in this assembly, each
 * loaded once on first access, and builds the ordered list of server base addresses that other
 * services try in turn. A server address set by the user comes first, followed by the built-in
 * servers with duplicates removed. If the config resource is missing or is malformed JSON, the
 * result is a record with its default paths and no servers instead of an exception.
 */
using System.Reflection;
using System.Text.Json;
using RalviVan.Core.Models;

namespace RalviVan.Core.Services;

/// <summary>Configuração embutida no launcher publicado e compartilhada entre plataformas.</summary>
public sealed record LauncherConfigData
{
    /// <summary>
    /// Empty by default, so without a config resource only a server address set by the user can be
    /// tried.
    /// </summary>
    public string[] Servers { get; init; } = [];
    public string StatusPath { get; init; } = "index.php?p=api&r=launcher";
    public string ManifestPath { get; init; } = "launcher/manifest.json";
    public string SignaturePath { get; init; } = "launcher/manifest.sig";
    public string NewsPath { get; init; } = "index.php?p=api&r=news";
    public string SessionPath { get; init; } = "index.php?p=api&r=launcher_session";
    /// <summary>
    /// When empty, LauncherSessionService.RegisterAsync returns false without contacting any
    /// server.
    /// </summary>
    public string SessionSecret { get; init; } = string.Empty;
}

/// <summary>Acesso à configuração e à chave pública, sem duplicá-las em cada plataforma.</summary>
public static class LauncherConfig
{
    private const string ConfigResource = "RalviVan.Core.Resources.launcher.config.json";
    private const string KeyResource = "RalviVan.Core.Resources.launcher_public.pem";

    /// <summary>
    /// Lazy in its default thread-safe mode runs each loader at most once, even under concurrent
    /// first access.
    /// </summary>
    private static readonly Lazy<LauncherConfigData> Data = new(LoadConfig);
    private static readonly Lazy<string> Key = new(() => ReadResource(KeyResource) ?? string.Empty);

    public static LauncherConfigData Current => Data.Value;
    public static string PublicKeyPem => Key.Value;

    /// <summary>
    /// Prefers the entry assembly's version, then this assembly's, and finally 1.0.0.
    /// </summary>
    public static Version CurrentVersion =>
        (Assembly.GetEntryAssembly() ?? typeof(LauncherConfig).Assembly).GetName().Version ?? new Version(1, 0, 0);

    public static IReadOnlyList<string> ServerCandidates(LauncherSettings settings)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings?.ServerUrl))
        {
            candidates.Add(settings.ServerUrl.Trim().TrimEnd('/'));
        }

        foreach (var server in Current.Servers)
        {
            var normalized = server.Trim().TrimEnd('/');
            if (normalized.Length > 0 && !candidates.Contains(normalized, StringComparer.OrdinalIgnoreCase))
            {
                candidates.Add(normalized);
            }
        }

        return candidates;
    }

    public static string Combine(string server, string path) => server.TrimEnd('/') + "/" + path.TrimStart('/');

    private static LauncherConfigData LoadConfig()
    {
        try
        {
            using var stream = typeof(LauncherConfig).Assembly.GetManifestResourceStream(ConfigResource);
            // Names match case-insensitively, so camelCase JSON keys fill these properties; a JSON
            // null also falls back to the defaults.
            return stream is null
                ? new LauncherConfigData()
                : JsonSerializer.Deserialize<LauncherConfigData>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                  ?? new LauncherConfigData();
        }
        catch (JsonException)
        {
            return new LauncherConfigData();
        }
    }

    private static string? ReadResource(string name)
    {
        using var stream = typeof(LauncherConfig).Assembly.GetManifestResourceStream(name);
        if (stream is null)
        {
            return null;
        }

        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
