using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Services.SignalR;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Milavo.Offline.Services.Background;

public class CompletedQService(
    ILogger<CompletedQService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService)
    : BackgroundService
{
    private readonly ILogger<CompletedQService> _logger = logger;

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    /// <summary>
    /// Each queued file gets a fresh scope, so a token renewed elsewhere is read anew.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Each tenant has its own queue folder. CreateDirectory does nothing if the folder already
        // exists.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "completed", "event-q");
        Directory.CreateDirectory(path);

        while (!stoppingToken.IsCancellationRequested)
        {
            if (!_notificationService.IsOnline)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                continue;
            }

            string? filePath = null;
            try
            {
                // Delay before processing the next message
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

                // Only the newest file by creation time is handled on each pass, so the queue runs
                // newest first. If a post of that file keeps failing, older files wait until a newer
                // file arrives or it is removed.
                filePath = Directory.GetFiles(path, "*.json", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(f => new FileInfo(f).CreationTime)
                        .FirstOrDefault();

                // When the queue is empty, the next check comes after the 1 second delay at the
                // top of the try.
                if (filePath == null)
                    continue;

                using var scope = _scopeFactory.CreateScope();
                var apiService = scope.ServiceProvider.GetRequiredService<IAPIService>();
                var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
                var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();
                var json = await File.ReadAllTextAsync(filePath, stoppingToken);
                var data = JsonSerializer.Deserialize<CompletedCommand>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Every failure below throws into the catch. A file that cannot be read or resolved
                // is set aside; after any other failure it is kept and tried again after the 10
                // second wait.
                if (data == null)
                    throw new InvalidDataException($"Failed to deserialize CompletedCommand: {filePath}");

                var user = await userRepository.GetUserAsync(data.User);
                if (user == null)
                    throw new InvalidDataException($"Failed to get user {data.User}");

                var account = await accountRepository.GetAccountAsync(user.AccountId);
                if (account == null)
                    throw new InvalidDataException($"Failed to get account {user.AccountId}");

                // The record is posted with the token of the account's main user, not the token of
                // the user named in the record.
                var mainUser = userRepository.GetMainUser(account.UID);
                if (mainUser == null)
                    throw new InvalidDataException($"Failed to get main user for account {account.Name}");


                await apiService.PostCompleted(mainUser.Token, data);

                // The file is deleted only after the post returns. If the process stops between
                // the post and the delete, the same record is sent again.
                File.Delete(filePath);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // It never will be read or resolved: renamed out of the queue, it is kept but not retried.
                _logger.LogError(ex, "Setting aside completed file {File}", filePath);
                File.Move(filePath!, filePath + ".failed");
            }
            catch (Exception ex)
            {
                // This delay uses the stopping token, so a shutdown here throws out of
                // ExecuteAsync.
                _logger.LogError(ex, "An error occurred while processing completed q");
                // Delay before retrying after an error
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
    }
}
