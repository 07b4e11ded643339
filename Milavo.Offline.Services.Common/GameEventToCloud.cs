namespace Milavo.Offline.Services.Common
{
    /// <summary>
    /// One event of a learner's game, queued as a file and posted to the cloud's user-games.
    /// </summary>
    public class GameEventToCloud
    {
        public Guid Uid { get; set; }
        public Guid GameUID { get; set; }
        public int UnitID { get; set; }
        public Guid UserUid { get; set; }
        public string? Event { get; set; }
        public int Score { get; set; }
        public DateTime Created { get; set; }
    }
}
