namespace Milavo.Offline.Shared.Communication.DTO.Exams;

/// <summary>
/// A finished exam as the local app reports it: queued by the server, then posted to the cloud.
/// </summary>
public class UserExamFromLocalApp
{
    public Guid Uid { get; set; }
    public int UnitID { get; set; }
    public Guid UserUid { get; set; }
    public int StatusID { get; set; }
    public DateTime Created { get; set; }
    public int PassScore { get; set; }
    public int CourseID { get; set; }
    public int ExamID { get; set; }
    public List<UserExamAnswerFromLocalApp> Answers { get; set; } = [];
}

public class UserExamAnswerFromLocalApp
{
    public int ExamQID { get; set; }
    public int CorrectTypeID { get; set; }
    public int Score { get; set; }
    public DateTime Created { get; set; }
    /// <summary>
    /// Seconds spent on the question.
    /// </summary>
    public int Duration { get; set; }
    public QuestionMini Question { get; set; }
    public List<UserAnswerInfo> Answers { get; set; } = [];
}

public class QuestionMini
{
    public string Q { get; set; }
    public int Feedback { get; set; }
    public int Time { get; set; }
}

public class UserAnswerInfo
{
    public string T { get; set; }
    public bool V { get; set; }
    public bool Selected { get; set; }
    public int Score { get; set; }
}
