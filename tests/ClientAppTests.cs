/*
 * Drives the client app's own pages, view models and DataRepository against the running server and
 * test cloud. Most tests first log in through the inherited LoginAsync. They then wait through
 * SystemFixture.EventuallyAsync until the account sync has brought course 101 with both its
 * chapters, because the account can arrive before its courses. The selected user, course and unit
 * on the loaded AccountDTO are set by hand, and the view models resolved from Services afterwards
 * read those selections or follow later changes to them. Tests that stop the cloud restart it, so
 * the others in the shared collection find it running.
 */
using MauiClient.Repositories;
using MauiClient.ViewModels;
using MauiClient.Views;
using MauiDispatcher;
using Microsoft.Extensions.DependencyInjection;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;

namespace Milavo.Tests;

/// <summary>
/// The client app's screens through its own view models, DataRepository and Client against the
/// running server and cloud stand-in.
/// </summary>
[Collection("system")]
public class ClientAppTests(SystemFixture fixture) : SystemTest(fixture)
{
    /// <summary>
    /// A learner of account A, used by the syllabus and exam tests for the completions and results
    /// they write to the server.
    /// </summary>
    static readonly Guid Omer = Guid.Parse("aaaaaaaa-0000-0000-0000-000000000013");

    /// <summary>
    /// Every read asks Services again, and the tests count on getting the same instance back: an
    /// Account set or selected through one read is checked through another.
    /// </summary>
    DataRepository Repo => Services.GetRequiredService<DataRepository>();

    /// <summary>
    /// Logs in and loads the account once the account sync has brought its courses.
    /// </summary>
    async Task<AccountDTO> LoadAccountWithCoursesAsync()
    {
        await LoginAsync();
        // Login returns before the account sync has fetched the courses, so the account is
        // reloaded until course 101 holds both chapters; EventuallyAsync yields false if that
        // never happens, which the assert turns into a failure.
        Assert.True(await SystemFixture.EventuallyAsync(async () =>
            (await Repo.LoadAccount())?.Courses.Any(c => c.Id == 101 && c.Chapters.Count == 2) == true));
        // The caller gets Repo.Account, the object the view models read, so selections made on it
        // reach them.
        return Repo.Account;
    }

