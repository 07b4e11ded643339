/*
 * Reads and writes user tasks through the injected MainDbContext. The query overloads narrow step
 * by step, first by user, then by unit, then by status, and each returns tasks newest first by
 * Created. Add, update and delete only stage changes, so SaveChangesAsync must follow them to
 * write anything.
 */
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Milavo.Offline.Services.Common.Repositories
{
    public class UserTaskRepository : IUserTaskRepository
    {
        readonly MainDbContext _context;

        public UserTaskRepository(MainDbContext context) => _context = context;

        /// <summary>
        /// FindAsync first checks entities the context already tracks before querying, and returns
        /// null when the ID is absent.
        /// </summary>
        public async Task<UserTask?> GetUserTaskAsync(int id) => await _context.UserTasks.FindAsync(id);

        public async Task<IEnumerable<UserTask>> GetUserTasksAsync(Guid userUid) =>
            await _context.UserTasks.Where(t => t.UserUid == userUid)
                .OrderByDescending(t => t.Created).ToListAsync();

        public async Task<IEnumerable<UserTask>> GetUserTasksAsync(Guid userUid, int unitId) =>
            await _context.UserTasks.Where(t => t.UserUid == userUid && t.UnitID == unitId)
                .OrderByDescending(t => t.Created).ToListAsync();

        public async Task<IEnumerable<UserTask>> GetUserTasksAsync(Guid userUid, int unitId, UserTaskStatuses statusId) =>
            await _context.UserTasks.Where(t => t.UserUid == userUid && t.UnitID == unitId && t.StatusID == statusId)
                .OrderByDescending(t => t.Created).ToListAsync();

        public async Task AddUserTaskAsync(UserTask task) => await _context.UserTasks.AddAsync(task);

        /// <summary>
        /// Update marks the whole entity as modified, so every column is written on the next save,
        /// even for an untracked instance.
        /// </summary>
        public async Task UpdateUserTaskAsync(UserTask task) => _context.UserTasks.Update(task);

        public async Task DeleteUserTaskAsync(UserTask task) => _context.UserTasks.Remove(task);

        public async Task SaveChangesAsync()
        {
            await _context.SaveChangesAsync();
        }
    }
}
