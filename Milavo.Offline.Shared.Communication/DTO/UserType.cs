namespace Milavo.Offline.Shared.Communication.DTO;

/// <summary>
/// Same numbers as the server's UserType, so a mapped user keeps its kind.
/// </summary>
public enum UserType
{
    Parent = 1,
    Student = 2
}
