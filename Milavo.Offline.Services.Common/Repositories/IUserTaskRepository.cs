/*
 * Declares asynchronous storage for user tasks, fetched singly by int id or as lists for one user.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.Common.Repositories
{
    public interface IUserTaskRepository
    {
        Task<UserTask> GetUserTaskAsync(int id);
        /// <summary>
        /// Each overload adds one filter to the last: user only, then unit, then a UserTaskStatuses
        /// value.
        /// </summary>
        Task<IEnumerable<UserTask>> GetUserTasksAsync(Guid userUid);
        Task<IEnumerable<UserTask>> GetUserTasksAsync(Guid userUid, int unitId);
        Task<IEnumerable<UserTask>> GetUserTasksAsync(Guid userUid, int unitId, UserTaskStatuses statusId);
        Task AddUserTaskAsync(UserTask task);
        Task UpdateUserTaskAsync(UserTask task);
        Task DeleteUserTaskAsync(UserTask task);
        Task SaveChangesAsync();
    }
}
