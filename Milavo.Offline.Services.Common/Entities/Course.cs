/*
 * A course as stored offline. Background through Intro hold what CoursesResponse nests under
 * Settings, and Expires and Gender sit where the cloud has Expiry and GenderID. Accounts pair with
 * Account.Courses, and Users with User.Courses.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class Course
    {
        public int ID { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public DateOnly? Expires { get; set; }
        public int? Gender { get; set; }
        public string? CreatorName { get; set; }
        public long? LastUpdate { get; set; }
        public string? Background { get; set; }
        public int? ViewMin { get; set; }
        public int? ViewMax { get; set; }
        public bool? IsLinear { get; set; }
        public string? Hero { get; set; }
        public string? Intro { get; set; }
        public List<string>? Tags { get; set; }
        public List<Chapter> Chapters { get; set; } = new();
        public List<Account> Accounts { get; set; } = new();
        public List<User> Users { get; set; } = new();
    }
}
