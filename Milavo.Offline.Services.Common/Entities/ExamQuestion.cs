namespace Milavo.Offline.Services.Common.Entities
{
    public class ExamQuestion
    {
        public int ID { get; set; }
        public int ExamId { get; set; }
        public Exam Exam { get; set; }
        public string? Question { get; set; }
        /// <summary>
        /// The compact answer list ("t", "v", "score") that ExamQuestionDTO.Answers parses.
        /// </summary>
        public string? AnswersJson { get; set; }
        public string? Description { get; set; }
        public string? PictureData { get; set; }
        public int Score { get; set; }
        public int Feedback { get; set; }
        public int Time { get; set; }
    }
}
