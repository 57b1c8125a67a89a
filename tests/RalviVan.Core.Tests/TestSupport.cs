/*
 * Test helpers: a temporary folder that deletes itself and an HTTP handler that answers from a
 * function and records every request.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using RalviVan.Core.Models;
using RalviVan.Core.Services;

namespace RalviVan.Core.Tests;

public sealed class TempDir : IDisposable
{
    /// <summary>
    /// Each instance gets its own folder, named with a GUID in 32-hex-digit form, so tests do not
    /// share files.
    /// </summary>
    public string Path { get; } = Directory.CreateDirectory(
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ralvivan-" + Guid.NewGuid().ToString("N"))).FullName;

    public string Write(string relative, string text)
    {
        var full = System.IO.Path.Combine(Path, relative);
        // Creates any missing parent folders so nested paths such as "system/data/l2.ini" can be
        // written in one call.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// Removes the folder and everything the test wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public sealed class TestHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    /// <summary>
    /// A concurrent queue, so requests sent in parallel are all recorded in arrival order.
    /// </summary>
    public ConcurrentQueue<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    /// <summary>
    /// Each call makes a new client over this same handler, so all of them feed one `Requests`
    /// queue.
    /// </summary>
    public HttpClient Client() => new(this);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The body is read before `respond` runs; requests without content record an empty body.
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Enqueue((request, body));
        return respond(request);
    }

    public static HttpResponseMessage Text(string text, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(text) };
}

public sealed class FakeStarter : IProcessStarter
{
    public List<ProcessStartInfo> Started { get; } = [];

    /// <summary>
    /// Only records the start info; no process is started.
    /// </summary>
    public void Start(ProcessStartInfo startInfo) => Started.Add(startInfo);
}

public static class Hash
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the same format the manifest entries carry.
    /// </summary>
    public static string Of(string text) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

/// <summary>Records reports on the reporting thread, unlike Progress, which posts them later.</summary>
public sealed class SyncProgress(List<UpdateProgress> reports) : IProgress<UpdateProgress>
{
    public void Report(UpdateProgress value) => reports.Add(value);
}
