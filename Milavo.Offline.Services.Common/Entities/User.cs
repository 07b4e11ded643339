/*
 * A person of an account, linked by AccountId. Token and RefreshToken hold the cloud token pair,
 * and UserRepository.GetUserByTokenAsync finds the user by Token. Courses pairs with Course.Users.
 * IsMale is never null here, unlike AccountUser.IsMale.
 */
using System.ComponentModel.DataAnnotations;

namespace Milavo.Offline.Services.Common.Entities
{
    public class User
    {
        [Key]
        public Guid UID { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public UserType Type { get; set; }
        public string? Email { get; set; }
        public int Mobile { get; set; }
        public bool IsMale { get; set; }
        public string? Password { get; set; }
        public string? Token { get; set; }
        public string? RefreshToken { get; set; }
        public Guid AccountId { get; set; }
        public Account Account { get; set; }
        public List<Course> Courses { get; set; } = new();
    }
}
