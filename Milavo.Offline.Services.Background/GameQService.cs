/*
 * A queue folder holds one JSON file per game event. Each pass, ExecuteAsync takes the newest file
 * and resolves its user, then the user's account, then that account's main user through
 * repositories from a fresh scope. It posts the event under the main user's token. A file that
 * cannot be read or resolved is renamed out of the queue. Any other failure leaves the file in
 * place to be tried again after a pause.
 */
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Services.SignalR;
using Milavo.Offline.Shared.Communication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Milavo.Offline.Services.Background;

/// <summary>
/// Posts the queued game events, one GameEventToCloud file per pass while online, under the token
/// of the main user of the event user's account, and deletes each file after its post. Each file
/// gets a fresh scope, so a token renewed elsewhere is read anew.
/// </summary>
public class GameQService(
    ILogger<GameQService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService)
    : BackgroundService
{
    private readonly ILogger<GameQService> _logger = logger;

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The folder is created up front, so listing it never fails for a missing directory.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "games", "event-q");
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
                // The one-second pause also runs when the queue is empty, so an empty queue is
                // polled about once a second.
                await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

                // Newest first: the file with the latest creation time is posted before older
                // ones.
                filePath = Directory.GetFiles(path, "*.json", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(f => new FileInfo(f).CreationTime)
                        .FirstOrDefault();

                // Going back to the top re-checks the online state before the next file.
                if (filePath == null)
                    continue;

                using var scope = _scopeFactory.CreateScope();
                var apiService = scope.ServiceProvider.GetRequiredService<IAPIService>();
                var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
                var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();
                var json = await File.ReadAllTextAsync(filePath, stoppingToken);
                var data = JsonSerializer.Deserialize<GameEventToCloud>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                if (data == null)
                    throw new InvalidDataException($"Failed to deserialize GameEventToCloud: {filePath}");

                // A missing user, account or main user throws InvalidDataException, so the file is
                // set aside below rather than retried.
                var user = await userRepository.GetUserAsync(data.UserUid);
                if (user == null)
                    throw new InvalidDataException($"Failed to get user {data.UserUid}");

                var account = await accountRepository.GetAccountAsync(user.AccountId);
                if (account == null)
                    throw new InvalidDataException($"Failed to get account {user.AccountId}");

                var mainUser = userRepository.GetMainUser(account.UID);
                if (mainUser == null)
                    throw new InvalidDataException($"Failed to get main user for account {account.Name}");

                await apiService.PostUserGames(mainUser.Token, data);

                // The file is deleted only after the post returns, so a failed post leaves it
                // queued.
                File.Delete(filePath);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // It never will be read or resolved: renamed out of the queue, it is kept but not retried.
                _logger.LogError(ex, "Setting aside game file {File}", filePath);
                // The ".failed" suffix means the name no longer matches "*.json", so the file
                // drops out of the queue.
                File.Move(filePath!, filePath + ".failed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while processing game q.");
                // The file stays in the queue and is tried again after this pause, unless a newer
                // file arrives first.
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
    }
}
