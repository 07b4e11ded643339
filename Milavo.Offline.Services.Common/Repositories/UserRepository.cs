using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Milavo.Offline.Services.Common.Repositories
{
    /// <summary>
    /// Writes are only staged in the context and are persisted by SaveChangesAsync.
    /// </summary>
    public class UserRepository : IUserRepository
    {
        readonly MainDbContext _context;

        public UserRepository(MainDbContext context) => _context = context;

        /// <summary>
        /// The user's courses come along, so callers can check and extend them.
        /// </summary>
        public async Task<User?> GetUserAsync(Guid userId) =>
            await _context.Users.Include(u => u.Courses).FirstOrDefaultAsync(u => u.UID == userId);

        public async Task<IEnumerable<User>> GetAllUsersAsync() => await _context.Users.ToListAsync();

        public async Task AddUserAsync(User user) => await _context.Users.AddAsync(user);

        public async Task UpdateUserAsync(User user) => _context.Users.Update(user);

        public async Task DeleteUserAsync(User user) => _context.Users.Remove(user);

        public async Task SaveChangesAsync()
        {
            await _context.SaveChangesAsync();
        }

        public async Task<User?> GetUserByTokenAsync(string token) =>
            await _context.Users.FirstOrDefaultAsync(u => u.Token == token);

        /// <summary>
        /// The main user is the account's Parent, whose token is sent to the cloud.
        /// </summary>
        public User? GetMainUser(Guid accountUID) =>
            _context.Users.FirstOrDefault(u => u.AccountId == accountUID && u.Type == UserType.Parent);
    }
}
