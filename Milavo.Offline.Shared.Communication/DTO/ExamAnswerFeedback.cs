namespace Milavo.Offline.Shared.Communication.DTO;

/// <summary>
/// When a question shows whether its answer was right; with Never the exam moves on at once.
/// </summary>
public enum ExamAnswerFeedback
{
    Never = 0
}
