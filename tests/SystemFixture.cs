using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using MauiClient;
using MauiDispatcher;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;

namespace Milavo.Tests;

/// <summary>
/// Starts the cloud stand-in and the local server as the README does, each as its own process on
/// loopback, the server in a fresh working folder (so a fresh milavo.db) with CloudApi pointing at
/// the stand-in. The tests of the "system" collection share them and run one after another.
/// </summary>
public sealed class SystemFixture : IAsyncLifetime
{
    public const int CloudPort = 5180;
    public static readonly string CloudBase = $"http://127.0.0.1:{CloudPort}/";
    public static readonly string CloudApi = CloudBase + "v1/";
    public static readonly string ServerBase = $"http://127.0.0.1:{TenantTools.TenantPort}/";

    public static readonly string QueueRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString());

    public string ServerFolder { get; } = Directory.CreateTempSubdirectory("milavo-server-").FullName;

    Process? _cloud, _server;

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Milavo.sln"))) dir = dir.Parent!;
            return dir.FullName;
        }
    }

    /// <summary>
    /// The built program of a project, from the same configuration as the tests.
    /// </summary>
    static string Built(string folder, string dll)
    {
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.Combine(RepoRoot, folder, "bin", configuration, "net10.0", dll);
    }

    static Process Start(string dll, string workingDirectory, string arguments, string log)
    {
        var info = new ProcessStartInfo("dotnet", $"exec \"{dll}\" {arguments}")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var process = Process.Start(info)!;
        var writer = TextWriter.Synchronized(new StreamWriter(log, append: true) { AutoFlush = true });
        process.OutputDataReceived += (_, e) => { if (e.Data is not null) writer.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data is not null) writer.WriteLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    public async Task StartCloudAsync()
    {
        string dll = Built(Path.Combine("stubs", "CloudApi"), "CloudApi.dll");
        _cloud = Start(dll, Path.GetDirectoryName(dll)!, $"--urls {CloudBase}", Path.Combine(ServerFolder, "cloud.log"));
        await WaitUntilAnswersAsync(CloudBase);
    }

    public void StopCloud()
    {
        _cloud?.Kill(entireProcessTree: true);
        _cloud?.WaitForExit();
        _cloud = null;
    }

    public async Task InitializeAsync()
    {
        // Queue files left by an earlier run name users that this fresh database does not hold.
        foreach (var kind in new[] { "exams", "completed", "tasks", "games" })
        {
            var queue = Path.Combine(QueueRoot, kind, "event-q");
            if (Directory.Exists(queue)) Directory.Delete(queue, recursive: true);
        }
        await StartCloudAsync();
        await StartServerAsync();
    }

    public async Task StartServerAsync()
    {
        _server = Start(Built("Server", "Server.dll"), ServerFolder, $"--CloudApi {CloudApi}", Path.Combine(ServerFolder, "server.log"));
        await WaitUntilAnswersAsync(ServerBase);
    }

    public void StopServer()
    {
        _server?.Kill(entireProcessTree: true);
        _server?.WaitForExit();
        _server = null;
    }

    public Task DisposeAsync()
    {
        StopCloud();
        StopServer();
        return Task.CompletedTask;
    }

    static async Task WaitUntilAnswersAsync(string url)
    {
        using var http = new HttpClient();
        for (var until = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            try { await http.GetAsync(url); return; }
            catch (HttpRequestException) when (DateTime.UtcNow < until) { }
        }
    }

    /// <summary>
    /// Polls until the condition holds, for the background services that work on their own time.
    /// </summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int seconds = 60)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; await Task.Delay(250))
            if (await condition()) return true;
        return false;
    }

    public static Task<bool> EventuallyAsync(Func<bool> condition, int seconds = 60) =>
        EventuallyAsync(() => Task.FromResult(condition()), seconds);
}

[CollectionDefinition("system")]
public class SystemCollection : ICollectionFixture<SystemFixture>
{
}

/// <summary>
/// The client app as MauiProgram builds it, once for the whole run, with the dispatcher stand-in:
/// its one Client serves every end-to-end test, as it serves the app.
/// </summary>
public static class ClientApp
{
    static readonly Lazy<MauiApp> App = new(() =>
    {
        DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
        var app = MauiProgram.CreateMauiApp();
        app.Services.GetRequiredService<IApplication>();
        return app;
    });

    public static IServiceProvider Services => App.Value.Services;
}

/// <summary>
/// What the end-to-end tests share: the real Client as the client app registers it, the server's database
/// and a cloud session of the test's own to read back what the stand-in holds.
/// </summary>
public abstract class SystemTest
{
    public const string ParentA = "parent.a@example.com", PasswordA = "secretA1";
    public static readonly Guid AccountA = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000001");
    public static readonly Guid ParentAUid = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000011");
    public static readonly Guid Noa = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000012");

    protected readonly SystemFixture Fixture;
    protected readonly IServiceProvider Services;
    protected readonly IClient Hub;
    protected readonly ITokenStorageService Tokens;

    protected SystemTest(SystemFixture fixture)
    {
        Fixture = fixture;
        Services = ClientApp.Services;
        Hub = Services.GetRequiredService<IClient>();
        Tokens = Services.GetRequiredService<ITokenStorageService>();
    }

    /// <summary>
    /// Logs in through the hub (which also stores fresh cloud tokens on the server) and keeps the
    /// account's token, as the client app does.
    /// </summary>
    protected async Task<AccountDTO> LoginAsync(string user = ParentA, string password = PasswordA)
    {
        var account = await Hub.AccountLoginAsync(user, password);
        Tokens.SaveTokenAsync(account.Uid);
        Assert.True(await SystemFixture.EventuallyAsync(async () => await Tokens.GetTokenAsync() == account.Uid, 5));
        return account;
    }

    protected MainDbContext Db() =>
        new(new DbContextOptionsBuilder<MainDbContext>().UseSqlite($"Data Source={Path.Combine(Fixture.ServerFolder, "milavo.db")}").Options);

    /// <summary>
    /// A cloud session of the test's own; it never goes stale, so its user store stays empty.
    /// </summary>
    protected static async Task<(APIService Api, string Token)> CloudAsync()
    {
        var users = new UserRepository(new MainDbContext(new DbContextOptionsBuilder<MainDbContext>().UseSqlite("Data Source=:memory:").Options));
        var api = new APIService(new HttpClient { BaseAddress = new Uri(SystemFixture.CloudApi) }, NullLogger<APIService>.Instance, users);
        return (api, (await api.LoginAsync(ParentA, PasswordA)).AccessToken);
    }
}
