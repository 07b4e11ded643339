/*
 * A unit's video, keyed by Guid UID and tied through UnitId to the single unit whose Video it is.
 * The other fields mirror CoursesResponse.Video one to one.
 */
using System.ComponentModel.DataAnnotations;

namespace Milavo.Offline.Services.Common.Entities
{
    public class Video
    {
        [Key]
        public Guid UID { get; set; }
        public string? Asset { get; set; }
        public int Duration { get; set; }
        public string? Picture { get; set; }
        public string? Path { get; set; }
        public string? Url { get; set; }
        public byte[]? MD5 { get; set; }
        public long? Length { get; set; }
        public int TypeID { get; set; }
        public int UnitId { get; set; }
        public Unit Unit { get; set; }
    }
}
