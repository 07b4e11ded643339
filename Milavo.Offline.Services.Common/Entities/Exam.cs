/*
 * An exam tied to its unit through UnitId, with at most one Settings row and its questions.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class Exam
    {
        public int ID { get; set; }
        public string? Name { get; set; }
        public int UnitId { get; set; }
        public Unit Unit { get; set; }
        public ExamSettings? Settings { get; set; }
        public List<ExamQuestion> Questions { get; set; } = new();
    }
}
