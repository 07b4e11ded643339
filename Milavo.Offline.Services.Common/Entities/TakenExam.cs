/*
 * One exam attempt by a user. AccountUID and CourseID have no counterpart in TakenExamResponse.
 * FlagForDelete is [NotMapped], so it is never stored and reads false after each load.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Milavo.Offline.Services.Common.Entities
{
    public class TakenExam
    {
        public int ID { get; set; }
        public Guid AccountUID { get; set; }
        public int CourseID { get; set; }
        public int UnitID { get; set; }
        public int ExamID { get; set; }
        public Guid UserUID { get; set; }
        public int PassScore { get; set; }
        public int FinalScore { get; set; }
        public int TotalDuration { get; set; }
        public DateTime Created { get; set; }
        [NotMapped]
        public bool FlagForDelete { get; set; }
    }
}
