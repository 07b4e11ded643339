/*
 * Reads and writes completed-unit rows through the injected MainDbContext. Add, update and delete
 * only stage changes in the context's change tracker. Nothing reaches the database until
 * SaveChangesAsync runs, and that call commits everything staged in the context.
 */
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Milavo.Offline.Services.Common.Repositories
{
    public class CompletedUnitsRepository: ICompletedUnitsRepository
    {
        readonly MainDbContext _context;
        public CompletedUnitsRepository(MainDbContext context) => _context = context;

        /// <summary>
        /// Matches rows for every user in the account and course. Results are untracked, so edits
        /// to them need UpdateCompletedUnitAsync before saving.
        /// </summary>
        public async Task<IEnumerable<CompletedUnit>> GetCompletedUnitsAsync(Guid accountUID, int courseID) =>
            await _context.CompletedUnits.AsNoTrackingWithIdentityResolution()
                .Where(cu => cu.AccountUID == accountUID && cu.CourseID == courseID).ToListAsync();
        /// <summary>
        /// Returns a tracked row, so changes to it are saved without calling Update. Returns null
        /// when no row matches all three keys.
        /// </summary>
        public async Task<CompletedUnit?> GetCompletedUnitAsync(Guid accountUID, int unitId, Guid userUID) =>
            await _context.CompletedUnits.FirstOrDefaultAsync(cu => cu.AccountUID == accountUID && cu.UnitID == unitId && cu.UserUID == userUID);

        public async Task AddCompletedUnitAsync(CompletedUnit completedUnit) => await _context.CompletedUnits.AddAsync(completedUnit);
        public async Task UpdateCompletedUnitAsync(CompletedUnit completedUnit) => _context.CompletedUnits.Update(completedUnit);
        public async Task DeleteCompletedUnitAsync(CompletedUnit completedUnit)=>_context.CompletedUnits.Remove(completedUnit);

        public async Task SaveChangesAsync()
        {
            await _context.SaveChangesAsync();
        }
    }
}
