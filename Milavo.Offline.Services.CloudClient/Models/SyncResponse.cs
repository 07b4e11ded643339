namespace Milavo.Offline.Services.CloudClient.Models
{
    /// <summary>
    /// The units marked for offline use, each with its attachments and video.
    /// </summary>
    public class SyncResponse
    {
        public List<Unit> Units { get; set; } = [];
    }

    /// <summary>
    /// One downloadable file of a video.
    /// </summary>
    public class SyncVideoResponse
    {
        public string Path { get; set; }
        public string Url { get; set; }
        public long? Length { get; set; }
    }

    public class VideoURL
    {
        public string Url { get; set; }
    }
}
