/*
 * A unit completed by a user, with its account and course. FlagForDelete is never stored and is
 * false on each load.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Milavo.Offline.Services.Common.Entities
{
    public class CompletedUnit
    {
        public Guid AccountUID { get; set; }
        public int CourseID { get; set; }
        public int UnitID { get; set; }
        public Guid UserUID { get; set; }
        public DateTime Created { get; set; }
        [NotMapped]
        public bool FlagForDelete { get; set; }
    }
}
