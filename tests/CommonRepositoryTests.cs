/*
 * Checks the shared repositories directly against an in-memory SQLite database built from
 * MainDbContext's model, with no server or cloud. xUnit makes a new instance for each test, so
 * every test gets its own connection, schema and context, and nothing carries over. The tests
 * cover local id allocation, task filtering and ordering, the completed-unit key, loading an
 * account's whole graph, and user lookups.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;

namespace Milavo.Tests;

/// <summary>
/// The repositories of Milavo.Offline.Services.Common on a SQLite database made from the model, as
/// the server uses them.
/// </summary>
public class CommonRepositoryTests : IDisposable
{
    /// <summary>
    /// While this connection is open the in-memory database stays alive, and a second context can
    /// share it, as the completed-unit test does.
    /// </summary>
    readonly SqliteConnection _connection = new("Data Source=:memory:");
    readonly MainDbContext _db;

    public CommonRepositoryTests()
    {
        _connection.Open();
        _db = new MainDbContext(new DbContextOptionsBuilder<MainDbContext>().UseSqlite(_connection).Options);
        _db.Database.EnsureCreated();
    }

    public void Dispose()
    {
        _db.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task NextLocalId_IsNegativeOnEmptyTable_AndBelowEveryStoredId()
    {
        var repo = new TakenExamsRepository(_db);
        int first = await repo.GetNextLocalID();
        Assert.True(first < 0);

        await repo.AddTakenExamAsync(new TakenExam { ID = first });
        await repo.AddTakenExamAsync(new TakenExam { ID = 40 });
        await repo.SaveChangesAsync();
        // With the ids first and 40 stored, the next local id must still go below first; the
        // positive 40 does not pull it up.
        Assert.True(await repo.GetNextLocalID() < first);
    }

    [Fact]
    public async Task UserTasks_NarrowByUnitAndStatus_NewestFirst()
    {
        var repo = new UserTaskRepository(_db);
        var user = Guid.NewGuid();
        var now = DateTime.UtcNow;
        await repo.AddUserTaskAsync(new UserTask { ID = 1, UserUid = user, UnitID = 7, StatusID = UserTaskStatuses.Submited, Created = now.AddDays(-2) });
        await repo.AddUserTaskAsync(new UserTask { ID = 2, UserUid = user, UnitID = 7, StatusID = UserTaskStatuses.Approved, Created = now });
        await repo.AddUserTaskAsync(new UserTask { ID = 3, UserUid = user, UnitID = 8, StatusID = UserTaskStatuses.Submited, Created = now.AddDays(-1) });
        await repo.AddUserTaskAsync(new UserTask { ID = 4, UserUid = Guid.NewGuid(), UnitID = 7, StatusID = UserTaskStatuses.Submited, Created = now });
        await repo.SaveChangesAsync();

        // All of this user's tasks, newest Created first: 2 (now), 3 (a day ago), 1 (two days
        // ago); task 4 belongs to another user and is left out.
        Assert.Equal([2, 3, 1], (await repo.GetUserTasksAsync(user)).Select(t => t.ID));
        // Narrowing to unit 7 leaves 2 and 1, and adding the Submited status leaves only 1.
        Assert.Equal([2, 1], (await repo.GetUserTasksAsync(user, 7)).Select(t => t.ID));
        Assert.Equal([1], (await repo.GetUserTasksAsync(user, 7, UserTaskStatuses.Submited)).Select(t => t.ID));
    }

    [Fact]
    public async Task CompletedUnit_SameFourKeysTwice_FailsAtSave()
    {
        var account = Guid.NewGuid();
        var user = Guid.NewGuid();
        // The first row is saved through a separate context on the same connection, so _db's
        // change tracker does not know it and the clash is met in the database at save.
        using (var other = new MainDbContext(new DbContextOptionsBuilder<MainDbContext>().UseSqlite(_connection).Options))
        {
            var first = new CompletedUnitsRepository(other);
            await first.AddCompletedUnitAsync(new CompletedUnit { AccountUID = account, CourseID = 1, UnitID = 2, UserUID = user });
            await first.SaveChangesAsync();
        }

        var repo = new CompletedUnitsRepository(_db);
        await repo.AddCompletedUnitAsync(new CompletedUnit { AccountUID = account, CourseID = 1, UnitID = 2, UserUID = user });
        // The repeated account, course, unit and user pass the add and fail only at SaveChanges.
        await Assert.ThrowsAsync<DbUpdateException>(repo.SaveChangesAsync);
    }

    [Fact]
    public async Task GetAccount_UnknownIsNull_StoredComesWithItsWholeTree()
    {
        var accounts = new AccountRepository(_db);
        // An unknown UID gives null rather than an exception.
        Assert.Null(await accounts.GetAccountAsync(Guid.NewGuid()));

        var unit = new Unit
        {
            ID = 3, Title = "U",
            Attachments = [new Attachment { ID = 4, Title = "A" }],
            Video = new Video { UID = Guid.NewGuid() },
            Article = new Article { UID = Guid.NewGuid() },
            Game = new Game { UID = Guid.NewGuid() },
            Exam = new Exam { ID = 5, Settings = new ExamSettings { PassingScore = 60 }, Questions = [new ExamQuestion { ID = 6 }] }
        };
        var course = new Course { ID = 1, Chapters = [new Chapter { ID = 2, Units = [unit] }] };
        // The same course object hangs from both the account and its user, so it is stored once
        // and linked twice.
        var account = new Account { UID = Guid.NewGuid(), Courses = [course], Users = [new User { UID = Guid.NewGuid(), Courses = [course] }] };
        await accounts.AddAccountAsync(account);
        await accounts.SaveChangesAsync();
        // Clearing the tracker makes the next read load from the database instead of returning the
        // objects just added.
        _db.ChangeTracker.Clear();

        // One GetAccountAsync call must bring the whole tree: course, chapter, unit with each of
        // its parts, and the users' courses.
        var stored = await accounts.GetAccountAsync(account.UID);
        var u = stored.Courses.Single().Chapters.Single().Units.Single();
        Assert.Equal(1, stored.Users.Single().Courses.Single().ID);
        Assert.Equal(4, u.Attachments.Single().ID);
        Assert.NotNull(u.Video);
        Assert.NotNull(u.Article);
        Assert.NotNull(u.Game);
        Assert.Equal(60, u.Exam.Settings.PassingScore);
        Assert.Equal(6, u.Exam.Questions.Single().ID);
    }

    [Fact]
    public async Task MainUser_IsTheAccountsParent_AndUsersAreFoundByToken()
    {
        var account = new Account { UID = Guid.NewGuid() };
        var parent = new User { UID = Guid.NewGuid(), Type = UserType.Parent, Token = "parent-token" };
        var child = new User { UID = Guid.NewGuid(), Type = UserType.Child, Token = "child-token" };
        // The child comes first, so GetMainUser must pick the parent by type, not by order; the
        // other account's parent checks it also keeps to the given account.
        account.Users = [child, parent];
        var elsewhere = new Account { UID = Guid.NewGuid(), Users = [new User { UID = Guid.NewGuid(), Type = UserType.Parent }] };
        _db.AddRange(account, elsewhere);
        await _db.SaveChangesAsync();

        var users = new UserRepository(_db);
        Assert.Equal(parent.UID, users.GetMainUser(account.UID).UID);
        Assert.Equal(child.UID, (await users.GetUserByTokenAsync("child-token")).UID);
        Assert.Null(await users.GetUserByTokenAsync("unknown"));
    }
}
