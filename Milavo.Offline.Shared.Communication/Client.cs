using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using Milavo.Offline.Shared.Communication.DTO;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace Milavo.Offline.Shared.Communication;

public class Client : IClient
{
	private readonly ILogger<Client> _logger;
	private readonly ITokenStorageService _tokenStorage;

	public event Action<DateTime>? UpdateClient;
	public event Action<AccountDTO>? UpdateAccount;
	public event Action<string?>? FileSyncUpdate;
	public event Action<bool> OnlineStatus;

	private static readonly ObservableCollection<TakenExamDTO> _takenExams = [];
	public static ObservableCollection<TakenExamDTO> TakenExams => _takenExams;

	private static readonly ObservableCollection<CompletedUnitDTO> _completedUnits = [];
	public static ObservableCollection<CompletedUnitDTO> CompletedUnits => _completedUnits;

	private static readonly ObservableCollection<UserTaskDTO> _userTasks = [];
	public static ObservableCollection<UserTaskDTO> UserTasks => _userTasks;

	public Client(ILogger<Client> logger, ITokenStorageService tokenStorageService)
	{
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_tokenStorage = tokenStorageService ?? throw new ArgumentNullException(nameof(tokenStorageService));
	}

	/// <summary>
	/// Stays null until StartConnectionAsync first runs. Every public call's null check depends on
	/// that.
	/// </summary>
	private HubConnection _connection = null!;
	/// <summary>
	/// StopConnectionAsync sets this and StartConnectionAsync clears it. TryStartAsync reads it
	/// before each attempt.
	/// </summary>
	private bool _stopped;

	private async Task TryStartAsync()
	{
		// Start is tried up to five times, waiting 300, 600, 1200 and 2400 ms between tries; the
		// cap of 5000 ms is only reached if maxAttempts grows. The last failure is logged and
		// rethrown. StopConnectionAsync ends the tries.
		const int maxAttempts = 5;
		int delay = 300; // ms
		for (int attempt = 1; attempt <= maxAttempts; attempt++)
		{
			// The check runs before every attempt, so a stop during a backoff delay ends the loop
			// without starting.
			if (_stopped) return;
			try
			{
				await _connection.StartAsync();
				break;
			}
			catch (Exception ex)
			{
				if (attempt == maxAttempts)
				{
					_logger.LogError(ex, "Failed to start connection after {Attempts} attempts.", attempt);
					throw;
				}

				_logger.LogWarning(ex, "Start attempt {Attempt}/{Max} failed. Retrying in {Delay} ms...", attempt, maxAttempts, delay);
				await Task.Delay(delay);
				// The delay doubles each time, for example 300 to 600 to 1200 to 2400.
				delay = Math.Min(delay * 2, 5000);
			}
		}
	}

