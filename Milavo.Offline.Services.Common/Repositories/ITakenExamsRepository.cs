/*
 * Declares asynchronous storage for taken-exam records, with lookup by int id and two listing
 * overloads.
 */
using Milavo.Offline.Services.Common.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Milavo.Offline.Services.Common.Repositories
{
    public interface ITakenExamsRepository
    {
        /// <summary>
        /// This overload narrows by unit, exam and user as well as by the account and course that
        /// the shorter overload uses.
        /// </summary>
        Task<IEnumerable<TakenExam>> GetTakenExamsAsync(Guid accountUID, int courseID, int unitId, int examId, Guid userUID);
        Task<TakenExam> GetTakenExamAsync(int id);
        Task<IEnumerable<TakenExam>> GetTakenExamsAsync(Guid accountUID, int courseID);
        Task AddTakenExamAsync(TakenExam takenExam);
        Task UpdateTakenExamAsync(TakenExam takenExam);
        Task DeleteTakenExamAsync(TakenExam takenExam);
        Task SaveChangesAsync();
        /// <summary>
        /// Returns an int id asynchronously, and no parameter scopes it to an account or course.
        /// </summary>
        Task<int> GetNextLocalID();
    }
}
