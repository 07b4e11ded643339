using CommunityToolkit.Mvvm.ComponentModel;
using Milavo.Offline.Shared.Communication.DTO;
using System.Collections.ObjectModel;

namespace MauiClient.ViewModels;

/// <summary>
/// One question of a UIExam: its answers to select and, once checked, its score and time.
/// </summary>
public partial class UIQuestion : ObservableObject
{
	public UIQuestion(UIExam exam, ExamQuestionDTO question)
	{
		Exam = exam;
		BaseQuestion = question;
		Answers = new ObservableCollection<UIAnswer>((question.Answers ?? []).Select(a => new UIAnswer(a)));
	}

	public UIExam Exam { get; }
	public ExamQuestionDTO BaseQuestion { get; }
	public ObservableCollection<UIAnswer> Answers { get; }
	public ExamAnswerFeedback Feedback => BaseQuestion.Feedback;

	public DateTime Started { get; private set; }

	[ObservableProperty]
	private int _score;

	[ObservableProperty]
	private bool _isCorrect;

	/// <summary>
	/// Seconds from Start to the first Check.
	/// </summary>
	[ObservableProperty]
	private int _timeTaken;

	bool _checked;

	public void Start() => Started = DateTime.Now;

	/// <summary>
	/// Correct when the selected answers are exactly the correct ones, and, for a question with a
	/// Time, when it was first checked within that many seconds. A correct question scores the
	/// question's Score, otherwise 0; each selected answer keeps its own Score.
	/// </summary>
	public void Check()
	{
		if (!_checked)
		{
			TimeTaken = (int)(DateTime.Now - Started).TotalSeconds;
			_checked = true;
		}
		foreach (var a in Answers)
			a.Score = a.IsSelected ? a.BaseAnswer.Score : 0;
		IsCorrect = Answers.Any(a => a.IsSelected)
			&& Answers.All(a => a.IsSelected == a.BaseAnswer.IsCorrect)
			&& (BaseQuestion.Time <= 0 || TimeTaken <= BaseQuestion.Time);
		Score = IsCorrect ? BaseQuestion.Score : 0;
	}
}

/// <summary>
/// An answer of a UIQuestion and whether the user selected it.
/// </summary>
public partial class UIAnswer : ObservableObject
{
	public UIAnswer(ExamAnswerDTO answer)
	{
		BaseAnswer = answer;
	}

	public ExamAnswerDTO BaseAnswer { get; }

	[ObservableProperty]
	private bool _isSelected;

	[ObservableProperty]
	private int _score;
}
