namespace Milavo.Offline.Shared.Communication.DTO.Exams;

/// <summary>
/// Marks (Value true) or unmarks a unit as completed by a user.
/// </summary>
public class CompletedCommand
{
    public int Unit { get; set; }
    public Guid User { get; set; }
    public bool Value { get; set; }
}
