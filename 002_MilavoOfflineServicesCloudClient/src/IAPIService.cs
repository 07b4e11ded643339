using Milavo.Offline.Services.CloudClient.Models;

namespace Milavo.Offline.Services.CloudClient
{
    /// <summary>
    /// The cloud calls the server makes. Each call that takes a token renews it once on a 401 and
    /// saves the new pair on the user that held it.
    /// </summary>
    public interface IAPIService
    {
        Task<LoginResponse> LoginAsync(string username, string password);
        Task<LoginResponse?> RefreshTokenAsync(string refreshToken);
        Task<AccountResponse?> GetAccountAsync(string? token = null);
        Task<List<CourseDatesResponse>?> GetCourseDatesAsync(string token, int[] ids);
        Task<List<CoursesResponse>?> GetCoursesAsync(string token, int[] ids);
        Task<UsagesResponse> GetUsages(string token, int courseID);
        Task<SyncResponse?> GetSyncsAsync(string token);
        Task PostSyncs(string token, int unit);
        Task DeleteSyncs(string token, int unit);
        Task<List<SyncVideoResponse>> GetSyncVideoAsync(string token, Guid videoUID);
        Task<VideoURL> GetVideoAsync(Guid uid);
        Task PostUserGames(string token, Common.GameEventToCloud data);
        Task PostUserExams(string token, Shared.Communication.DTO.Exams.UserExamFromLocalApp data);
        Task PostCompleted(string token, Shared.Communication.DTO.Exams.CompletedCommand data);
        Task PostUserTask(string token, UserTaskFromLocalApp data);
    }
}
