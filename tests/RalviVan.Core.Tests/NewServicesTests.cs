/*
 * Checks the manifest, news and installer services with fakes and a temporary folder. The manifest
 * test signs a JSON body with a fresh RSA key. One server answers with a bad signature, and the
 * test expects the service to move on to the next. The news tests cover falling through past a
 * failing server and which links may be opened. The installer tests cover finding an existing
 * client, checking a target folder and its space, and preparing the launcher copy and desktop
 * shortcut.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using RalviVan.Core.Models;
using RalviVan.Core.Services;

namespace RalviVan.Core.Tests;

public sealed class NewServicesTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task Manifest_BadSignatureFallsThroughToTheNextServer()
    {
        using var key = RSA.Create(2048);
        // The manifest uses short keys; "s":3 is expected to read back as `Files[0].Size`.
        var json = Encoding.UTF8.GetBytes("""{"version":"1.0.7","files":[{"p":"system/L2.exe","s":3,"h":"ab","k":0}]}""");
        var signature = Convert.ToBase64String(key.SignData(json, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // ".json" paths get the manifest bytes and other paths get signature text; the forged
        // host's text is not the key's signature over those bytes.
        var handler = new TestHandler(request => request.RequestUri!.AbsolutePath.EndsWith(".json")
            ? new HttpResponseMessage { Content = new ByteArrayContent(json) }
            : TestHandler.Text(request.RequestUri.Host == "forged.test" ? Convert.ToBase64String(new byte[256]) : signature));
        var service = new ManifestService(http: handler.Client(), servers: ["http://forged.test", "http://good.test"],
                                          dataDirectory: _dir.Path, publicKeyPem: key.ExportSubjectPublicKeyInfoPem());

        var result = await service.FetchAsync(new LauncherSettings());

        Assert.Equal("http://good.test", result!.Server);
        Assert.False(result.FromCache);
        Assert.Equal("1.0.7", result.Manifest.Version);
        Assert.Equal(3, result.Manifest.Files[0].Size);
        // A verified manifest's signature is kept in the data folder.
        Assert.True(File.Exists(Path.Combine(_dir.Path, "manifest.sig")));
    }

    [Fact]
    public async Task News_ComesFromTheFirstServerThatAnswers()
    {
        var handler = new TestHandler(request => request.RequestUri!.Host == "down.test"
            ? throw new HttpRequestException("down")
            : TestHandler.Text("""[{"title":"Evento","date":"2026-12-01","category":"Eventos","description":"Dobro de XP","url":"https://alvenix.test/e"}]"""));
        var service = new NewsService(() => new LauncherSettings(), http: handler.Client(), servers: ["http://down.test", "http://up.test"]);

        var item = Assert.Single(await service.LoadAsync(CancellationToken.None));

        // Each JSON field maps onto a `NewsItem` property, with the date string parsed into a
        // `DateOnly`.
        Assert.Equal(new NewsItem { Title = "Evento", Date = new DateOnly(2026, 12, 1), Category = "Eventos", Description = "Dobro de XP", Url = "https://alvenix.test/e" }, item);
        Assert.Equal("http://up.test/index.php?p=api&r=news", handler.Requests.Last().Request.RequestUri!.ToString());
    }

    [Fact]
    public async Task News_OpensOnlyHttpLinks()
    {
        var starter = new FakeStarter();
        var service = new NewsService(() => new LauncherSettings(), processStarter: starter, servers: []);

        // A file: link is refused and nothing is started for it.
        Assert.False(await service.OpenAsync(new NewsItem { Url = "file:///C:/Windows/system32/calc.exe" }, CancellationToken.None));
        Assert.True(await service.OpenAsync(new NewsItem { Url = "https://alvenix.test/e" }, CancellationToken.None));

        var started = Assert.Single(starter.Started);
        Assert.Equal("https://alvenix.test/e", started.FileName);
        // The https link is handed to the shell rather than run as a program.
        Assert.True(started.UseShellExecute);
    }

    [Fact]
    public async Task Installer_FindsTheClientAtTheSavedInstallPath()
    {
        var root = Path.Combine(_dir.Path, "Alvenix");
        _dir.Write(Path.Combine("Alvenix", "system", "L2.exe"), "exe");

        // A saved install path counts as an existing client when "system/L2.exe" is present under
        // it.
        Assert.Equal(root, await new InstallerService().FindExistingAsync(new LauncherSettings { InstallPath = root }, CancellationToken.None));
    }

    [Fact]
    public void Installer_RefusesARelativeFolderAndASizeNoDriveHas()
    {
        var installer = new InstallerService();

        // A relative folder is refused with `ArgumentException` before any space check.
        Assert.Throws<ArgumentException>(() => installer.Validate(Path.Combine("Jogos", "Alvenix"), 0));
        // No drive has `long.MaxValue` bytes free, so the space check throws and its message names
        // the size in GB.
        var error = Assert.Throws<IOException>(() => installer.Validate(_dir.Path, long.MaxValue));
        Assert.Contains("GB", error.Message);
        installer.Validate(_dir.Path, 1);
    }

    [Fact]
    public async Task Installer_CopiesTheLauncherAndWritesTheShortcut()
    {
        var source = _dir.Write("download/RalviVan.exe", "launcher");
        var desktop = Directory.CreateDirectory(Path.Combine(_dir.Path, "desktop")).FullName;
        var root = Path.Combine(_dir.Path, "Alvenix");

        // The launcher is copied into the install's "system" folder and a ".url" shortcut is
        // written to the given desktop folder.
        var installed = await new InstallerService(launcherSource: source, desktopDirectory: desktop).PrepareAsync(root, CancellationToken.None);

        Assert.Equal(Path.Combine(root, "system", "RalviVan.exe"), installed);
        Assert.Equal("launcher", File.ReadAllText(installed));
        // The shortcut points at the installed copy as a file URI.
        Assert.Contains("URL=" + new Uri(installed).AbsoluteUri, File.ReadAllText(Path.Combine(desktop, "Alvenix.url")));
    }
}
