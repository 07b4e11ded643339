/*
 * Has no ID of its own: CourseRepository.GetExamSettingsAsync finds it by the exam's ID, so there
 * is one settings row per exam.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class ExamSettings
    {
        public int ExamId { get; set; }
        public Exam Exam { get; set; }
        public int? PassingScore { get; set; }
        public bool? IsLTR { get; set; }
        public bool? ScrambleQuestions { get; set; }
        public int? DefaultQuestionTime { get; set; }
        public bool? CanReturn { get; set; }
    }
}
