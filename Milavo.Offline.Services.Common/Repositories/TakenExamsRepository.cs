using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Milavo.Offline.Services.Common.Repositories
{
    /// <summary>
    /// Add, update and delete only stage changes in the shared context; nothing reaches the
    /// database until SaveChangesAsync is called.
    /// </summary>
    public class TakenExamsRepository: ITakenExamsRepository
    {
        readonly MainDbContext _context;
        public TakenExamsRepository(MainDbContext context) => _context = context;
        public async Task<IEnumerable<TakenExam>> GetTakenExamsAsync(Guid accountUID, int courseID, int unitId, int examId, Guid userUID)=>
            await _context.TakenExams.Where(te => te.AccountUID == accountUID && te.CourseID == courseID && te.UnitID == unitId && te.ExamID == examId && te.UserUID == userUID).ToListAsync();
        public async Task<TakenExam?> GetTakenExamAsync(int id) => await _context.TakenExams.FindAsync(id);
        public async Task<IEnumerable<TakenExam>> GetTakenExamsAsync(Guid accountUID, int courseID) => await _context.TakenExams.Where(te=>te.AccountUID==accountUID && te.CourseID==courseID).ToListAsync();
        public async Task AddTakenExamAsync(TakenExam takenExam) => await _context.TakenExams.AddAsync(takenExam);
        
        public async Task UpdateTakenExamAsync(TakenExam takenExam) => _context.TakenExams.Update(takenExam);
        public async Task DeleteTakenExamAsync(TakenExam takenExam) => _context.TakenExams.Remove(takenExam);
        
        /// <summary>
        /// Takes the smallest stored ID and steps 13 below it, so each new local ID is lower than
        /// every existing one. For example, a minimum of -5 gives -18. An empty table counts as a
        /// minimum of 0, so the first local ID is -13.
        /// </summary>
        public async Task<int> GetNextLocalID()
        {
            int minID = await _context.TakenExams.MinAsync(te=>(int?)te.ID) ?? 0;
            return minID-13;
        }

        public async Task SaveChangesAsync()
        {
            await _context.SaveChangesAsync();
        }
    }
}
