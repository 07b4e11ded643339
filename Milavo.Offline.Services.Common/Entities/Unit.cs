/*
 * A unit within a chapter, linked by ChapterId. It holds many attachments but at most one article,
 * video, game and exam, each pointing back through its own UnitId. Its scalar fields, Synced
 * included, match CoursesResponse.Unit one to one.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class Unit
    {
        public int ID { get; set; }
        public int? TypeID { get; set; }
        public int? RefID { get; set; }
        public string? Title { get; set; }
        public string? Passcode { get; set; }
        public bool CompleteTaskAfterReview { get; set; }
        public string? Author { get; set; }
        public string? Summary { get; set; }
        public string? Text { get; set; }
        public bool Synced { get; set; }
        public int? SortID { get; set; }
        public int ChapterId { get; set; }
        public Chapter Chapter { get; set; }
        public List<Attachment> Attachments { get; set; } = new();
        public Article? Article { get; set; }
        public Video? Video { get; set; }
        public Game? Game { get; set; }
        public Exam? Exam { get; set; }
    }
}
