namespace Milavo.Offline.Services.CloudClient.Models
{
    /// <summary>
    /// When a course was last changed in the cloud.
    /// </summary>
    public class CourseDatesResponse
    {
        public int ID { get; set; }
        public long? LastUpdate { get; set; }
    }
}
