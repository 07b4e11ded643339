// Stand-in for the cloud service, which cannot be had here: the seed data and what is kept of
// what the local server posts.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CloudApi
{
    /// <summary>
    /// The shipped seed.json: accounts with their users, and the course trees. Members the
    /// stand-in does not use pass through as they are written in the file.
    /// </summary>
    public class Seed
    {
        public List<Account> Accounts { get; set; } = [];
        public List<Course> Courses { get; set; } = [];

        public static Seed Load(string folder)
        {
            var seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(folder, "seed.json")), JsonSerializerOptions.Web)!;
            foreach (var unit in seed.Courses.SelectMany(c => c.Chapters).SelectMany(c => c.Units))
            {
                foreach (var attachment in unit.Attachments ?? [])
                    (attachment.Length, attachment.Md5) = Measure(folder, attachment.Url);
                if (unit.Video is { } video)
                {
                    (video.Length, video.Md5) = Measure(folder, video.Url);
                    foreach (var file in video.Files)
                        file.Length = Measure(folder, file.Url).Length;
                }
            }
            return seed;
        }

        /// <summary>
        /// Length and MD5 of a shipped file, named by its url relative to the program's folder.
        /// </summary>
        static (long Length, byte[] Md5) Measure(string folder, string url)
        {
            var bytes = File.ReadAllBytes(Path.Combine(folder, url));
            return (bytes.Length, MD5.HashData(bytes));
        }
    }

    public class Account
    {
        public Guid Uid { get; set; }
        public string Name { get; set; }
        public int TypeId { get; set; }
        public List<AccountCourse> Courses { get; set; } = [];
        public List<User> Users { get; set; } = [];
    }

    public class AccountCourse
    {
        public int Id { get; set; }
        public DateOnly? Expiry { get; set; }
    }

    public class User
    {
        public Guid Uid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int TypeId { get; set; }
        public string Email { get; set; }
        public int Mobile { get; set; }
        public bool IsMale { get; set; }
        public string Password { get; set; }
        public List<int> Courses { get; set; } = [];
    }

    public class Course
    {
        public int Id { get; set; }
        public long LastUpdate { get; set; }
        public List<Chapter> Chapters { get; set; } = [];
        [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
    }

    public class Chapter
    {
        public List<Unit> Units { get; set; } = [];
        [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
    }

    public class Unit
    {
        public int Id { get; set; }
        public List<Attachment>? Attachments { get; set; }
        public Video? Video { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
    }

    public class Attachment
    {
        public string Path { get; set; }
        public string Url { get; set; }
        public long? Length { get; set; }
        public byte[]? Md5 { get; set; }
        [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
    }

    /// <summary>
    /// Path and Url name the video's main file; Files are all the files a download takes.
    /// </summary>
    public class Video
    {
        public Guid Uid { get; set; }
        public string Path { get; set; }
        public string Url { get; set; }
        public long? Length { get; set; }
        public byte[]? Md5 { get; set; }
        public List<VideoFile> Files { get; set; } = [];
        [JsonExtensionData] public Dictionary<string, JsonElement>? Rest { get; set; }
    }

    public class VideoFile
    {
        public string Path { get; set; }
        public string Url { get; set; }
        public long? Length { get; set; }
    }

    /// <summary>
    /// One login: the account and user it is for and its current token pair.
    /// </summary>
    public class Session
    {
        public Account Account { get; set; }
        public User User { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    public record LoginRequest(string Username, string Password, string Client);
    public record ExamAnswerPost(int Score, int Duration);
    public record ExamPost(Guid Uid, int UnitID, Guid UserUid, DateTime Created, int PassScore, int ExamID, List<ExamAnswerPost> Answers);
    public record TaskPost(Guid Uid, int UnitID, Guid UserUid, DateTime Created, string Text, string Filename, string FileBase64);
    public record GameEvent(Guid Uid, Guid GameUID, int UnitID, Guid UserUid, string? Event, int Score, DateTime Created);

    public record TakenExam(int Id, int ExamID, int UnitID, Guid UserUID, DateTime Created, int PassScore, int FinalScore, int TotalDuration);
    public record Completion(int UnitID, Guid UserUID, DateTime Created);
    public record UserTask(int Id, int UnitID, Guid UserUid, string Text, string Filename, DateTime Created, int StatusID, DateTime? Reviewed, string? ReviewNotes, int? FinalScore);
}
