/*
 * Calls the hub through the real Client, the Hub of SystemTest, against the running server and
 * test cloud. It then checks the effect in three places: what the hub returns, the server's
 * database through Db(), and the cloud through CloudAsync. Jobs bound for the cloud pass through
 * file queues under SystemFixture.QueueRoot, so the tests wait with EventuallyAsync until a queued
 * file has been posted and removed. Some tests stop and start the server or delete the token file,
 * and the shared system collection keeps them from running beside the other system tests.
 */
using System.Reflection;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.EntityFrameworkCore;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using UserType = Milavo.Offline.Shared.Communication.DTO.UserType;
using UserTaskStatuses = Milavo.Offline.Services.Common.Entities.UserTaskStatuses;

namespace Milavo.Tests;

/// <summary>
/// The hub's jobs through the real Client against the running server and cloud stand-in, and the
/// queue services that carry what they queue on to the cloud.
/// </summary>
[Collection("system")]
public class HubTests(SystemFixture fixture) : SystemTest(fixture)
{
    /// <summary>
    /// Each kind of job, such as tasks or exams, has its own event-q folder of pending files.
    /// </summary>
    static string Queue(string kind) => Path.Combine(SystemFixture.QueueRoot, kind, "event-q");

    [Fact]
    public async Task LandingPage_NamesTheHub()
    {
        using var http = new HttpClient();
        Assert.Equal("SignalR endpoints are available at /authhub", await http.GetStringAsync(SystemFixture.ServerBase));
    }

    [Fact]
    public async Task Login_ReturnsTheAccountWithItsUsers_AndAWrongPasswordGivesNull()
    {
        // A wrong password gives null rather than throwing.
        Assert.Null(await Hub.AccountLoginAsync(ParentA, "wrong"));

        var account = await Hub.AccountLoginAsync(ParentA, PasswordA);

        Assert.Equal(AccountA, account.Uid);
        Assert.Equal(3, account.Users.Count);
        Assert.Equal(UserType.Student, account.Users.Single(u => u.Uid == Noa).Type);
        using var db = Db();
        // Logging in through the hub stores the cloud's refresh token on the parent's row.
        Assert.False(string.IsNullOrEmpty(db.Users.Single(u => u.UID == ParentAUid).RefreshToken));
    }

    [Fact]
    public async Task OldLogin_ReturnsTheWholeCourseTree()
    {
        // A bare HubConnection calls AccountLogin_old by name with account B's credentials,
        // outside Client.
        await using var hub = new HubConnectionBuilder().WithUrl(SystemFixture.ServerBase + "authhub").Build();
        await hub.StartAsync();

        var account = await hub.InvokeAsync<AccountDTO>("AccountLogin_old", "parent.b@example.com", "secretB1");

        var course = account.Courses.Single();
        Assert.Equal(201, course.Id);
        Assert.Equal(311, course.Chapters.Single().Units.Single().Id);
    }

    [Fact]
    public async Task GetAccount_GivesTheStoredAccountWithItsCoursesInOrder()
    {
        await LoginAsync();

        AccountDTO? account = null;
        // The courses come with a sync after login, so the account is fetched until course 101 has
        // both chapters.
        Assert.True(await SystemFixture.EventuallyAsync(async () =>
            (account = await Hub.GetAccountAsync())!.Courses.Any(c => c.Id == 101 && c.Chapters.Count == 2)));

        var course = account!.Courses.Single(c => c.Id == 101);
        Assert.Equal([11, 12], course.Chapters.Select(c => c.Id));
        Assert.Equal([111, 112], course.Chapters[0].Units.Select(u => u.Id));
    }

    [Fact]
    public async Task LogoutAndDeleteAccount_EachRemoveTheStoredAccount()
    {
        await LoginAsync();
        await Hub.AccountLogoutAsync();
        Assert.Null(await Hub.GetAccountAsync());

        await LoginAsync();
        await Hub.DeleteAccountAsync();
        Assert.Null(await Hub.GetAccountAsync());
        using var db = Db();
        // Deleting also removes account A's users from the server's database.
        Assert.False(db.Users.Any(u => u.AccountId == AccountA));
    }

    [Fact]
    public async Task WithoutAStoredToken_CallsReturnQuietly()
    {
        await LoginAsync();
        var tokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milavo Client", "token.dat");
        // Without the token file the hub has no account to act on: GetAccountAsync gives null and
        // DeleteAccountAsync leaves the account stored.
        File.Delete(tokenFile);

        Assert.Null(await Hub.GetAccountAsync());
        await Hub.DeleteAccountAsync();
        using var db = Db();
        Assert.True(db.Accounts.Any(a => a.UID == AccountA));
    }

    [Fact]
    public async Task Client_RetriesItsStart_UntilTheServerAnswers()
    {
        Fixture.StopServer();
        // The server starts again while StartConnectionAsync runs, and the connection keeps
        // retrying until the server answers.
        var restart = Fixture.StartServerAsync();

        await Hub.StartConnectionAsync();

        await restart;
        Assert.Equal(AccountA, (await LoginAsync()).Uid);

        // Stopped on purpose, it stays stopped until the next call starts it again.
        await Hub.StopConnectionAsync();
        // After a deliberate stop and a 3 second pause, the private _connection, read by
        // reflection, is still disconnected, and the next call starts it again.
        await Task.Delay(TimeSpan.FromSeconds(3));
        var connection = (HubConnection)typeof(Client).GetField("_connection", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Hub)!;
        Assert.Equal(HubConnectionState.Disconnected, connection.State);
        Assert.Equal(AccountA, (await Hub.GetAccountAsync())!.Uid);
    }

