/*
 * Runs an exam screen. ExamViewModel exposes check, next and back commands and hands them to a
 * UIExam built from the selected unit's exam in the repository. UIExam wraps each question in a
 * UIQuestion, tracks the current one, and derives score, time and correctness totals from the
 * questions. Moving past the last question marks the exam ended and sends a result record with
 * every answer through the client. InitializeExam must run before any command, because every
 * command dereferences Exam.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using MauiClient.Repositories;
using Microsoft.Extensions.Logging;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Timers;

namespace MauiClient.ViewModels;

public partial class ExamViewModel : ViewModelBase<ExamViewModel>
{
	public ExamViewModel(ILogger<ExamViewModel> logger, DataRepository repo, IClient client) : base(logger)
	{
		Repo = repo ?? throw new ArgumentNullException(nameof(repo));
		_client = client ?? throw new ArgumentNullException(nameof(client));
	}

	[ObservableProperty]
	DataRepository _repo;


	readonly IClient _client;

	[ObservableProperty]
	internal UIExam _exam;

	/// <summary>
	/// Checks the current question; when its feedback mode is Never there is nothing to show, so it
	/// advances at once.
	/// </summary>
	[RelayCommand]
	async Task CheckQuestion()
	{
		Exam.CurrentQuestion.Check();
		if(Exam.CurrentQuestion.Feedback == ExamAnswerFeedback.Never) 
		{
			await NextQuestion();
		}
	}

	/// <summary>
	/// Checks again before advancing, so a question left without an explicit check is still
	/// evaluated.
	/// </summary>
	[RelayCommand]
	async Task NextQuestion()
	{
		Exam.CurrentQuestion.Check();
		await Exam.NextQuestion();
	}

	[RelayCommand]
	void PreviousQuestion()
	{
		Exam.PrevQuestion();
	}

	public void InitializeExam()
	{
		Exam = new UIExam(Repo.Account.SelectedUnit.Exam, _client, Repo);
	}
}

public partial class UIExam : ObservableObject
{
	readonly IClient _client;
	readonly DataRepository _repo;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(CurrentQuestionNumber))]
	[NotifyPropertyChangedFor(nameof(AllowBack))]
	UIQuestion _currentQuestion;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TotalQuestionCount))]
	private ObservableCollection<UIQuestion> _questions;


	/// <summary>
	/// Calling NextQuestion with CurrentQuestion still null gives index -1, so the first question
	/// becomes current and is started.
	/// </summary>
	public UIExam(ExamDTO exam, IClient client, DataRepository repo)
	{
		_client = client;
		_repo = repo;
		BaseExam = exam;
		Questions = new ObservableCollection<UIQuestion>(exam.Questions.Select(q => new UIQuestion(this, q)));
		NextQuestion();
	}

	public int CurrentQuestionNumber => Questions.IndexOf(CurrentQuestion) + 1;
	public int TotalQuestionCount => Questions.Count;

	public Microsoft.Maui.FlowDirection FlowDirection => BaseExam.Settings.IsLTR.GetValueOrDefault() ? Microsoft.Maui.FlowDirection.LeftToRight : Microsoft.Maui.FlowDirection.RightToLeft;

	[ObservableProperty]
	[NotifyPropertyChangedFor(nameof(TotalScore))]
	[NotifyPropertyChangedFor(nameof(TotalTime))]
	[NotifyPropertyChangedFor(nameof(CorrectCount))]
	[NotifyPropertyChangedFor(nameof(TotalCount))]
	[NotifyPropertyChangedFor(nameof(PercentCorrect))]
	bool _ended;
	/// <summary>
	/// These totals are raised whenever Ended changes, so a results view refreshes when the exam
	/// finishes.
	/// </summary>
	public int TotalScore => Questions.Sum(q => q.Score);

	public int CorrectCount => Questions.Count(q => q.IsCorrect);
	public int TotalCount => Questions.Count;
	/// <summary>
	/// Integer cast truncates: 2 correct of 3 gives 66.67, shown as 66; an empty list gives 0
	/// instead of dividing by zero.
	/// </summary>
	public int PercentCorrect => TotalCount == 0 ? 0 : (int)((double)CorrectCount / TotalCount * 100.0);
	public TimeSpan TotalTime => TimeSpan.FromSeconds(Questions.Sum(q => q.TimeTaken));
	[JsonIgnore]
	public ExamDTO BaseExam { get; }

	/// <summary>
	/// A null CanReturn setting counts as false, and going back is never allowed from the first
	/// question.
	/// </summary>
	public bool AllowBack => (BaseExam.Settings.CanReturn.GetValueOrDefault()) && CurrentQuestionNumber > 1;
	public async Task NextQuestion()
	{
		var index = CurrentQuestion == null ? -1 : Questions.IndexOf(CurrentQuestion);
		// On the last question it ends and reports instead of advancing; with 5 questions, index 4
		// equals Count - 1.
		if (index == (Questions.Count - 1))
		{
			Ended = true;
			await _client.ExamEnded(new UserExamFromLocalApp()
			{
				Uid = Guid.NewGuid(),
				UnitID = BaseExam.UnitId,
				UserUid = _repo.Account.SelectedUser.Uid,
				StatusID = 5,
				Created = Questions.First().Started,
				PassScore = BaseExam.Settings.PassingScore ?? 0,
				CourseID = _repo.Account.SelectedCourse.Id,
				ExamID = BaseExam.Id,
				Answers = Questions.Select(q => new UserExamAnswerFromLocalApp()
				{
					ExamQID = q.BaseQuestion.Id,
					CorrectTypeID = 0,
					Score = q.Score,
					Created = q.Started,
					Duration = q.TimeTaken,
					Question = new QuestionMini()
					{
						Q = q.BaseQuestion.Question,
						Feedback = (int)q.BaseQuestion.Feedback,
						Time = q.BaseQuestion.Time
					},
					Answers = q.Answers.Select(a => new UserAnswerInfo
					{
						T = a.BaseAnswer.Text,
						V = a.BaseAnswer.IsCorrect,
						Selected = a.IsSelected,
						Score = a.Score,
					}).ToList(),

				}).ToList(),
			});

			return;
		}

		// Only forward moves call Start on the question; PrevQuestion only changes the current
		// one.
		CurrentQuestion = Questions[index + 1];

		CurrentQuestion.Start();
	}

	public void PrevQuestion()
	{
		int index = Questions.IndexOf(CurrentQuestion);
		// Stays on the first question rather than stepping to index -1.
		if (index == 0)
		{
			return;
		}
		CurrentQuestion = Questions[index - 1];
	}
}
public class PassedTextConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	{
		if (value is TakenExamDTO t)
		{
			// Returns one of two fixed labels, depending on whether FinalScore reaches PassScore;
			// any other value gives an empty string.
			return t.FinalScore >= t.PassScore ? "עבר" : "לא עבר";
		}
		return string.Empty;
	}

	public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
	{
		throw new NotSupportedException();
	}
}
