/*
 * Declares async access to completion records: listing by account and course, single lookup, add,
 * update, delete, and a separate SaveChangesAsync.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Milavo.Offline.Services.Common.Repositories
{
    public interface ICompletedUnitsRepository
    {
        Task<IEnumerable<CompletedUnit>> GetCompletedUnitsAsync(Guid accountUID, int courseID);
        /// <summary>
        /// Looks up by account, unit and user only, without the course that is also part of
        /// CompletedUnit's key.
        /// </summary>
        Task<CompletedUnit?> GetCompletedUnitAsync(Guid accountUID, int unitId, Guid userUID);
        Task AddCompletedUnitAsync(CompletedUnit completedUnit);
        Task UpdateCompletedUnitAsync(CompletedUnit completedUnit);
        Task DeleteCompletedUnitAsync(CompletedUnit completedUnit);
        Task SaveChangesAsync();
    }
}
