/*
 * Declares user storage: asynchronous lookup by Guid or token, listing, add, update, delete and
 * save, plus one synchronous call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.Common.Repositories
{
    public interface IUserRepository
    {
        Task<User> GetUserAsync(Guid userId);
        Task<IEnumerable<User>> GetAllUsersAsync();
        Task AddUserAsync(User user);
        Task UpdateUserAsync(User user);
        Task DeleteUserAsync(User user);
        Task SaveChangesAsync();

        Task<User> GetUserByTokenAsync(string token);

        /// <summary>
        /// Unlike every other member here, this returns the User directly instead of a Task.
        /// </summary>
        User GetMainUser(Guid accountUID);
    }
}
