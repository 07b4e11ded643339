/*
 * An account row keyed by UID; its Users point back through User.AccountId, and its Courses pair
 * with Course.Accounts.
 */
using System.ComponentModel.DataAnnotations;

namespace Milavo.Offline.Services.Common.Entities
{
    public class Account
    {
        [Key]
        public Guid UID { get; set; }
        public string? Name { get; set; }
        public int Type { get; set; }
        public List<User> Users { get; set; } = new();
        public List<Course> Courses { get; set; } = new();
    }
}