	public async Task StartConnectionAsync()
	{
		// The old connection is disposed and its errors are swallowed so a restart always goes on.
		// Its handlers go with it, so pushes are not raised twice.
		if (_connection is not null)
		{
			try { await _connection.DisposeAsync(); } catch { }
			_connection = null!;
		}

		_stopped = false;
		_connection = new HubConnectionBuilder()
			.WithUrl($"http://127.0.0.1:{TenantTools.TenantPort}/authhub", options =>
			{
				options.HttpMessageHandlerFactory = _ => new HttpClientHandler();
			})
			.ConfigureLogging(logging =>
			{
				logging.AddConsole();
				logging.SetMinimumLevel(LogLevel.Information);
			})
			.Build();

		// Handlers are registered before the start, so pushes that arrive right after connecting
		// are not dropped.
		_connection.On<DateTime>("UpdateClient", OnUpdateClient);

		_connection.On<AccountDTO>("UpdateAccount", account =>
		{
			UpdateAccount?.Invoke(account);
		});

		_connection.On<string?>("FileSyncUpdate", message =>
		{
			FileSyncUpdate?.Invoke(message);
		});

		_connection.On<bool>("OnlineStatus", online =>
		{
			OnlineStatus?.Invoke(online);
		});

		_connection.On<TakenExamDTO>("UpdateTakenExam", takenExam =>
		{
			// Entries are matched by Id. A known entry is changed in place rather than replaced,
			// so the collection raises no Add or Remove for it and keeps the same object.
			TakenExamDTO? existing = TakenExams.FirstOrDefault(x => x.Id == takenExam.Id);
			if (existing is null)
			{
				TakenExams.Add(takenExam);
			}
			else
			{
				existing.TotalDuration = takenExam.TotalDuration;
				existing.FinalScore = takenExam.FinalScore;
				existing.PassScore = takenExam.PassScore;
				existing.Created = takenExam.Created;
				existing.UserUID = takenExam.UserUID;
				existing.ExamID = takenExam.ExamID;
				existing.UnitID = takenExam.UnitID;
				existing.CourseID = takenExam.CourseID;
				existing.AccountUID = takenExam.AccountUID;
			}
		});

		_connection.On<TakenExamDTO>("RemoveTakenExam", takenExam =>
		{
			// Only the Id of the sent DTO is used. An unknown Id does nothing.
			TakenExamDTO? existing = TakenExams.FirstOrDefault(x => x.Id == takenExam.Id);
			if (existing is not null)
				TakenExams.Remove(existing);
		});

		_connection.On<CompletedUnitDTO>("UpdateCompletedUnit", completedUnit =>
		{
			// Update the list of completed units
			CompletedUnitDTO? existing = CompletedUnits.FirstOrDefault(x => x.UnitID == completedUnit.UnitID && x.UserUID == completedUnit.UserUID);
			// Completed units have no Id here. The pair UnitID plus UserUID is their key, so at
			// most one entry exists per unit and user.
			if (existing is null)
			{
				CompletedUnits.Add(completedUnit);
			}
			else
			{
				// UnitID and UserUID already match the key, so only the last three assignments
				// change anything.
				existing.UnitID = completedUnit.UnitID;
				existing.UserUID = completedUnit.UserUID;
				existing.AccountUID = completedUnit.AccountUID;
				existing.CourseID = completedUnit.CourseID;
				existing.Created = completedUnit.Created;
			}
		});

		_connection.On<CompletedUnitDTO>("RemoveCompletedUnit", completedUnit =>
		{
			// Update the list of completed units
			CompletedUnitDTO? existing = CompletedUnits.FirstOrDefault(x => x.UnitID == completedUnit.UnitID && x.UserUID == completedUnit.UserUID);
			if (existing is not null)
				CompletedUnits.Remove(existing);
		});

		_connection.On<UserTaskDTO>("UpdateUserTask", task =>
		{
			// User tasks are upserted by Id, like taken exams.
			UserTaskDTO? existing = UserTasks.FirstOrDefault(x => x.Id == task.Id);
			if (existing is null)
			{
				UserTasks.Add(task);
			}
			else
			{
				existing.UnitID = task.UnitID;
				existing.UserUid = task.UserUid;
				existing.Text = task.Text;
				existing.Filename = task.Filename;
				existing.Created = task.Created;
				existing.StatusID = task.StatusID;
				existing.Reviewed = task.Reviewed;
				existing.ReviewNotes = task.ReviewNotes;
				existing.FinalScore = task.FinalScore;
			}
		});

		_connection.On<UserTaskDTO>("RemoveUserTask", task =>
		{
			var existing = UserTasks.FirstOrDefault(x => x.Id == task.Id);
			if (existing is not null)
				UserTasks.Remove(existing);
		});

		// On a close that StopConnectionAsync did not ask for, the client waits one second and
		// retries the start; if all five attempts fail the exception escapes this handler.
		_connection.Closed += async error =>
		{
			// This also runs on a close from StopConnectionAsync, where error is null. In that
			// case TryStartAsync returns at its first _stopped check.
			_logger.LogError(error, "Connection closed. Reconnecting...");
			await Task.Delay(1000);
			await TryStartAsync();
		};

		// If every attempt fails, the exception reaches the caller and the success message is not
		// logged.
		await TryStartAsync();
		_logger.LogInformation("Connection started.");
	}

	/// <summary>
	/// Logs the pushed timestamp, then forwards it to subscribers.
	/// </summary>
	private void OnUpdateClient(DateTime dt)
	{
		_logger.LogInformation("UpdateClient event received. {DT}", dt);
		UpdateClient?.Invoke(dt);
	}

	public async Task StopConnectionAsync()
	{
		if (_connection is not null)
		{
			// The flag is set before StopAsync so the Closed handler fired by this stop sees it
			// and does not restart.
			_stopped = true;
			await _connection.StopAsync();
			_logger.LogInformation("Connection stopped.");
		}
	}

	public async Task<AccountDTO> AccountLoginAsync(string username, string password)
	{
		// Any state other than Connected, including a reconnect in progress, makes
		// StartConnectionAsync build a new connection. Login sends credentials and needs no stored
		// UID.
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		return await _connection.InvokeAsync<AccountDTO>("AccountLogin", username, password);
	}

	public async Task ExamEnded(UserExamFromLocalApp exam)
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		// The stored token is the account UID. Without one, the method returns after connecting
		// and never calls the hub.
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		if (accountUID is null) return;
		await _connection.InvokeAsync("ExamEnded", accountUID, exam);
	}

	public async Task Completed(int courseId, int unit, Guid user, bool value)
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		if (accountUID is null) return;
		// The arguments are positional, so their order must match the hub method's parameters.
		await _connection.InvokeAsync("Completed", courseId, accountUID, unit, user, value);
	}

	public async Task SubmitTask(int courseId, int unit, Guid user, byte[] fileData, string filename, string? text)
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		if (accountUID is null) return;
		// The whole file goes in one invocation as a byte array.
		await _connection.InvokeAsync("SubmitTask", courseId, accountUID, unit, user, fileData, filename, text);
	}

	public async Task SetUnitSync(int unitID, bool status)
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		if (accountUID is null) return;
		await _connection.InvokeAsync("SetUnitSync", accountUID, unitID, status);
	}

	public async Task AccountLogoutAsync()
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		if (accountUID is null) return;
		await _connection.InvokeAsync("AccountLogout", accountUID);
	}

	public async Task<AccountDTO?> GetAccountAsync()
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		// Null here means no stored UID, while a null from the hub means it found no account.
		if (accountUID is null) return null;
		return await _connection.InvokeAsync<AccountDTO?>("GetAccount", accountUID);
	}

	public async Task DeleteAccountAsync()
	{
		if (_connection is null || _connection.State != HubConnectionState.Connected) await StartConnectionAsync();
		Guid? accountUID = await _tokenStorage.GetTokenAsync();
		if (accountUID is null) return;
		await _connection.InvokeAsync("DeleteAccount", accountUID);
	}
}
