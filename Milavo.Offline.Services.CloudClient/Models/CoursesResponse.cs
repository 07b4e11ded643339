/*
 * Describes a course as the cloud sends it: the course, then its chapters and units, then each
 * unit's attachments, video, exam, article and game. Nesting takes the place of the parent ids the
 * entities carry, such as Chapter.CourseId and Unit.ChapterId. Strings here are non-nullable,
 * while the entity counterparts allow null. GenderID sits where the entity has Gender, and
 * Settings holds values that Course keeps directly.
 */
namespace Milavo.Offline.Services.CloudClient.Models
{
    /// <summary>
    /// A whole course tree. Members named as on the entities are filled by MapperProfile; a unit's
    /// exam, article and game are named apart so that map leaves them to the account sync.
    /// </summary>
    public class CoursesResponse
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? GenderID { get; set; }
        public string CreatorName { get; set; }
        public List<string>? Tags { get; set; }
        public string Description { get; set; }
        public long? LastUpdate { get; set; }
        /// <summary>
        /// Starts as an empty object, so a body without settings still yields one rather than null.
        /// </summary>
        public CourseSettings Settings { get; set; } = new();
        public List<Chapter> Chapters { get; set; } = [];
    }

    /// <summary>
    /// Course keeps these six values as its own fields, not as a separate object.
    /// </summary>
    public class CourseSettings
    {
        public string? Background { get; set; }
        public int? ViewMin { get; set; }
        public int? ViewMax { get; set; }
        public bool? IsLinear { get; set; }
        public string? Hero { get; set; }
        public string? Intro { get; set; }
    }

    public class Chapter
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public int? SortID { get; set; }
        /// <summary>
        /// May be null, whereas Chapter.Units on the entity starts as an empty list.
        /// </summary>
        public List<Unit>? Units { get; set; }
    }

    public class Unit
    {
        public int ID { get; set; }
        public int? TypeID { get; set; }
        public int? RefID { get; set; }
        public string Title { get; set; }
        public string Passcode { get; set; }
        public bool CompleteTaskAfterReview { get; set; }
        public string Author { get; set; }
        public string Summary { get; set; }
        public string Text { get; set; }
        public bool Synced { get; set; }
        public int? SortID { get; set; }
        /// <summary>
        /// May be null, whereas Unit.Attachments on the entity starts as an empty list.
        /// </summary>
        public List<Attachment>? Attachments { get; set; }
        public Video? Video { get; set; }
        public Exam? ExamInfo { get; set; }
        public Article? ArticleInfo { get; set; }
        public Game? GameInfo { get; set; }
    }

    public class Attachment
    {
        public int ID { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public byte[]? MD5 { get; set; }
        public long? Length { get; set; }
        public int TypeID { get; set; }
    }

    public class Video
    {
        public Guid UID { get; set; }
        public string Asset { get; set; }
        public int Duration { get; set; }
        public string Picture { get; set; }
        public long? Length { get; set; }
        public byte[]? MD5 { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public int TypeID { get; set; }
    }

    public class Article
    {
        public Guid UID { get; set; }
        public string Path { get; set; }
    }

    public class Game
    {
        public Guid UID { get; set; }
        public string Path { get; set; }
    }

    public class Exam
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public ExamSettings? Settings { get; set; }
        /// <summary>
        /// Starts empty, so an exam sent without questions still yields an empty list.
        /// </summary>
        public List<ExamQuestion> Questions { get; set; } = [];
    }

    public class ExamSettings
    {
        public int? PassingScore { get; set; }
        public bool? IsLTR { get; set; }
        public bool? ScrambleQuestions { get; set; }
        public int? DefaultQuestionTime { get; set; }
        public bool? CanReturn { get; set; }
    }

    public class ExamQuestion
    {
        public int ID { get; set; }
        public string Question { get; set; }
        /// <summary>
        /// Kept as raw text, the same form that ExamQuestion.AnswersJson stores.
        /// </summary>
        public string AnswersJson { get; set; }
        public string? Description { get; set; }
        public string? PictureData { get; set; }
        public int Score { get; set; }
        public int Feedback { get; set; }
        public int Time { get; set; }
    }
}
