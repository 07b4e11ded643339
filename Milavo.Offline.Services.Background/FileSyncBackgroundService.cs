using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Services.SignalR;
using Milavo.Offline.Shared.Communication;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Milavo.Offline.Services.Background;

/// <summary>
/// Every 5 seconds while online, downloads the files of each account's units marked for offline
/// use (attachments, the video's files, the course's hero and background) under the server's
/// folder and marks the unit Synced; a Synced unit no longer marked has its files moved to the
/// trash and loses the mark. Progress goes to the clients as FileSyncUpdate text.
/// </summary>
public class FileSyncBackgroundService(
    ILogger<FileSyncBackgroundService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService)
    : BackgroundService
{
    private readonly ILogger<FileSyncBackgroundService> _logger = logger;

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("FileSyncBackgroundService is starting.");

        while (!stoppingToken.IsCancellationRequested)
        {
            if (!_notificationService.IsOnline)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                continue;
            }

            try
            {
                // A fresh scope each pass, so tokens and units changed elsewhere are read anew.
                using var scope = _scopeFactory.CreateScope();
                var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
                var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();

                foreach (var account in await accountRepository.GetAllAccountsAsync())
                {
                    var mainUser = userRepository.GetMainUser(account.UID);
                    if (mainUser != null)
                        await SyncFilesAsync(scope.ServiceProvider, account, mainUser, stoppingToken);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogError(ex, "An error occurred while syncing files.");
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }

        _logger.LogInformation("FileSyncBackgroundService is stopping.");
    }

    private async Task SyncFilesAsync(IServiceProvider services, Account account, User mainUser, CancellationToken stoppingToken)
    {
        var db = services.GetRequiredService<MainDbContext>();
        var apiService = services.GetRequiredService<IAPIService>();
        var courseRepository = services.GetRequiredService<ICourseRepository>();
        // The client registered for IAPIService, so addresses relative to the cloud resolve too.
        using var http = services.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(IAPIService));

        var syncs = await apiService.GetSyncsAsync(mainUser.Token);
        if (syncs == null)
            return;

        foreach (var cloudUnit in syncs.Units)
        {
            // A unit the account sync has not stored yet waits for a later pass.
            var unit = await courseRepository.GetUnitAsync(cloudUnit.ID);
            if (unit == null)
                continue;

            foreach (var attachment in cloudUnit.Attachments ?? [])
                await DownloadAsync(http, attachment.Url, attachment.Path, attachment.Length, stoppingToken);

            if (cloudUnit.Video != null)
                foreach (var file in await apiService.GetSyncVideoAsync(mainUser.Token, cloudUnit.Video.UID))
                    await DownloadAsync(http, file.Url, file.Path, file.Length, stoppingToken);

            // Hero and background go where CourseDTO.LocalHero and LocalBackground look; a bare
            // file name has nothing to download.
            var chapter = await courseRepository.GetChapterAsync(unit.ChapterId);
            var course = await courseRepository.GetCourseAsync(chapter.CourseId);
            foreach (var image in new[] { course.Hero, course.Background })
                if (Uri.IsWellFormedUriString(image, UriKind.Absolute))
                    await DownloadAsync(http, image, Path.Combine("tenants", TenantTools.TenantID.ToString(), "courses", course.ID.ToString(), Path.GetFileName(image)), null, stoppingToken);

            if (!unit.Synced)
            {
                unit.Synced = true;
                await courseRepository.SaveChangesAsync();
                _logger.LogInformation("Unit {Unit} {Title} synced.", unit.ID, unit.Title);
                await _notificationService.UpdateFileSyncUpdate($"{unit.Title}: synced");
            }
        }

        var marked = syncs.Units.Select(u => u.ID).ToList();
        var unmarked = await db.Units.Include(u => u.Attachments).Include(u => u.Video)
            .Where(u => u.Synced && !marked.Contains(u.ID) && u.Chapter.Course.Accounts.Any(a => a.UID == account.UID))
            .ToListAsync(stoppingToken);
        foreach (var unit in unmarked)
        {
            var paths = unit.Attachments.Select(a => a.Path).ToList();
            if (unit.Video != null)
                paths.AddRange((await apiService.GetSyncVideoAsync(mainUser.Token, unit.Video.UID)).Select(f => f.Path));

            foreach (var path in paths)
            {
                string source = FileTools.GetFullPath(path), trash = FileTools.GetFullPath(path, trash: true);
                if (!File.Exists(source))
                    continue;
                Directory.CreateDirectory(Path.GetDirectoryName(trash)!);
                File.Move(source, trash, overwrite: true);
            }

            unit.Synced = false;
            await courseRepository.SaveChangesAsync();
            _logger.LogInformation("Unit {Unit} {Title} no longer synced; its files went to the trash.", unit.ID, unit.Title);
            await _notificationService.UpdateFileSyncUpdate($"{unit.Title}: removed");
        }
    }

    /// <summary>
    /// Downloads url to path under the server's folder, unless the file is already there whole
    /// (of the given length; with none given, there at all).
    /// </summary>
    private async Task DownloadAsync(HttpClient http, string url, string path, long? length, CancellationToken stoppingToken)
    {
        var file = new FileInfo(FileTools.GetFullPath(path));
        if (file.Exists && file.Length == (length ?? file.Length))
            return;

        await _notificationService.UpdateFileSyncUpdate($"Downloading {file.Name}");
        Directory.CreateDirectory(file.DirectoryName!);

        // Written aside first, so a broken download never looks whole.
        string part = file.FullName + ".part";
        using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stoppingToken))
        {
            response.EnsureSuccessStatusCode();
            await using var stream = File.Create(part);
            await response.Content.CopyToAsync(stream, stoppingToken);
        }
        File.Move(part, file.FullName, overwrite: true);
    }
}