    [Fact]
    public async Task FirstPage_LogsIn_AndStoresTheToken_ANewStartLoadsIt_AndChoosingAUserSelectsThem()
    {
        // Removing the stored token file and clearing Account makes the first page start as on a
        // first run, so it has to ask for a login.
        File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milavo Client", "token.dat"));
        Repo.Account = null;
        var window = (Window)Services.GetRequiredService<IApplication>().CreateWindow(null);
        // HeadlessWindowHandler gives the window a handler without a platform window, so the shell
        // can create its pages.
        window.Handler = new HeadlessWindowHandler(Services);
        var shell = (Shell)window.Page!;
        // Walks from the shell's current item through its section to the content shown, and
        // GetOrCreateContent builds that page if navigation has not done so yet.
        Page Current() => ((IShellContentController)shell.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();

        var page = (SecondPageViewModel)Current().BindingContext;
        // The page finds out after starting whether a login is needed, so NeedsLogin is polled,
        // with 10 as the wait passed to EventuallyAsync.
        Assert.True(await SystemFixture.EventuallyAsync(() => page.NeedsLogin, 10));
        page.Username = ParentA;
        page.Password = PasswordA;
        await page.LoginCommand.ExecuteAsync(null);

        Assert.Equal(AccountA, Repo.Account.Uid);
        // The token is written in the background, so storage is polled until it reads back
        // AccountA.
        Assert.True(await SystemFixture.EventuallyAsync(async () => await Tokens.GetTokenAsync() == AccountA, 5));
        // A second DataRepository built from the same services plays the part of a new start: it
        // must find the account from the stored token alone.
        var newStart = ActivatorUtilities.CreateInstance<DataRepository>(Services);
        Assert.Equal(AccountA, (await newStart.LoadAccount())!.Uid);

        var noa = page.Users!.Single(u => u.Uid == Noa);
        // Choosing a user puts that same object in the account's SelectedUser and moves the shell
        // on to the course list.
        await page.SelectUserCommand.ExecuteAsync(noa);
        Assert.Same(noa, Repo.Account.SelectedUser);
        Assert.IsType<CourseListPage>(Current());
    }

    [Fact]
    public async Task PushedAccount_MergesInPlace_AndTheOnlineStatusSetsColourAndText()
    {
        var account = await LoadAccountWithCoursesAsync();
        var first = account.Courses.Single(c => c.Id == 101);
        // The hub's copy is a separate object, edited here into a push: course 102 dropped, 101
        // renamed and a new course 150 put first.
        var pushed = (await Hub.GetAccountAsync())!;
        pushed.Courses.Remove(pushed.Courses.Single(c => c.Id == 102));
        pushed.Courses.Single(c => c.Id == 101).Name = "Renamed";
        pushed.Courses.Insert(0, new CourseDTO { Id = 150, Name = "New" });

        // UpdateAccount merges into the loaded account rather than replacing it, so objects the
        // view models hold stay valid.
        Repo.UpdateAccount(pushed);

        Assert.Same(account, Repo.Account);
        // Course 101 keeps its place ahead of the newcomer, though the push listed 150 first.
        Assert.Equal([101, 150], account.Courses.Select(c => c.Id));
        Assert.Same(first, account.Courses[0]);
        Assert.Equal("Renamed", first.Name);

        // A course adopted with its chapters left out takes them from a later push.
        account.Courses.Single(c => c.Id == 150).Chapters = null;
        var again = (await Hub.GetAccountAsync())!;
        // The hub knows nothing of course 150, so this push carries it with chapter 7 beside the
        // hub's own courses.
        again.Courses.Add(new CourseDTO { Id = 150, Chapters = [new ChapterDTO { Id = 7 }] });
        Repo.UpdateAccount(again);
        Assert.Equal(7, Assert.Single(account.Courses.Single(c => c.Id == 150).Chapters).Id);

        // Online follows the cloud connection, so it is awaited first and then read with its
        // colour and text.
        Assert.True(await SystemFixture.EventuallyAsync(() => Repo.Online, 20));
        Assert.Equal((Colors.LightGreen, "מצב מקוון"), (Repo.OnlineColor, Repo.OnlineColorString));
        // Stopping the cloud must turn Online false; the finally block starts the cloud again even
        // when an assert fails.
        Fixture.StopCloud();
        try
        {
            Assert.True(await SystemFixture.EventuallyAsync(() => !Repo.Online, 20));
            Assert.Equal((Colors.LightCoral, "מצב מנותק"), (Repo.OnlineColor, Repo.OnlineColorString));
        }
        finally
        {
            await Fixture.StartCloudAsync();
        }
    }

    [Fact]
    public async Task CourseList_ShowsALearnerTheAccountsCourses_AndAParentTheirOwn()
    {
        var account = await LoadAccountWithCoursesAsync();
        // With a learner selected, the list exposes the account's own course collection, not a
        // copy.
        account.SelectedUser = account.Users.Single(u => u.Uid == Noa);
        var list = Services.GetRequiredService<CourseListViewModel>();
        Assert.Same(account.Courses, list.Courses);
        Assert.False(list.NoCourses);

        // The same list, without being resolved again, follows a switch to the parent, whose own
        // collection is empty here, so NoCourses turns true.
        account.SelectedUser = account.Users.Single(u => u.Uid == ParentAUid);
        Assert.Same(account.SelectedUser.Courses, list.Courses);
        Assert.True(list.NoCourses);
    }

    [Fact]
    public async Task Syllabus_MarksCompletedUnits_AndLocksWhatFollowsTheFirstGapOfALinearCourse()
    {
        var account = await LoadAccountWithCoursesAsync();
        // Omer completes unit 111 through the hub, and the wait covers both the cloud's usages and
        // the client's pushed list before the syllabus is built.
        await Hub.Completed(101, 111, Omer, true);
        var (api, token) = await CloudAsync();
        Assert.True(await SystemFixture.EventuallyAsync(async () =>
            (await api.GetUsages(token, 101)).Completed!.Any(c => c.UnitID == 111 && c.UserUID == Omer)
            && Client.CompletedUnits.Any(c => c.UnitID == 111 && c.UserUID == Omer)));
        account.SelectedUser = account.Users.Single(u => u.Uid == Omer);
        account.SelectedCourse = account.Courses.Single(c => c.Id == 101);
        // SelectedUnit is cleared so the tap on a locked unit can be checked as leaving it unset.
        account.SelectedUnit = null;

        var syllabus = Services.GetRequiredService<CourseSyllabusViewModel>();

        var units = syllabus.Chapters!.SelectMany(c => c.Units).ToList();
        // Course 101 is linear: 111 is done, 112 is the first gap and stays open, and 121 and 122
        // after it are locked.
        Assert.Equal([111, 112, 121, 122], units.Select(u => u.Id));
        Assert.Equal([true, false, false, false], units.Select(u => u.Completed));
        Assert.Equal([false, false, true, true], units.Select(u => u.Locked));
        // A locked unit only raises an alert, which never closes without a screen.
        _ = syllabus.UnitTappedCommand.ExecuteAsync(units[2]);
        Assert.Null(account.SelectedUnit);

        // Another course chosen later brings its own background.
        var raised = new List<string?>();
        syllabus.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        // The syllabus built earlier hears of the new course through PropertyChanged, including
        // its Background.
        account.SelectedCourse = account.Courses.Single(c => c.Id == 102);
        Assert.Contains(nameof(syllabus.Background), raised);
    }

    [Fact]
    public async Task Exam_AnsweredThroughUIExam_GivesItsTotals_AndComesBackAsATakenExam()
    {
        var account = await LoadAccountWithCoursesAsync();
        account.SelectedUser = account.Users.Single(u => u.Uid == Omer);
        account.SelectedCourse = account.Courses.Single(c => c.Id == 101);
        account.SelectedUnit = account.SelectedCourse.Chapters.SelectMany(c => c.Units).Single(u => u.Id == 112);
        var viewModel = Services.GetRequiredService<ExamViewModel>();
        // InitializeExam builds the exam from the selected unit 112, whose exam has two questions.
        viewModel.InitializeExam();
        var exam = viewModel.Exam;

        // First question answered right, second wrong; the second Next ends the exam and reports
        // it.
        exam.CurrentQuestion.Answers.Single(a => a.BaseAnswer.IsCorrect).IsSelected = true;
        await viewModel.NextQuestionCommand.ExecuteAsync(null);
        exam.CurrentQuestion.Answers.First(a => !a.BaseAnswer.IsCorrect).IsSelected = true;
        await viewModel.NextQuestionCommand.ExecuteAsync(null);

        Assert.True(exam.Ended);
        // Only the right answer scores 5 points, and one correct out of two gives 50 percent.
        Assert.Equal((5, 1, 50), (exam.TotalScore, exam.CorrectCount, exam.PercentCorrect));
        // The report reaches the server, which sends it back to the client as a taken exam for
        // exam 501 with score 5.
        Assert.True(await SystemFixture.EventuallyAsync(() =>
            Client.TakenExams.Any(t => t.UserUID == Omer && t.ExamID == 501 && t.FinalScore == 5), 10));
    }

    [Fact]
    public async Task DeleteAccount_RemovesItFromTheServerAndTheApp()
    {
        await LoginAsync();
        await Repo.LoadAccount();

        // DeleteAccount clears the app's Account and the server's copy, so the hub then returns
        // null.
        await Repo.DeleteAccount();

        Assert.Null(Repo.Account);
        Assert.Null(await Hub.GetAccountAsync());
    }
}
