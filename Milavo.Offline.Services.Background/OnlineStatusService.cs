using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Milavo.Offline.Services.Background;

/// <summary>
/// Every 3 seconds asks the cloud, at the API's base address, whether it answers. Any HTTP answer
/// is online, none is offline; the result goes to NotificationService.OnlineStatus, which keeps
/// IsOnline for the other services and pushes it to the clients.
/// </summary>
public class OnlineStatusService(
    ILogger<OnlineStatusService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService)
    : BackgroundService
{
    private readonly ILogger<OnlineStatusService> _logger = logger;

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var scope = _scopeFactory.CreateScope();

        // The client registered for IAPIService carries the cloud's base address.
        using var client = scope.ServiceProvider.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(IAPIService));
        client.Timeout = TimeSpan.FromSeconds(5);

        while (!stoppingToken.IsCancellationRequested)
        {
            bool online;
            try
            {
                using var response = await client.GetAsync("", stoppingToken);
                online = true;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                if (_notificationService.IsOnline)
                    _logger.LogWarning("The cloud at {Address} does not answer: {Error}", client.BaseAddress, ex.Message);
                online = false;
            }

            if (online && !_notificationService.IsOnline)
                _logger.LogInformation("The cloud at {Address} answers.", client.BaseAddress);

            await _notificationService.OnlineStatus(online);
            await Task.Delay(TimeSpan.FromSeconds(3), stoppingToken);
        }
    }
}
