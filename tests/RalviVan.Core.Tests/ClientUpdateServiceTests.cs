using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalviVan.Core.Models;
using RalviVan.Core.Services;

namespace RalviVan.Core.Tests;

/// <summary>The update job as the program joins it, over a signed manifest served by a test handler.</summary>
public sealed class ClientUpdateServiceTests : IDisposable
{
    private static readonly Dictionary<string, string> Files = new() { ["system/L2.exe"] = "exe", ["system/l2.ini"] = "ini" };
    private readonly TempDir _dir = new();
    private readonly RSA _key = RSA.Create(2048);
    private readonly TestHandler _handler;
    private bool _online = true;

    public ClientUpdateServiceTests()
    {
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new ClientManifest
        {
            Version = "1.0.1",
            TotalBytes = 6,
            FileCount = 2,
            Files = Files.Select(file => new ManifestFile { Path = file.Key, Size = file.Value.Length, Hash = Hash.Of(file.Value) }).ToList()
        });
        var signature = Convert.ToBase64String(_key.SignData(manifest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        _handler = new TestHandler(request => request.RequestUri!.AbsolutePath switch
        {
            _ when !_online => throw new HttpRequestException("offline"),
            "/launcher/manifest.json" => new HttpResponseMessage { Content = new ByteArrayContent(manifest) },
            "/launcher/manifest.sig" => TestHandler.Text(signature),
            var path => TestHandler.Text(Files[path["/launcher/client/".Length..]])
        });
    }

    public void Dispose()
    {
        _key.Dispose();
        _dir.Dispose();
    }

    private string Root => Path.Combine(_dir.Path, "game");

    private ClientUpdateService Service(LauncherMode mode = LauncherMode.Play, string data = "data")
    {
        var system = Path.Combine(Root, "system");
        var dataDirectory = Path.Combine(_dir.Path, data);
        return new ClientUpdateService(
            new GameLaunchService(baseDirectory: system),
            new ManifestService(http: _handler.Client(), servers: ["http://update.test"], dataDirectory: dataDirectory,
                                publicKeyPem: _key.ExportSubjectPublicKeyInfoPem()),
            new ClientUpdater(http: _handler.Client()),
            new SelfUpdater(dataDirectory: dataDirectory),
            new LauncherLayout(mode, system, mode == LauncherMode.Play ? Root : null, null));
    }

    [Fact]
    public async Task Play_DownloadsTheWholeClientIntoAnEmptyFolder()
    {
        var service = Service();

        var result = await service.UpdateAsync(new LauncherSettings(), apply: true);

        Assert.Equal(UpdateState.Ready, result.State);
        Assert.Equal("1.0.1", service.LastManifestVersion);
        Assert.All(Files, file => Assert.Equal(file.Value, File.ReadAllText(Path.Combine(Root, file.Key))));
    }

    [Fact]
    public async Task Check_ReportsAnUpdateAndWhetherTheGameStillRuns()
    {
        var service = Service();
        await service.UpdateAsync(new LauncherSettings(), apply: true);

        File.WriteAllText(Path.Combine(Root, "system", "l2.ini"), "INI");
        var dataChanged = await service.UpdateAsync(new LauncherSettings(), apply: false);
        File.WriteAllText(Path.Combine(Root, "system", "L2.exe"), "EXE");
        var exeChanged = await service.UpdateAsync(new LauncherSettings(), apply: false);

        Assert.True(dataChanged is { UpdateAvailable: true, GameReady: true, TotalFiles: 1 });
        Assert.True(exeChanged is { UpdateAvailable: true, GameReady: false, TotalFiles: 2 });
        Assert.Equal("INI", File.ReadAllText(Path.Combine(Root, "system", "l2.ini")));
    }

    [Fact]
    public async Task Setup_AsksForAnInstallOfTheWholeManifest()
    {
        var result = await Service(LauncherMode.Setup).UpdateAsync(new LauncherSettings(), apply: true);

        Assert.True(result is { NeedsInstall: true, TotalBytes: 6, TotalFiles: 2 });
        Assert.False(Directory.Exists(Root));
    }

    [Fact]
    public async Task Offline_UsesTheKeptManifestOrOnlyTheLocalClient()
    {
        await Service().UpdateAsync(new LauncherSettings(), apply: true);
        _online = false;

        var kept = await Service().UpdateAsync(new LauncherSettings(), apply: true);
        var nothingKept = await Service(data: "fresh").UpdateAsync(new LauncherSettings(), apply: true);

        Assert.Equal("PRONTO PARA JOGAR · SERVIDOR DE ATUALIZAÇÃO OFFLINE", kept.Message);
        Assert.Equal("PRONTO PARA JOGAR · SEM VERIFICAR ATUALIZAÇÕES", nothingKept.Message);
        Assert.True(kept.GameReady && nothingKept.GameReady);
    }
}
