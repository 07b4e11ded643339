/*
 * Carries the cloud's records of one course's use: taken exams, completed units and user tasks.
 * Each list is nullable, so a list missing from the body arrives as null rather than empty and
 * must be checked. TakenExam and CompletedUnit add AccountUID and CourseID, which these rows lack.
 */
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.CloudClient.Models
{
    /// <summary>
    /// What the cloud holds of an account's use of one course.
    /// </summary>
    public class UsagesResponse
    {
        public List<TakenExamResponse>? TakenExams { get; set; }
        public List<CompletedResponse>? Completed { get; set; }
        public List<UserTaskResponse>? UserTasks { get; set; }
    }

    public class TakenExamResponse
    {
        public int ID { get; set; }
        public int ExamID { get; set; }
        public int UnitID { get; set; }
        public Guid UserUID { get; set; }
        public DateTime Created { get; set; }
        public int PassScore { get; set; }
        public int FinalScore { get; set; }
        public int TotalDuration { get; set; }
    }

    public class CompletedResponse
    {
        public int UnitID { get; set; }
        public Guid UserUID { get; set; }
        public DateTime Created { get; set; }
    }

    public class UserTaskResponse
    {
        public int ID { get; set; }
        public int UnitID { get; set; }
        public Guid UserUid { get; set; }
        public string Text { get; set; }
        public string Filename { get; set; }
        public DateTime Created { get; set; }
        /// <summary>
        /// Uses the entity enum UserTaskStatuses, the same type as UserTask.StatusID.
        /// </summary>
        public UserTaskStatuses StatusID { get; set; }
        public DateTime? Reviewed { get; set; }
        public string? ReviewNotes { get; set; }
        public int? FinalScore { get; set; }
    }
}
