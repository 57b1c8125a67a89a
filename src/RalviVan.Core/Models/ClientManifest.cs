/*
 * Defines the JSON shape of the client manifest as immutable records whose properties map to fixed
 * JSON keys. Every string and list has a non-null default, so keys missing from the file yield
 * empty values rather than nulls; only Launcher can be null. SelfUpdater reads the Launcher
 * entry's version, URL, SHA-256 and size to decide on a self-update and to verify it.
 */
using System.Text.Json.Serialization;

namespace RalviVan.Core.Models;

/// <summary>
///     Retrato do cliente publicado no servidor de atualização (<c>manifest.json</c>, gerado pela
///     build). O launcher baixa o que está faltando e mantém o jogo exatamente como o manifesto diz.
/// </summary>
public sealed record ClientManifest
{
    /// <summary>Versão do contrato do manifesto.</summary>
    [JsonPropertyName("schema")]
    public int Schema { get; init; } = 1;

    /// <summary>Versão do cliente (data da build), ex.: <c>1.0.20260716</c>.</summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// Kept as a raw string; it is not parsed into a date here.
    /// </summary>
    [JsonPropertyName("generated")]
    public string Generated { get; init; } = string.Empty;

    /// <summary>Prefixo (no servidor) onde os arquivos do cliente estão publicados.</summary>
    [JsonPropertyName("clientUrl")]
    public string ClientUrl { get; init; } = "launcher/client/";

    /// <summary>
    /// Taken as written; nothing here checks it against the file sizes, or FileCount against the
    /// length of Files.
    /// </summary>
    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    [JsonPropertyName("fileCount")]
    public int FileCount { get; init; }

    /// <summary>Caminhos (relativos ao cliente) removidos em versões antigas e que sobraram na
    /// máquina do jogador.</summary>
    [JsonPropertyName("delete")]
    public List<string> Delete { get; init; } = [];

    /// <summary>O launcher em si: permite substituição silenciosa, sem a pessoa baixar nada.
    /// <c>null</c> quando a build não embutiu o executável.</summary>
    [JsonPropertyName("launcher")]
    public ManifestLauncher? Launcher { get; init; }

    [JsonPropertyName("files")]
    public List<ManifestFile> Files { get; init; } = [];
}

/// <summary>O executável do launcher publicado no servidor.
/// Amarrado ao manifesto: o próprio arquivo é conferido por SHA-256 antes de aplicado.</summary>
public sealed record ManifestLauncher
{
    /// <summary>
    /// Must parse as a System.Version for SelfUpdater to act on it; an unparseable value means no
    /// update.
    /// </summary>
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    /// <summary>
    /// SelfUpdater combines it with the server address through LauncherConfig.Combine; an empty or
    /// blank value skips the update.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    /// <summary>
    /// Compared, ignoring case, with the hash computed over the downloaded file; on a mismatch the
    /// download is deleted and the update is dropped.
    /// </summary>
    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// Used only for progress: zero disables the percentage, and it is never checked against the
    /// downloaded length.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }
}

public sealed record ManifestFile
{
    /// <summary>
    /// Each file entry reads the one-letter JSON keys p, s, h and k into these four properties.
    /// </summary>
    [JsonPropertyName("p")]
    public string Path { get; init; } = string.Empty;

    [JsonPropertyName("s")]
    public long Size { get; init; }

    [JsonPropertyName("h")]
    public string Hash { get; init; } = string.Empty;

    /// <summary>0: do manifesto (baixa e mantém em dia). 1: fora do manifesto — o preset
    /// (ou a escolha do jogador) decide se o baixa ou o remove.</summary>
    [JsonPropertyName("k")]
    public int Keep { get; init; }
}
