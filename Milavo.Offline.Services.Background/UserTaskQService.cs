/*
 * Drains a folder queue of user-task JSON files, posting each one to the cloud while the
 * notification service reports online. Each cycle waits a second and takes the newest .json file
 * by creation time. It resolves the task's user to its account and that account's parent user,
 * then posts the task with the parent's token. The file is deleted on success, renamed with a
 * .failed suffix when it cannot be parsed or resolved, and left in place for a retry on any other
 * error.
 */
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.CloudClient.Models;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Services.SignalR;
using Milavo.Offline.Shared.Communication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Milavo.Offline.Services.Background
{
	public class UserTaskQService : BackgroundService
	{
		private readonly ILogger<UserTaskQService> _logger;
		private readonly IServiceScopeFactory _scopeFactory;
		private readonly NotificationService _notificationService;

		public UserTaskQService(
			ILogger<UserTaskQService> logger,
			IServiceScopeFactory scopeFactory,
			NotificationService notificationService)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
			_notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
		}

		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			// There is one queue folder per tenant under the shared application data folder,
			// created up front so that GetFiles below does not fail on a first run.
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "tasks", "event-q");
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
					// Sleep a little before processing to allow file system activity to finish
					await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);

					// OrderByDescending puts the latest creation time first, and only one file is
					// handled per cycle, so the queue drains at most about one file a second.
					filePath = Directory.GetFiles(path, "*.json", SearchOption.TopDirectoryOnly).OrderByDescending(f => new FileInfo(f).CreationTime).FirstOrDefault();

					// With no file, continue comes after the one-second wait, so an empty queue is
					// polled about once a second.
					if (filePath == null)
						continue;

					// A fresh scope per file, so a token renewed elsewhere is read anew.
					using var scope = _scopeFactory.CreateScope();
					var apiService = scope.ServiceProvider.GetRequiredService<IAPIService>();
					var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
					var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();

					string json = await File.ReadAllTextAsync(filePath, stoppingToken);
					// A file that fails to parse or resolve is set aside below, so it does not
					// block the older files behind it.
					var data = JsonSerializer.Deserialize<UserTaskFromLocalApp>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
						?? throw new InvalidDataException($"Failed to deserialize UserTaskFromLocalApp: {filePath}");

					User? child = await userRepository.GetUserAsync(data.UserUid)
						?? throw new InvalidDataException($"Failed to get user {data.UserUid}");
					Account? account = await accountRepository.GetAccountAsync(child.AccountId)
						?? throw new InvalidDataException($"Failed to get account {child.AccountId}");
					// The task is posted under the account's parent user, whose token authorises
					// the call, not under the user named in the file.
					User? mainUser = account.Users.FirstOrDefault(u => u.Type == UserType.Parent)
						?? throw new InvalidDataException("Failed to get main user for account " + account.Name);

					await apiService.PostUserTask(mainUser.Token, data);

					// Delete file after successful processing
					File.Delete(filePath);
				}
				catch (Exception ex) when (ex is JsonException or InvalidDataException)
				{
					// It never will be read or resolved: renamed out of the queue, it is kept but not retried.
					_logger.LogError(ex, "Setting aside user-task file {File}", filePath);
					// The .failed name no longer matches the *.json filter, so the file leaves the
					// queue; filePath is set here because both exceptions arise only after a file
					// is chosen.
					File.Move(filePath!, filePath + ".failed");
				}
				catch (Exception ex)
				{
					// Other errors, such as a failed post, leave the file in place, and it is
					// picked again on a later cycle once no newer file is ahead of it.
					_logger.LogError(ex, "An error occurred while processing user-task queue");
					await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
				}
			}
		}
	}
}
