/*
 * A file of a unit; UnitId links it to Unit.Attachments, so one unit holds many. Strings are
 * nullable here, unlike on CoursesResponse's Attachment.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class Attachment
    {
        public int ID { get; set; }
        public string? Title { get; set; }
        public string? Text { get; set; }
        public string? Path { get; set; }
        public string? Url { get; set; }
        public byte[]? MD5 { get; set; }
        public long? Length { get; set; }
        public int TypeID { get; set; }
        public int UnitId { get; set; }
        public Unit Unit { get; set; }
    }
}
