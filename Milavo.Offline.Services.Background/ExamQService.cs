using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common;
using Milavo.Offline.Services.SignalR;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Milavo.Offline.Services.Common.Repositories;

namespace Milavo.Offline.Services.Background;

public class ExamQService(
    ILogger<ExamQService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService)
    : BackgroundService
{
    private readonly ILogger<ExamQService> _logger = logger;

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    /// <summary>
    /// Each exam file gets a fresh scope, so a token renewed elsewhere is read anew.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Exam results are queued in a per-tenant folder. CreateDirectory does nothing if the
        // folder already exists.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "exams", "event-q");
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

                // One file per pass, picked newest first by creation time. A file whose post keeps
                // failing holds back older files until a newer file appears.
                filePath = Directory.GetFiles(path, "*.json", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(f => new FileInfo(f).CreationTime)
                        .FirstOrDefault();

                // When the queue is empty, the next check runs after the 1 second delay.
                if (filePath == null)
                    continue;

                using var scope = _scopeFactory.CreateScope();
                var apiService = scope.ServiceProvider.GetRequiredService<IAPIService>();
                var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
                var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();
                var json = await File.ReadAllTextAsync(filePath, stoppingToken);
                var data = JsonSerializer.Deserialize<UserExamFromLocalApp>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A file that cannot be read or resolved is set aside; any other throw below keeps
                // the file in the queue and retries it after 10 seconds.
                if (data == null)
                    throw new InvalidDataException($"Failed to deserialize UserExamFromLocalApp: {filePath}");

                var user = await userRepository.GetUserAsync(data.UserUid);
                if (user == null)
                    throw new InvalidDataException($"Failed to get user {data.UserUid}");

                var account = await accountRepository.GetAccountAsync(user.AccountId);
                if (account == null)
                    throw new InvalidDataException($"Failed to get account {user.AccountId}");

                // The result is posted with the token of the account's main user, not the token of
                // the exam's own user.
                var mainUser = userRepository.GetMainUser(account.UID);
                if (mainUser == null)
                    throw new InvalidDataException($"Failed to get main user for account {account.Name}");

                await apiService.PostUserExams(mainUser.Token, data);

                // The file is deleted only after a successful post, so a stop between the two
                // sends the result again.
                File.Delete(filePath);
            }
            catch (Exception ex) when (ex is JsonException or InvalidDataException)
            {
                // It never will be read or resolved: renamed out of the queue, it is kept but not retried.
                _logger.LogError(ex, "Setting aside exam file {File}", filePath);
                File.Move(filePath!, filePath + ".failed");
            }
            catch (Exception ex)
            {
                // This delay observes the stopping token, so a shutdown here ends ExecuteAsync
                // with a cancellation exception.
                _logger.LogError(ex, "An error occurred while processing exam queue.");
                // Delay before retrying after an error
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
    }
}