    [Fact]
    public async Task SetUnitSync_MarksThenUnmarksTheUnitAtTheCloud()
    {
        await LoginAsync();
        var (api, token) = await CloudAsync();

        // Marking unit 211 for sync goes on to the cloud, where it shows in GetSyncsAsync.
        await Hub.SetUnitSync(211, true);
        Assert.Contains((await api.GetSyncsAsync(token))!.Units, u => u.ID == 211);

        await Hub.SetUnitSync(211, false);
        Assert.DoesNotContain((await api.GetSyncsAsync(token))!.Units, u => u.ID == 211);
    }

    [Fact]
    public async Task SubmitTask_IsQueuedStoredAndPushed_ThenPostedToTheCloud()
    {
        await LoginAsync();
        // A fresh file name lets the test find its own task among those left by earlier runs.
        string name = $"answer-{Guid.NewGuid():N}.txt";

        await Hub.SubmitTask(101, 111, Noa, new byte[100 * 1024], name, "done");

        // When SubmitTask returns, the task is either still queued or already posted, since the
        // queue may run between the two checks.
        Assert.True(Directory.GetFiles(Queue("tasks")).Any(f => File.ReadAllText(f).Contains(name)) || await PostedTaskAsync(name));
        // Whatever the queue state, the server's own table already holds the task as Submited.
        using (var db = Db())
            Assert.Equal(UserTaskStatuses.Submited, db.UserTasks.Single(t => t.Filename == name).StatusID);
        // The server pushes the new task on to the client's UserTasks.
        Assert.True(await SystemFixture.EventuallyAsync(() => IClient.UserTasks.Any(t => t.Filename == name), 10));

        Assert.True(await SystemFixture.EventuallyAsync(() => PostedTaskAsync(name)));
        // Once posted, the queued file is removed.
        Assert.True(await SystemFixture.EventuallyAsync(() => !Directory.GetFiles(Queue("tasks")).Any(f => File.ReadAllText(f).Contains(name))));
    }

    static async Task<bool> PostedTaskAsync(string name)
    {
        var (api, token) = await CloudAsync();
        // The cloud's usages for course 101 list posted tasks by file name.
        return (await api.GetUsages(token, 101)).UserTasks!.Any(t => t.Filename == name);
    }

    [Fact]
    public async Task ExamEnded_IsQueuedStoredWithItsTotalsAndPushed_ThenPostedToTheCloud()
    {
        await LoginAsync();
        // Two answers scoring 5 and 3 with durations 12 and 9, so the stored totals must be 8 and
        // 21.
        var exam = new UserExamFromLocalApp
        {
            Uid = Guid.NewGuid(), UnitID = 112, UserUid = Noa, CourseID = 101, ExamID = 501, PassScore = 60, Created = DateTime.UtcNow,
            Answers = [new() { ExamQID = 5011, Score = 5, Duration = 12 }, new() { ExamQID = 5012, Score = 3, Duration = 9 }]
        };

        await Hub.ExamEnded(exam);

        Assert.True(await SystemFixture.EventuallyAsync(() =>
            IClient.TakenExams.Any(t => t.ExamID == 501 && t.UserUID == Noa && t.FinalScore == 8 && t.TotalDuration == 21), 10));
        // Ending the exam also marks unit 112 complete for Noa.
        Assert.True(await SystemFixture.EventuallyAsync(() => IClient.CompletedUnits.Any(c => c.UnitID == 112 && c.UserUID == Noa), 10));
        Assert.True(await SystemFixture.EventuallyAsync(async () =>
        {
            var (api, token) = await CloudAsync();
            return (await api.GetUsages(token, 101)).TakenExams!.Any(t => t.FinalScore == 8 && t.TotalDuration == 21);
        }));
        // The queued exam file is named by the exam's Uid and is removed once posted.
        Assert.True(await SystemFixture.EventuallyAsync(() => !File.Exists(Path.Combine(Queue("exams"), $"{exam.Uid}.json")), 10));
    }

    [Fact]
    public async Task Completed_AddsThenRemovesTheCompletion_AndTheCloudFollows()
    {
        await LoginAsync();
        var (api, token) = await CloudAsync();

        await Hub.Completed(101, 121, Noa, true);
        Assert.True(await SystemFixture.EventuallyAsync(() => Client.CompletedUnits.Any(c => c.UnitID == 121 && c.UserUID == Noa), 10));
        Assert.True(await SystemFixture.EventuallyAsync(async () => (await api.GetUsages(token, 101)).Completed!.Any(c => c.UnitID == 121)));

        // The usage sync drops a completion until the cloud has it; remove it once it is back.
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return db.CompletedUnits.Any(c => c.UnitID == 121 && c.UserUID == Noa); }));
        await Hub.Completed(101, 121, Noa, false);
        // The removal is checked in the same three places as the add: the client's list, the
        // cloud's usages and the server's table.
        Assert.True(await SystemFixture.EventuallyAsync(() => !Client.CompletedUnits.Any(c => c.UnitID == 121 && c.UserUID == Noa), 10));
        Assert.True(await SystemFixture.EventuallyAsync(async () => !(await api.GetUsages(token, 101)).Completed!.Any(c => c.UnitID == 121)));
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return !db.CompletedUnits.Any(c => c.UnitID == 121 && c.UserUID == Noa); }));
    }
}
