/*
 * Registers the background layer with the container: the mapper profile and eight hosted services,
 * each of which the host starts alongside the others.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Milavo.Offline.Services.Background;

public static class Extensions
{
    public static void AddBackgroundServices(this IServiceCollection services)
    {
        // Scans the assembly that holds MapperProfile for AutoMapper profiles, so IMapper can be
        // resolved in scopes.
        services.AddAutoMapper([typeof(MapperProfile)]);
        services.AddHostedService<AccountSyncService>();
        services.AddHostedService<UsageSyncService>();
        services.AddHostedService<FileSyncBackgroundService>();
        services.AddHostedService<OnlineStatusService>();
        services.AddHostedService<GameQService>();
        services.AddHostedService<ExamQService>();
        services.AddHostedService<CompletedQService>();
        services.AddHostedService<UserTaskQService>();
    }
}
