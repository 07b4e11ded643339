/*
 * Declares the cloud calls: login and refresh, account and course reads, usages, sync marks per
 * unit, video links, and posts of games, exams, completions and tasks.
 */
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
        /// <summary>
        /// The only call whose token may be left out; it defaults to null.
        /// </summary>
        Task<AccountResponse?> GetAccountAsync(string? token = null, bool retried = false);
        Task<List<CourseDatesResponse>?> GetCourseDatesAsync(string token, int[] ids, bool retried = false);
        Task<List<CoursesResponse>?> GetCoursesAsync(string token, int[] ids, bool retried = false);
        /// <summary>
        /// Declared non-nullable, as are LoginAsync, GetSyncVideoAsync and GetVideoAsync, while the
        /// other reads may return null.
        /// </summary>
        Task<UsagesResponse> GetUsages(string token, int courseID, bool retried = false);
        Task<SyncResponse?> GetSyncsAsync(string token, bool retried = false);
        Task PostSyncs(string token, int unit, bool retried = false);
        Task DeleteSyncs(string token, int unit, bool retried = false);
        Task<List<SyncVideoResponse>> GetSyncVideoAsync(string token, Guid videoUID, bool retried = false);
        /// <summary>
        /// Takes neither a token nor a retried flag, unlike GetSyncVideoAsync, which also asks by a
        /// video Guid.
        /// </summary>
        Task<VideoURL> GetVideoAsync(Guid uid);
        Task PostUserGames(string token, Common.GameEventToCloud data, bool retried = false);
        Task PostUserExams(string token, Shared.Communication.DTO.Exams.UserExamFromLocalApp data, bool retried = false);
        Task PostCompleted(string token, Shared.Communication.DTO.Exams.CompletedCommand data, bool retried = false);
        Task PostUserTask(string token, UserTaskFromLocalApp data, bool retried = false);
    }
}
