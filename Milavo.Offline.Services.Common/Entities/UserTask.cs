/*
 * A task a user submitted for a unit, field for field as in UserTaskResponse; it keeps the file
 * name, not the base64 file that UserTaskFromLocalApp carries.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class UserTask
    {
        public int ID { get; set; }
        public int UnitID { get; set; }
        public Guid UserUid { get; set; }
        public string? Text { get; set; }
        public string? Filename { get; set; }
        public DateTime Created { get; set; }
        public UserTaskStatuses StatusID { get; set; }
        public DateTime? Reviewed { get; set; }
        public string? ReviewNotes { get; set; }
        public int? FinalScore { get; set; }
    }
}
