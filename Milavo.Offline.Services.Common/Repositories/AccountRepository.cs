/*
 * Reads accounts with their users and course content from MainDbContext, and stages inserts,
 * updates and deletes on that same context. GetAccountAsync first checks for the account with a
 * compiled no-tracking query. It then loads the full course tree with split queries, and if that
 * load throws, it clears the change tracker and returns a shallower graph. Add, update and delete
 * only mark entities in the context, and nothing reaches the database until SaveChangesAsync is
 * called.
 */
using Microsoft.EntityFrameworkCore;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.Common.Repositories;

public class AccountRepository : IAccountRepository
{
    private readonly MainDbContext _context;

        /// <summary>
        /// Compiled once and shared by every instance; it filters on UID and yields untracked rows.
        /// </summary>
        private static readonly Func<MainDbContext, Guid, IAsyncEnumerable<Account>> _getAccountCompiled =
        EF.CompileAsyncQuery((MainDbContext context, Guid accountId) =>
            context.Accounts.AsNoTracking().Where(a => a.UID == accountId));

    public AccountRepository(MainDbContext context)
    {
        _context = context;
    }

        /// <summary>
        /// Returns null, with the warning suppressed by !, when no account matches accountId.
        /// </summary>
        public async Task<Account> GetAccountAsync(Guid accountId)
    {
        Account? account = null;
        await foreach (var result in _getAccountCompiled(_context, accountId))
        {
            account = result;
            break; // We know it returns at most 1 account
        }
        
        if (account is null) return null!;
        
        // AsNoTrackingWithIdentityResolution makes an entity reached along several Include paths
        // appear as one instance. AsSplitQuery sends separate SQL per included collection instead
        // of one wide join.
        try
        {
            // Load everything efficiently with separate queries
            var fullAccount = await _context.Accounts
                .AsNoTrackingWithIdentityResolution()
                .AsSplitQuery()
                .Where(a => a.UID == account.UID)
                .Include(a => a.Users).ThenInclude(u => u.Courses)
                .Include(a => a.Courses)
                    .ThenInclude(c => c.Chapters)
                    .ThenInclude(ch => ch.Units)
                    .ThenInclude(u => u.Video)
                .Include(a => a.Courses)
                    .ThenInclude(c => c.Chapters)
                    .ThenInclude(ch => ch.Units)
                    .ThenInclude(u => u.Article)
                .Include(a => a.Courses)
                    .ThenInclude(c => c.Chapters)
                    .ThenInclude(ch => ch.Units)
                    .ThenInclude(u => u.Attachments)
                .Include(a => a.Courses)
                    .ThenInclude(c => c.Chapters)
                    .ThenInclude(ch => ch.Units)
                    .ThenInclude(u => u.Game)
                .Include(a => a.Courses)
                    .ThenInclude(c => c.Chapters)
                    .ThenInclude(ch => ch.Units)
                    .ThenInclude(u => u.Exam)
                    .ThenInclude(e => e.Settings)
                .Include(a => a.Courses)
                    .ThenInclude(c => c.Chapters)
                    .ThenInclude(ch => ch.Units)
                    .ThenInclude(u => u.Exam)
                    .ThenInclude(e => e.Questions)
                .FirstOrDefaultAsync();

            return fullAccount!;
        }
        catch
        {
            // Fallback to minimal data if optimized loading fails
            _context.ChangeTracker.Clear();
            
            // The tracker is cleared before retrying, and this graph stops at the account's users
            // and courses, without chapters or units.
            return await _context.Accounts
                .AsNoTracking()
                .Where(a => a.UID == account.UID)
                .Include(a => a.Users).ThenInclude(u => u.Courses)
                .Include(a => a.Courses)
                .FirstOrDefaultAsync()!;
        }
    }

    /// <summary>
    /// Unlike GetAccountAsync, these results are tracked, so edits to them are picked up by
    /// SaveChangesAsync.
    /// </summary>
    public async Task<IEnumerable<Account>> GetAllAccountsAsync()
    {
        return await _context.Accounts
            .Include(a => a.Users)
            .ThenInclude(u => u.Courses)
            .Include(a => a.Courses)
            .ToListAsync();
    }

    public async Task AddAccountAsync(Account account)
    {
        await _context.Accounts.AddAsync(account);
    }

    public async Task UpdateAccountAsync(Account account)
    {
         // Update attaches the account and the entities reachable from it, marking those with keys
         // set as Modified.
         _context.Accounts.Update(account);
    }

    public async Task DeleteAccountAsync(Account account)
    {
         _context.Accounts.Remove(account);
    }

    public async Task SaveChangesAsync()
    {
        await _context.SaveChangesAsync();
    }
}
