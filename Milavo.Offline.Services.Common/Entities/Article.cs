/*
 * An article keyed by Guid UID and tied through UnitId to the unit holding it.
 */
using System.ComponentModel.DataAnnotations;

namespace Milavo.Offline.Services.Common.Entities
{
    public class Article
    {
        [Key]
        public Guid UID { get; set; }
        public string? Path { get; set; }
        public int UnitId { get; set; }
        public Unit Unit { get; set; }
    }
}
