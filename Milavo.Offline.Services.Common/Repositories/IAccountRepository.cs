/*
 * Declares async account access: lookup by Guid, listing, add, update, delete, and a separate
 * SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.Common.Repositories
{
    public interface IAccountRepository
    {
        /// <summary>
        /// The result is nullable, so callers must handle the case of no matching account.
        /// </summary>
        Task<Account?> GetAccountAsync(Guid accountId);
        Task<IEnumerable<Account>> GetAllAccountsAsync();
        Task AddAccountAsync(Account account);
        Task UpdateAccountAsync(Account account);
        Task DeleteAccountAsync(Account account);
        Task SaveChangesAsync();
    }
}
