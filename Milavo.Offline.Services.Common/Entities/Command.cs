/*
 * A row keyed by the Guid Key, so each Key can be stored once.
 */
using System.ComponentModel.DataAnnotations;

namespace Milavo.Offline.Services.Common.Entities
{
    public class Command
    {
        [Key]
        public Guid Key { get; set; }
        public DateTime Created { get; set; }
    }
}
