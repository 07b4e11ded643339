using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Milavo.Offline.Services.CloudClient.Models;
using Milavo.Offline.Services.Common;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using Milavo.Offline.Shared.Communication.DTO.Exams;

namespace Milavo.Tests;

/// <summary>
/// The server's background services, as its start runs them, against the cloud stand-in.
/// </summary>
[Collection("system")]
public class BackgroundTests(SystemFixture fixture) : SystemTest(fixture)
{
    [Fact]
    public async Task OnlineStatus_FollowsTheCloud_AndReachesTheClients()
    {
        // The handler is attached before the connection starts, so a status sent as soon as the
        // connection opens is not missed.
        bool? online = null;
        Hub.OnlineStatus += value => online = value;
        await Hub.StartConnectionAsync();
        Assert.True(await SystemFixture.EventuallyAsync(() => online == true, 20));

        Fixture.StopCloud();
        // The restart sits in finally, so the cloud comes back even when the offline wait fails.
        try
        {
            Assert.True(await SystemFixture.EventuallyAsync(() => online == false, 20));
        }
        finally
        {
            await Fixture.StartCloudAsync();
        }
        Assert.True(await SystemFixture.EventuallyAsync(() => online == true, 20));
    }

    [Fact]
    public async Task AccountSync_BringsTheCoursesIntoTheDatabase_AndPushesTheAccount()
    {
        // A fresh account, so that the sync has something to change and push.
        await LoginAsync();
        // Logging out drops the stored account, so the second login makes the server sync the
        // account from the cloud again.
        await Hub.AccountLogoutAsync();
        AccountDTO? pushed = null;
        // The subscription is made before the second login, so the push that follows it is
        // captured.
        Hub.UpdateAccount += account => pushed = account;
        await LoginAsync();

        // Polls until the pushed course 101 has a unit whose exam holds two questions. The unit
        // checks below read from that same push.
        Assert.True(await SystemFixture.EventuallyAsync(() =>
            pushed?.Courses.FirstOrDefault(c => c.Id == 101)?.Chapters.SelectMany(c => c.Units).Any(u => u.Exam?.Questions?.Count == 2) == true));
        var units = pushed!.Courses.Single(c => c.Id == 101).Chapters.SelectMany(c => c.Units).ToDictionary(u => u.Id);
        Assert.Equal(2, units[111].Attachments.Count);
        Assert.NotNull(units[111].Video);
        Assert.NotNull(units[121].Article);
        Assert.NotNull(units[122].Game);
        Assert.Equal(60, units[112].Exam.Settings.PassingScore);

        // The database has to agree with the push: exam 501 is stored with two questions, and user
        // Noa is linked to course 101.
        using var db = Db();
        Assert.Equal(2, db.ExamQuestions.Count(q => q.ExamId == 501));
        Assert.True(db.Users.Include(u => u.Courses).Single(u => u.UID == Noa).Courses.Any(c => c.ID == 101));
    }

