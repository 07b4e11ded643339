/*
 * Tests APIService against the test cloud at SystemFixture.CloudApi, giving it a UserRepository
 * over an in-memory SQLite database where it can find users by token and save refreshed tokens.
 * The tests cover login, the refresh that follows a refused token, and the shape of the seeded
 * course tree. One test gives the HttpClient a RefusingCloud handler instead, to count the
 * requests made when every token is refused.
 */
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;

namespace Milavo.Tests;

/// <summary>
/// APIService against the running cloud stand-in, with its users in a SQLite database.
/// </summary>
[Collection("system")]
public class CloudClientTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while its connection is open, so the connection is
    /// opened in the constructor and kept until Dispose.
    /// </summary>
    readonly SqliteConnection _connection = new("Data Source=:memory:");
    readonly MainDbContext _db;
    readonly APIService _api;

    public CloudClientTests()
    {
        _connection.Open();
        _db = new MainDbContext(new DbContextOptionsBuilder<MainDbContext>().UseSqlite(_connection).Options);
        // EnsureCreated builds the tables straight from the EF model.
        _db.Database.EnsureCreated();
        _api = new APIService(new HttpClient { BaseAddress = new Uri(SystemFixture.CloudApi) }, NullLogger<APIService>.Instance, new UserRepository(_db));
    }

    public void Dispose()
    {
        // The context is disposed before the connection it uses.
        _db.Dispose();
        _connection.Dispose();
    }

    [Fact]
    public async Task Login_RefusedThrows_AcceptedGivesTokens()
    {
        // A refused login surfaces as HttpRequestException, not as a null result.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.LoginAsync(SystemTest.ParentA, "wrong"));

        var login = await _api.LoginAsync(SystemTest.ParentA, SystemTest.PasswordA);
        Assert.False(string.IsNullOrEmpty(login.AccessToken));
        Assert.False(string.IsNullOrEmpty(login.RefreshToken));
        Assert.Equal(SystemTest.ParentAUid, login.LoginUser.UID);
    }

    [Fact]
    public async Task StaleToken_IsRefreshed_SavedOnTheUser_AndTheCallRetried()
    {
        var login = await _api.LoginAsync(SystemTest.ParentA, SystemTest.PasswordA);
        // A stored user whose token the cloud will refuse but whose refresh token is real, so
        // GetAccountAsync has to refresh.
        var user = new User { UID = login.LoginUser.UID, Token = "stale", RefreshToken = login.RefreshToken, Account = new Account { UID = Guid.NewGuid() } };
        _db.Add(user);
        await _db.SaveChangesAsync();

        // The call with "stale" is refused, and APIService then finds the user holding that token,
        // refreshes, stores the new pair on that user and retries.
        var account = await _api.GetAccountAsync("stale");

        Assert.Equal("Family A", account!.Name);
        Assert.Equal(new DateOnly(2030, 12, 31), account.Courses.Single(c => c.ID == 101).Expiry);
        Assert.NotEqual("stale", user.Token);
        Assert.NotEqual(login.RefreshToken, user.RefreshToken);
        // AsNoTracking reads the row from SQLite rather than the tracked object, proving the new
        // token was saved and not only set in memory.
        Assert.Equal(user.Token, (await _db.Users.AsNoTracking().SingleAsync()).Token);
        // The refresh replaced the pair: the old refresh token no longer works.
        await Assert.ThrowsAsync<HttpRequestException>(() => _api.RefreshTokenAsync(login.RefreshToken));
    }

    [Fact]
    public async Task StaleToken_WithNoUserHoldingIt_Fails()
    {
        // No user holds this token, so there is no refresh token to try; ThrowsAsync requires
        // exactly Exception here, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => _api.GetAccountAsync("unknown-token"));
    }

    [Fact]
    public async Task TokenStillRefusedAfterItsRefresh_FailsWithoutRefreshingAgain()
    {
        var cloud = new RefusingCloud();
        var api = new APIService(new HttpClient(cloud) { BaseAddress = new Uri(SystemFixture.CloudApi) }, NullLogger<APIService>.Instance, new UserRepository(_db));
        _db.Add(new User { UID = Guid.NewGuid(), Token = "stale", RefreshToken = "refresh", Account = new Account { UID = Guid.NewGuid() } });
        await _db.SaveChangesAsync();

        await Assert.ThrowsAsync<HttpRequestException>(() => api.GetSyncVideoAsync("stale", Guid.NewGuid()));
        // Three requests: the refused call, one refresh, and the retry, which is refused again and
        // fails instead of refreshing once more.
        Assert.Equal(3, cloud.Requests);
    }

    /// <summary>
    /// A cloud that refuses every token, even one it has just handed out on a refresh.
    /// </summary>
    class RefusingCloud : HttpMessageHandler
    {
        /// <summary>
        /// Counts every request, refresh calls included.
        /// </summary>
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The cap of 10 turns endless refreshing into a failure instead of a hang.
            if (++Requests > 10) throw new InvalidOperationException("refreshed without end");
            // Refresh calls succeed with tokens numbered by the request count; every other call
            // gets 401.
            return Task.FromResult(request.RequestUri!.AbsolutePath.EndsWith("auth/refresh-token")
                ? new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = JsonContent.Create(new { accessToken = $"access{Requests}", refreshToken = $"refresh{Requests}" }) }
                : new HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized));
        }
    }

    [Fact]
    public async Task Courses_ComeAsTheSeededTree()
    {
        var login = await _api.LoginAsync(SystemTest.ParentA, SystemTest.PasswordA);

        // Course 101 as seeded: linear, chapters 11 and 12, and units 111, 112, 121 and 122 each
        // carrying a different kind of content.
        var course = (await _api.GetCoursesAsync(login.AccessToken, [101]))!.Single();

        Assert.True(course.Settings.IsLinear);
        Assert.Equal([11, 12], course.Chapters.Select(c => c.ID));
        var units = course.Chapters.SelectMany(c => c.Units!).ToDictionary(u => u.ID);
        Assert.Equal(2, units[111].Attachments!.Count);
        Assert.Equal(46, units[111].Attachments![0].Length);
        Assert.NotNull(units[111].Video);
        Assert.Equal(60, units[112].ExamInfo!.Settings!.PassingScore);
        Assert.Equal(2, units[112].ExamInfo!.Questions.Count);
        Assert.NotNull(units[121].ArticleInfo);
        Assert.NotNull(units[122].GameInfo);
        // The dates call must report the same LastUpdate as the full course.
        Assert.Equal(course.LastUpdate, (await _api.GetCourseDatesAsync(login.AccessToken, [101]))!.Single().LastUpdate);
    }
}
