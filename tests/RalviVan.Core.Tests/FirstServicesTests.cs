/*
 * Checks the launcher's smaller services one at a time, each against a temporary folder and fakes.
 * These are game launch, update readiness, settings persistence, logging, self-update staging,
 * session registration and command error handling. Network calls go through a `TestHandler` that
 * records each request, and process starts go to a `FakeStarter` that only records them.
 * `SelfUpdate` is a shared helper that runs the self-updater against a served body and an expected
 * hash.
 */
using System.Net;
using System.Net.Http;
using RalviVan.Core.Infrastructure;
using RalviVan.Core.Models;
using RalviVan.Core.Services;

namespace RalviVan.Core.Tests;

public sealed class FirstServicesTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public async Task GameLaunch_StartsTheResolvedExeInTheBaseFolder()
    {
        var exe = _dir.Write("L2.exe", "exe");
        var starter = new FakeStarter();

        // Default settings resolve "L2.exe" inside the base folder, and that folder becomes the
        // working directory.
        var result = await new GameLaunchService(baseDirectory: _dir.Path, processStarter: starter).LaunchAsync(new LauncherSettings());

        Assert.True(result.Success);
        var started = Assert.Single(starter.Started);
        Assert.Equal(exe, started.FileName);
        Assert.Equal(_dir.Path, started.WorkingDirectory);
    }

    [Fact]
    public async Task GameLaunch_RefusesAMissingExeAndANonExePath()
    {
        var starter = new FakeStarter();
        var service = new GameLaunchService(baseDirectory: _dir.Path, processStarter: starter);
        _dir.Write("game.bat", "bat");

        var missing = await service.LaunchAsync(new LauncherSettings());
        // In advanced mode a custom path is used; a ".bat" is refused before any path is reported.
        var script = await service.LaunchAsync(new LauncherSettings { AdvancedMode = true, ExecutablePath = "game.bat" });

        Assert.False(missing.Success);
        // A missing exe still fails but reports the path it looked for.
        Assert.Equal(Path.Combine(_dir.Path, "L2.exe"), missing.ExecutablePath);
        Assert.False(script.Success);
        Assert.Null(script.ExecutablePath);
        Assert.Empty(starter.Started);
    }

    [Fact]
    public async Task UpdateService_IsReadyOnlyWhenTheExeExists()
    {
        var service = new UpdateService(new GameLaunchService(baseDirectory: _dir.Path));

        // Readiness follows only whether the exe exists: Error before it is written, Ready after.
        Assert.Equal(UpdateState.Error, (await service.CheckAsync(new LauncherSettings())).State);
        _dir.Write("L2.exe", "exe");
        Assert.Equal(UpdateState.Ready, (await service.CheckAsync(new LauncherSettings())).State);
    }

    [Fact]
    public async Task Settings_SaveThenLoadKeepsTheNormalizedValues()
    {
        var service = new SettingsService(dataDirectory: _dir.Path);

        // Leading and trailing spaces and the trailing slash are expected to be stripped on save.
        await service.SaveAsync(new LauncherSettings { ServerUrl = " http://127.0.0.1:5080/ ", AutoUpdate = false });
        var loaded = await service.LoadAsync();

        Assert.Equal("http://127.0.0.1:5080", loaded.ServerUrl);
        Assert.False(loaded.AutoUpdate);
    }

    [Fact]
    public async Task Settings_MalformedFileLoadsDefaults()
    {
        _dir.Write("settings.json", "{ not json");

        Assert.Equal(new LauncherSettings(), await new SettingsService(dataDirectory: _dir.Path).LoadAsync());
    }

    [Fact]
    public async Task Logging_FlushWritesTheDayFileAndHistoryKeepsTheNewest()
    {
        // With room for two recent entries, the three logs keep only the two newest.
        await using var logger = new LoggingService(_dir.Path, maxRecentEntries: 2);
        logger.Info("um");
        logger.Warning("dois");
        logger.Error("três", new IOException("disco"));

        await logger.FlushAsync();

        Assert.Equal(["dois", "três"], logger.RecentEntries.Select(entry => entry.Message));
        // The log goes to "logs/launcher-yyyy-MM-dd.log" using the local date.
        var text = File.ReadAllText(Path.Combine(_dir.Path, "logs", $"launcher-{DateTimeOffset.Now:yyyy-MM-dd}.log"));
        Assert.Contains("[Information] um", text);
        Assert.Contains("[Error] três", text);
        // The exception's message is written along with the entry.
        Assert.Contains("disco", text);
    }

    /// <summary>
    /// Every request gets the `served` text, and the manifest expects the hash of `expected`. Both
    /// test bodies are 3 characters, matching `Size = 3`, so only the hash decides. Version 1.0.0
    /// is current, and the result pairs the update flag with the staged file path.
    /// </summary>
    private async Task<(bool Updated, string NewExe)> SelfUpdate(string served, string expected, string version = "1.0.1")
    {
        var handler = new TestHandler(_ => TestHandler.Text(served));
        await using var logger = new LoggingService(_dir.Path);
        var updater = new SelfUpdater(logger, http: handler.Client(), dataDirectory: _dir.Path,
            targetPath: Path.Combine(_dir.Path, "RalviVan.exe"), currentVersion: new Version(1, 0, 0), startProcess: false);
        var manifest = new ClientManifest
        {
            Launcher = new ManifestLauncher { Version = version, Url = "launcher/RalviVan.exe", Sha256 = Hash.Of(expected), Size = 3 }
        };
        var updated = await updater.TryUpdateAsync(manifest, "http://update.test", null);
        return (updated, Path.Combine(_dir.Path, "update", "RalviVan.new.exe"));
    }

    [Fact]
    public async Task SelfUpdater_StagesAVerifiedNewerLauncher()
    {
        var (updated, newExe) = await SelfUpdate("new", "new");

        Assert.True(updated);
        Assert.Equal("new", File.ReadAllText(newExe));
        // The staged script names the exe it will replace.
        Assert.Contains(Path.Combine(_dir.Path, "RalviVan.exe"), File.ReadAllText(Path.Combine(_dir.Path, "update", "apply-update.cmd")));
        // A newer version with only major and minor parts stages the same way.
        Assert.True((await SelfUpdate("new", "new", "1.1")).Updated);
    }

    [Fact]
    public async Task SelfUpdater_DropsADownloadWithTheWrongHash()
    {
        // The served body "bad" does not hash to the value for "new", so nothing is staged.
        var (updated, newExe) = await SelfUpdate("bad", "new");

        Assert.False(updated);
        Assert.False(File.Exists(newExe));
    }

    [Fact]
    public async Task Session_PostsASignatureOverThePostedFieldsAndMovesPastAFailingServer()
    {
        // The first server throws as if unreachable, so registration must fall through to the
        // second.
        var handler = new TestHandler(request => request.RequestUri!.Host == "down.test"
            ? throw new HttpRequestException("down")
            : TestHandler.Text("ok"));
        var service = new LauncherSessionService(http: handler.Client(), config: new LauncherConfigData { SessionSecret = "segredo" },
            servers: ["http://down.test", "http://up.test"], version: new Version(1, 2, 3));

        Assert.True(await service.RegisterAsync(new LauncherSettings(), "1.0.20261215"));

        var (request, body) = handler.Requests.Last();
        Assert.Equal("http://up.test/index.php?p=api&r=launcher_session", request.RequestUri!.ToString());
        // Splits the URL-encoded form body into a field map, decoding each value.
        var form = body.Split('&').Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => WebUtility.UrlDecode(pair[1]));
        Assert.Equal("1.2.3", form["ver"]);
        // The "1.0.20261215" argument is sent with its dots removed.
        Assert.Equal("1020261215", form["mv"]);
        // Recomputes the signature from the posted fields, so the test passes only if `sig` covers
        // exactly these values.
        Assert.Equal(LauncherSessionService.Sign("segredo", long.Parse(form["ts"]), form["ver"], form["mv"], form["nonce"]), form["sig"]);
    }

    [Fact]
    public async Task Session_WithoutASecretSendsNothing()
    {
        var handler = new TestHandler(_ => TestHandler.Text("ok"));
        var service = new LauncherSessionService(http: handler.Client(), config: new LauncherConfigData(), servers: ["http://up.test"]);

        // With no session secret, registration reports false without making any request.
        Assert.False(await service.RegisterAsync(new LauncherSettings(), "1"));
        Assert.Empty(handler.Requests);
    }

    [Fact]
    public void AsyncRelayCommand_HandsAFailureToItsHandler()
    {
        Exception? handled = null;
        var command = new AsyncRelayCommand(() => Task.FromException(new IOException("falhou")), null, error => handled = error);

        // The task is already faulted, so the test expects the handler to have run before
        // `Execute` returns.
        command.Execute(null);

        Assert.IsType<IOException>(handled);
    }
}