    [Fact]
    public async Task FileSync_DownloadsTheMarkedUnitsFiles_AndMarksItSynced()
    {
        var updates = new List<string?>();
        Hub.FileSyncUpdate += updates.Add;
        await LoginAsync();
        // Waits until the account sync has stored unit 111, so that SetUnitSync acts on a unit
        // that exists.
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return db.Units.Any(u => u.ID == 111); }));

        await Hub.SetUnitSync(111, true);

        // Unit files land under courses/101/units/111 in the server folder, and 46 is the
        // worksheet's expected size in bytes.
        string worksheet = Path.Combine(Fixture.ServerFolder, "courses", "101", "units", "111", "worksheet.txt");
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return db.Units.Single(u => u.ID == 111).Synced; }));
        Assert.Equal(46, new FileInfo(worksheet).Length);
        // Course-level files go under the tenant's own folder instead, keyed by the tenant id.
        Assert.True(File.Exists(Path.Combine(Fixture.ServerFolder, "tenants", TenantTools.TenantID.ToString(), "courses", "101", "hero.png")));
        Assert.NotEmpty(updates);

        // Unmarking the unit has to clear its Synced flag and delete the file that was downloaded.
        await Hub.SetUnitSync(111, false);
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return !db.Units.Single(u => u.ID == 111).Synced; }));
        Assert.False(File.Exists(worksheet));
    }

    [Fact]
    public async Task GameEventFile_IsPostedToTheCloud_AndDeleted_AndNewerFilesThatCannotBeReadAreSetAside()
    {
        await LoginAsync();
        var game = new GameEventToCloud { Uid = Guid.NewGuid(), GameUID = Guid.Parse("eeeeeeee-0000-0000-0000-000000000122"), UnitID = 122, UserUid = Noa, Event = "won", Score = 7, Created = DateTime.UtcNow };
        // The server takes queued events from QueueRoot/<kind>/event-q. The event is dropped there
        // as a file named by its uid.
        string queue = Path.Combine(SystemFixture.QueueRoot, "games", "event-q");
        Directory.CreateDirectory(queue);
        string file = Path.Combine(queue, $"{game.Uid}.json");
        // The web defaults write camelCase names, the same form the bad files below use.
        File.WriteAllText(file, JsonSerializer.Serialize(game, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        // Each queue is taken newest first: a newer file that never can be read, or names no
        // stored user, must not hold back the files behind it.
        await Task.Delay(100);
        // Each of the four kinds gets two bad files. One is not JSON; the other names fresh random
        // user uids under both field spellings, with unit 111.
        var unreadable = new List<string>();
        foreach (var kind in new[] { "games", "exams", "completed", "tasks" })
        {
            string folder = Path.Combine(SystemFixture.QueueRoot, kind, "event-q");
            Directory.CreateDirectory(folder);
            unreadable.Add(Path.Combine(folder, $"malformed-{Guid.NewGuid()}.json"));
            File.WriteAllText(unreadable[^1], "{ not json");
            unreadable.Add(Path.Combine(folder, $"unknown-user-{Guid.NewGuid()}.json"));
            File.WriteAllText(unreadable[^1], $$"""{"user":"{{Guid.NewGuid()}}","userUid":"{{Guid.NewGuid()}}","unit":111,"unitID":111}""");
        }

        // The good event has to be consumed, and every bad file has to be renamed with a .failed
        // suffix.
        Assert.True(await SystemFixture.EventuallyAsync(() => !File.Exists(file)));
        Assert.True(await SystemFixture.EventuallyAsync(() => unreadable.All(f => !File.Exists(f) && File.Exists(f + ".failed"))));
        // Logs in to the cloud separately and reads the account's game events there, to prove the
        // event reached it.
        var (_, token) = await CloudAsync();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        Assert.Contains(game.Uid.ToString(), await http.GetStringAsync(SystemFixture.CloudApi + "local-app/user-games"));
    }

    [Fact]
    public async Task UsageSync_TakesTheCloudsUsage_DropsWhatItLacks_AndOfflineRepushesLocalRows()
    {
        await LoginAsync();
        var (api, token) = await CloudAsync();
        // An exam posted straight to the cloud should come down into the local database. It is
        // recognized by its duration of 77 and a positive ID.
        await api.PostUserExams(token, new UserExamFromLocalApp { Uid = Guid.NewGuid(), UnitID = 112, UserUid = Noa, CourseID = 101, ExamID = 501, PassScore = 60, Created = DateTime.UtcNow, Answers = [new() { Score = 4, Duration = 77 }] });
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return db.TakenExams.Any(t => t.TotalDuration == 77 && t.ID > 0); }));

        // This completion exists only locally, so the next usage sync is expected to remove it.
        using (var db = Db())
        {
            db.CompletedUnits.Add(new CompletedUnit { AccountUID = AccountA, CourseID = 101, UnitID = 122, UserUID = Noa, Created = DateTime.UtcNow });
            db.SaveChanges();
        }
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return !db.CompletedUnits.Any(c => c.UnitID == 122 && c.UserUID == Noa); }));

        // A learner's task, once stored, is found again on later cycles, and the courses after
        // its own still sync (the completion comes after the cycle that stored the task).
        string task = $"learner-{Guid.NewGuid():N}.txt";
        await api.PostUserTask(token, new UserTaskFromLocalApp { Uid = Guid.NewGuid(), UnitID = 111, UserUid = Noa, Created = DateTime.UtcNow, Text = "", Filename = task, FileBase64 = "" });
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return db.UserTasks.Any(t => t.Filename == task && t.ID > 0); }));
        await Task.Delay(TimeSpan.FromSeconds(3));
        // The completion of unit 211 is posted after the task's cycle and still has to arrive
        // locally.
        await api.PostCompleted(token, new CompletedCommand { Unit = 211, User = Noa, Value = true });
        Assert.True(await SystemFixture.EventuallyAsync(() => { using var db = Db(); return db.CompletedUnits.Any(c => c.UnitID == 211 && c.UserUID == Noa); }));

        bool? online = null;
        Hub.OnlineStatus += value => online = value;
        // With the cloud stopped, clearing the client's list and waiting for the exam to come back
        // shows that the server pushes its local rows while offline.
        Fixture.StopCloud();
        try
        {
            Assert.True(await SystemFixture.EventuallyAsync(() => online == false, 20));
            Client.TakenExams.Clear();
            Assert.True(await SystemFixture.EventuallyAsync(() => Client.TakenExams.Any(t => t.TotalDuration == 77), 30));
        }
        finally
        {
            // Restarts the cloud even if an offline check failed, so the tests that follow are not
            // affected.
            await Fixture.StartCloudAsync();
        }
    }
}
