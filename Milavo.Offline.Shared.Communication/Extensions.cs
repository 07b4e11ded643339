/*
 * Registers the hub client and token store as singletons, along with the data protection that
 * TokenStorageService's constructor needs.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Milavo.Offline.Shared.Communication;

public static class Extensions
{
	public static IServiceCollection AddCommunication(this IServiceCollection services)
	{
		services.AddSingleton<IClient, Client>();
		services.AddDataProtection();
		services.AddSingleton<ITokenStorageService, TokenStorageService>();
		return services;
	}
}
