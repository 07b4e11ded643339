namespace Milavo.Offline.Services.CloudClient.Models
{
    /// <summary>
    /// The identity of the logged-in account: its courses with their expiry and its users.
    /// </summary>
    public class AccountResponse
    {
        public Guid Uid { get; set; }
        public string Name { get; set; }
        public int TypeId { get; set; }
        public List<Course> Courses { get; set; } = [];
        public List<AccountUser> Users { get; set; } = [];
    }

    public class Course
    {
        public int ID { get; set; }
        public DateOnly? Expiry { get; set; }
    }

    public class AccountUser
    {
        public Guid Uid { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public int? TypeId { get; set; }
        public string Email { get; set; }
        public int Mobile { get; set; }
        public bool? IsMale { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// IDs of the courses this user learns.
        /// </summary>
        public List<int>? Courses { get; set; }
    }
}
