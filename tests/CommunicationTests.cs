/*
 * Tests the communication library without a server: ExamQuestionDTO's parsed answers, the tenant
 * TenantTools falls back to, CourseDTO.LocalHero and UserTaskDTO.StatusName. TokenStorageTests
 * runs the token store as AddCommunication registers it, writing the same machine-wide token file
 * the system tests use.
 */
using Microsoft.Extensions.DependencyInjection;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;

namespace Milavo.Tests;

/// <summary>
/// Milavo.Offline.Shared.Communication on its own: the DTOs' computed members and the tenant defaults.
/// </summary>
public class CommunicationTests
{
    [Fact]
    public void Answers_AreParsedFromTheStoredCompactList()
    {
        // Answers come from AnswersJson's short keys: t for the text, v for whether it is correct,
        // score for its points.
        var question = new ExamQuestionDTO { AnswersJson = """[{"t":"yes","v":true,"score":5},{"t":"no","v":false,"score":0}]""" };

        var answers = question.Answers!;
        Assert.Equal(["yes", "no"], answers.Select(a => a.Text));
        Assert.Equal([true, false], answers.Select(a => a.IsCorrect));
        Assert.Equal([5, 0], answers.Select(a => a.Score));
    }

    [Fact]
    public void TenantWithoutRegistry_IsTheDefaultTenant()
    {
        // With no tenant in the registry, TenantTools gives tenant 4 on port 7068.
        Assert.Equal(4, TenantTools.TenantID);
        Assert.Equal(7068, TenantTools.TenantPort);
        Assert.Equal("English Courses", TenantTools.Name);
        Assert.False(TenantTools.IsQA);
    }

    [Fact]
    public void LocalHero_PrefersTheCachedFile_ElseRewritesTheAddress()
    {
        var course = new CourseDTO { Id = 987654, Hero = "https://media-store.example/courses/987654/hero.png" };
        // With no local copy, LocalHero gives a rewritten address that keeps the course id and
        // file name.
        Assert.Equal("https://media-cdn.example/987654/hero.png", course.LocalHero);

        // A file at Server/tenants/4/courses/987654/hero.png under the app folder, 4 being the
        // default tenant, wins over the address.
        string cached = Path.Combine(AppContext.BaseDirectory, "Server", "tenants", "4", "courses", "987654", "hero.png");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        File.WriteAllBytes(cached, []);
        try
        {
            Assert.Equal(cached, course.LocalHero);
        }
        finally
        {
            // Deleted afterwards so later runs see the address again.
            File.Delete(cached);
        }
    }

    [Fact]
    public void StatusName_NamesKnownStatuses_AndShowsOthersAsNumbers()
    {
        Assert.Equal("עבר", new UserTaskDTO { StatusID = UserTaskStatuses.Approved }.StatusName);
        // A status with no name is shown as its number.
        Assert.Equal("2", new UserTaskDTO { StatusID = (UserTaskStatuses)2 }.StatusName);
    }
}

/// <summary>
/// The stored account token is one file for the whole machine, so these share the system tests'
/// collection and never run beside them.
/// </summary>
[Collection("system")]
public class TokenStorageTests
{
    /// <summary>
    /// The same path ClientAppTests and HubTests delete.
    /// </summary>
    static readonly string TokenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Milavo Client", "token.dat");

    /// <summary>
    /// A new provider each call, so each read goes through a fresh store.
    /// </summary>
    static ITokenStorageService Storage() =>
        new ServiceCollection().AddLogging().AddCommunication().BuildServiceProvider().GetRequiredService<ITokenStorageService>();

    [Fact]
    public async Task SavedToken_ReadsBack_AndAnUnreadableFileReadsAsNull()
    {
        var storage = Storage();
        var account = Guid.NewGuid();
        storage.SaveTokenAsync(account);
        // The token is polled until it reads back as the saved account.
        Assert.True(await SystemFixture.EventuallyAsync(async () => await storage.GetTokenAsync() == account, 5));

        // A well-formed Base64 file that holds no stored token, and then text that is not Base64
        // at all, both read as null rather than throwing.
        File.WriteAllText(TokenFile, Convert.ToBase64String(new byte[64]));
        Assert.Null(await Storage().GetTokenAsync());
        File.WriteAllText(TokenFile, "not base64 at all");
        Assert.Null(await Storage().GetTokenAsync());
    }
}
