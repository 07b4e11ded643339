/*
 * Tests client pieces without a server: value converters, two views, and exam scoring in UIExam
 * and ExamViewModel. The constructor installs InlineDispatcherProvider as the current dispatcher,
 * so the controls and view models built here have one without a running app. Where a server is
 * needed, Unreachable stands in through DispatchProxy, failing each call that returns Task.
 */
using System.Globalization;
using System.Reflection;
using CommunityToolkit.Mvvm.Input;
using MauiClient.Repositories;
using MauiClient.ViewModels;
using MauiClient.Views;
using MauiDispatcher;
using Microsoft.Extensions.Logging.Abstractions;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;

namespace Milavo.Tests;

/// <summary>
/// The client's converters, views and exam scoring, without a server.
/// </summary>
public class MauiClientTests
{
    /// <summary>
    /// The invariant culture keeps converter results the same on every machine.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.InvariantCulture;

    public MauiClientTests()
    {
        DispatcherProvider.SetCurrent(new InlineDispatcherProvider());
    }

    [Fact]
    public void BoolConverters_MapTrueAndFalse_AndAnythingElseLikeFalseOrNull()
    {
        var color = new BoolToColorConverter();
        Assert.Equal(Colors.Blue, color.Convert(true, typeof(Color), null, Culture));
        Assert.Equal(Colors.Gray, color.Convert(false, typeof(Color), null, Culture));
        // Only a real true counts: the string "true" maps like false.
        Assert.Equal(Colors.Gray, color.Convert("true", typeof(Color), null, Culture));

        var arrow = new BoolToArrowIconConverter();
        Assert.Equal("\uF0AB", arrow.Convert(true, typeof(string), null, Culture));
        Assert.Equal("\uF0AB", arrow.Convert(false, typeof(string), null, Culture));
        Assert.Null(arrow.Convert(null, typeof(string), null, Culture));
    }

    [Fact]
    public void PassedText_PassesAtThePassScore_AndIsEmptyForAnythingButATakenExam()
    {
        var passed = new PassedTextConverter();
        // A score equal to PassScore passes; one point below fails.
        Assert.Equal("עבר", passed.Convert(new TakenExamDTO { FinalScore = 60, PassScore = 60 }, typeof(string), null, Culture));
        Assert.Equal("לא עבר", passed.Convert(new TakenExamDTO { FinalScore = 59, PassScore = 60 }, typeof(string), null, Culture));
        // Anything other than a TakenExamDTO gives an empty string.
        Assert.Equal("", passed.Convert(60, typeof(string), null, Culture));
    }

    [Fact]
    public void MiniCourseView2_RunsItsCommandOnlyWhenItCanExecute()
    {
        var view = new MiniCourseView2();
        var courses = new List<CourseDTO>();
        // CanExecute accepts only course 1, so a tap with course 2 must not run the command.
        view.Command = new Command<CourseDTO>(courses.Add, c => c.Id == 1);
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // SendTapped is not public, so it is reached by reflection to make a tap without a screen.
        var sendTapped = typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic)!;

        view.CommandParameter = new CourseDTO { Id = 2 };
        sendTapped.Invoke(tap, [view, null]);
        Assert.Empty(courses);

        view.CommandParameter = new CourseDTO { Id = 1 };
        sendTapped.Invoke(tap, [view, null]);
        Assert.Equal(1, Assert.Single(courses).Id);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void UserMenuPopup_EachChoiceClosesIt(int choice)
    {
        var popup = new UserMenuPopup();
        // The popup's content is a layout whose three buttons are the menu choices.
        var buttons = ((Layout)popup.Content).Children.OfType<Button>().ToList();
        Assert.Equal(3, buttons.Count);

        ((IButtonController)buttons[choice]).SendClicked();

        // Clicking any of the three hides the popup.
        Assert.False(popup.IsVisible);
    }

    /// <summary>
    /// Each question is worth 5, with a right answer worth 5 and a wrong one worth 1.
    /// </summary>
    static ExamQuestionDTO Question(int id) => new()
    {
        Id = id,
        Score = 5,
        AnswersJson = """[{"t":"right","v":true,"score":5},{"t":"wrong","v":false,"score":1}]""",
    };

    /// <summary>
    /// As ExamViewModel drives it, short of the last Next, which reports the exam.
    /// </summary>
    [Fact]
    public async Task UIExam_ScoresOnlyQuestionsWhoseSelectionIsExactlyTheCorrectAnswers()
    {
        var exam = new UIExam(new ExamDTO { Settings = new(), Questions = [Question(1), Question(2), Question(3)] }, null!, null!);

        exam.CurrentQuestion.Answers[0].IsSelected = true;
        exam.CurrentQuestion.Check();
        await exam.NextQuestion();
        exam.CurrentQuestion.Answers[0].IsSelected = true;
        exam.CurrentQuestion.Answers[1].IsSelected = true;
        exam.CurrentQuestion.Check();
        await exam.NextQuestion();
        exam.CurrentQuestion.Check();

        // Question 1 has only the right answer, so 5; question 2 adds the wrong one and scores 0,
        // though its answers keep 5 and 1; question 3 has nothing selected, so 0. One correct of
        // three gives 33 percent.
        Assert.Equal([5, 0, 0], exam.Questions.Select(q => q.Score));
        Assert.Equal([5, 1], exam.Questions[1].Answers.Select(a => a.Score));
        Assert.Equal(1, exam.CorrectCount);
        Assert.Equal(33, exam.PercentCorrect);
        Assert.False(exam.Ended);
    }

    [Fact]
    public async Task CheckingTheLastQuestion_WithNoFeedback_EndsTheExam_AndAFailedReportReachesTheCaller()
    {
        // Both the client and the token store are proxies whose Task calls fail, so reporting the
        // exam cannot succeed.
        var client = DispatchProxy.Create<IClient, Unreachable>();
        var repo = new DataRepository(client, NullLogger<DataRepository>.Instance, DispatchProxy.Create<ITokenStorageService, Unreachable>())
        {
            Account = new AccountDTO { SelectedUser = new(), SelectedCourse = new(), SelectedUnit = new() { Exam = new ExamDTO { Settings = new(), Questions = [Question(1)] } } }
        };
        var viewModel = new ExamViewModel(NullLogger<ExamViewModel>.Instance, repo, client);
        viewModel.InitializeExam();

        // Checking the only question ends the exam and reports it, and the failed report's
        // HttpRequestException reaches ExecuteAsync.
        await Assert.ThrowsAsync<HttpRequestException>(() => ((IAsyncRelayCommand)viewModel.CheckQuestionCommand).ExecuteAsync(null));
        // The exam stays ended even though the report failed.
        Assert.True(viewModel.Exam.Ended);
    }
}

/// <summary>
/// A server that cannot be reached: every call that returns a Task fails.
/// </summary>
public class Unreachable : DispatchProxy
{
    /// <summary>
    /// Only a method returning a plain Task fails with HttpRequestException; any other return type,
    /// Task&lt;T&gt; included, gets null.
    /// </summary>
    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        method!.ReturnType == typeof(Task) ? Task.FromException(new HttpRequestException("unreachable")) : null;
}
