namespace Milavo.Offline.Services.CloudClient.Models
{
    /// <summary>
    /// A submitted task as queued by the server and posted to the cloud; the file travels as
    /// base64.
    /// </summary>
    public class UserTaskFromLocalApp
    {
        public Guid Uid { get; set; }
        public int UnitID { get; set; }
        public Guid UserUid { get; set; }
        public DateTime Created { get; set; }
        public string Text { get; set; }
        public string Filename { get; set; }
        public string FileBase64 { get; set; }
    }
}
