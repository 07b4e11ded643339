using System.Diagnostics;
using Milavo.Offline.Shared.Communication;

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
        _server = Start(Built("Server", "Server.dll"), ServerFolder, $"--CloudApi {CloudApi}", Path.Combine(ServerFolder, "server.log"));
        await WaitUntilAnswersAsync(ServerBase);
    }

    public Task DisposeAsync()
    {
        StopCloud();
        _server?.Kill(entireProcessTree: true);
        _server?.WaitForExit();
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
