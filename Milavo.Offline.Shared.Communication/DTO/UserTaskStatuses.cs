namespace Milavo.Offline.Shared.Communication.DTO;

/// <summary>
/// Same numbers as the server's UserTaskStatuses.
/// </summary>
public enum UserTaskStatuses
{
    Submited = 1,
    Rejected = 3,
    Approved = 5
}
