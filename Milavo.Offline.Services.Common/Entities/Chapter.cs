/*
 * A chapter tied through CourseId to one course, holding its units, which point back through
 * Unit.ChapterId.
 */
namespace Milavo.Offline.Services.Common.Entities
{
    public class Chapter
    {
        public int ID { get; set; }
        public string? Name { get; set; }
        public int? SortID { get; set; }
        public int CourseId { get; set; }
        public Course Course { get; set; }
        public List<Unit> Units { get; set; } = new();
    }
}
