/*
 * Runs a hosted loop that reads the shared online flag on NotificationService. While the flag is
 * false, each pass only sleeps 5 seconds. While it is true, each pass opens a new DI scope,
 * resolves the account and course repositories, the API service and the mapper from it, and sleeps
 * 5 seconds before the scope is disposed.
 */
using Milavo.Offline.Services.Common;
using Milavo.Offline.Services.SignalR;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.CloudClient.Models;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Services.Common.Repositories;

namespace Milavo.Offline.Services.Background;

public class CommandQueueService(
    ILogger<CommandQueueService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService)
    : BackgroundService
{
    private readonly ILogger<CommandQueueService> _logger =
        logger ?? throw new ArgumentNullException(nameof(logger));

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("CommandQueueService is starting.");

        while (!stoppingToken.IsCancellationRequested)
        {
            if (!_notificationService.IsOnline)
            {
                // This wait sits outside the try, so a stop request here ends ExecuteAsync by
                // exception before the stopping message is logged.
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                continue;
            }

            using var scope = _scopeFactory.CreateScope();
            var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
            var courseRepository = scope.ServiceProvider.GetRequiredService<ICourseRepository>();
            var apiService = scope.ServiceProvider.GetRequiredService<IAPIService>();
            var mapper = scope.ServiceProvider.GetRequiredService<AutoMapper.IMapper>();

            // A stop request during this wait is caught below and logged as an error. The loop
            // test then sees the cancellation and exits normally.
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "An error occurred while doing background work.");
            }
        }

        _logger.LogInformation("CommandQueueService is stopping.");
    }
}
