using Milavo.Offline.Shared.Communication.DTO;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using System.Collections.ObjectModel;

namespace Milavo.Offline.Shared.Communication;

/// <summary>
/// Hub calls that need an account read the stored token first and do nothing when it is absent.
/// </summary>
public interface IClient
{
	event Action<DateTime>? UpdateClient;
	event Action<AccountDTO>? UpdateAccount;
	event Action<string?>? FileSyncUpdate;
	event Action<bool> OnlineStatus;


	/// <summary>
	/// These static members belong to the interface type itself, not to implementers, so they are
	/// reached through IClient and not through an instance. They are the lists Client fills.
	/// </summary>
	public static ObservableCollection<TakenExamDTO> TakenExams => Client.TakenExams;
	public static ObservableCollection<CompletedUnitDTO> CompletedUnits => Client.CompletedUnits;
	public static ObservableCollection<UserTaskDTO> UserTasks => Client.UserTasks;

	Task StartConnectionAsync();
	Task StopConnectionAsync();
	Task<AccountDTO> AccountLoginAsync(string username, string password);
	Task SetUnitSync(int unitID, bool status);
	Task AccountLogoutAsync();
	Task<AccountDTO?> GetAccountAsync();
	Task DeleteAccountAsync();
	Task ExamEnded(UserExamFromLocalApp exam);
	Task Completed(int courseId, int unit, Guid user, bool value);
	Task SubmitTask(int courseId, int unit, Guid user, byte[] fileData, string filename, string? text);
}
