/*
 * Each pass, ExecuteAsync opens one scope and, for every stored account that has a main user,
 * calls SyncAccountAsync with that scope's services, so the repositories and the MainDbContext
 * whose change tracker decides "changed" all come from one scope. SyncAccountAsync writes in two
 * rounds. The first links the cloud's courses and users to the account and is saved. The second
 * fetches the full tree of new or changed courses and upserts each level through StoreAsync. Only
 * when it reports a change is the account reloaded, its chapters and units sorted, and the result
 * pushed through NotificationService.
 */
using AutoMapper;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Services.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Milavo.Offline.Services.Background;

/// <summary>
/// Every 5 seconds while online, brings each stored account's users and courses from the cloud,
/// and the whole tree of each course that is new or changed since its stored LastUpdate, into the
/// database; when anything changed it pushes the reloaded account to the clients.
/// </summary>
public class AccountSyncService(
    ILogger<AccountSyncService> logger,
    IServiceScopeFactory scopeFactory,
    NotificationService notificationService,
    IMapper mapper)
    : BackgroundService
{
    private readonly ILogger<AccountSyncService> _logger = logger;

    private readonly IServiceScopeFactory _scopeFactory =
        scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));

    private readonly NotificationService _notificationService =
        notificationService ?? throw new ArgumentNullException(nameof(notificationService));

    /// <summary>
    /// Maps the cloud course, chapter, unit, attachment and video objects to entities;
    /// SyncAccountAsync clears each mapped child collection afterwards.
    /// </summary>
    private readonly IMapper _mapper = mapper;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("AccountSyncService is starting.");

        while (!stoppingToken.IsCancellationRequested)
        {
            // While offline no cloud call is made; the loop only waits and checks again.
            if (!_notificationService.IsOnline)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                continue;
            }

            try
            {
                // A fresh scope each pass, so tokens and rows changed by the hub are read anew.
                using var scope = _scopeFactory.CreateScope();
                var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
                var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();

                // The try wraps the whole loop, so an exception for one account also skips the
                // accounts after it until the next pass.
                foreach (var account in await accountRepository.GetAllAccountsAsync())
                {
                    // An account without a main user is skipped, since that user's Token
                    // authorises every cloud call below.
                    var mainUser = userRepository.GetMainUser(account.UID);
                    if (mainUser == null)
                        continue;

                    // False means the cloud gave no account, or nothing changed and no course
                    // needed fetching; no push is sent then.
                    if (!await SyncAccountAsync(scope.ServiceProvider, account, mainUser))
                        continue;

                    // Read back through the repository, so the pushed account holds what was just
                    // saved.
                    var reloaded = await accountRepository.GetAccountAsync(account.UID);
                    foreach (var course in reloaded.Courses)
                    {
                        // Units are ordered within each chapter and chapters within each course by
                        // SortID, so clients receive them in order.
                        foreach (var chapter in course.Chapters)
                            chapter.Units = chapter.Units.OrderBy(u => u.SortID).ToList();
                        course.Chapters = course.Chapters.OrderBy(c => c.SortID).ToList();
                    }
                    await _notificationService.UpdateAccountAsync(reloaded);
                    _logger.LogInformation("Account {Account} synced and pushed.", account.Name);
                }
            }
            catch (Exception ex)
            {
                // The error ends this pass only; the delay below still runs and the next pass
                // tries every account again.
                _logger.LogError(ex, "An error occurred while syncing accounts.");
            }

            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
        }

        _logger.LogInformation("AccountSyncService is stopping.");
    }

    /// <summary>
    /// Stores the account's users and courses as AuthHub.AccountLogin keeps them, then the tree
    /// of every new or changed course. True when anything changed.
    /// </summary>
    private async Task<bool> SyncAccountAsync(IServiceProvider services, Account account, User mainUser)
    {
        var db = services.GetRequiredService<MainDbContext>();
        var apiService = services.GetRequiredService<IAPIService>();
        var userRepository = services.GetRequiredService<IUserRepository>();
        var courseRepository = services.GetRequiredService<ICourseRepository>();

        // A null response leaves the database untouched and reports no change.
        var accountResponse = await apiService.GetAccountAsync(mainUser.Token);
        if (accountResponse == null)
            return false;

        foreach (var cloudCourse in accountResponse.Courses)
        {
            var course = await courseRepository.GetCourseAsync(cloudCourse.ID);
            if (course == null)
            {
                // A new course row holds only its ID, so its LastUpdate stays null and the date
                // check below fetches its tree in this same call.
                course = new Course { ID = cloudCourse.ID };
                await courseRepository.AddCourseAsync(course);
            }
            // Expiry comes from the account's course list and is refreshed on every pass.
            course.Expires = cloudCourse.Expiry;

            // Linked to the account once, however many passes see it.
            if (account.Courses.All(c => c.ID != course.ID))
                account.Courses.Add(course);
        }

        foreach (var userResponse in accountResponse.Users)
        {
            // A user already stored is kept as it is; only new users are built from the response,
            // with Parent when TypeId is null and IsMale true when null.
            var user = await userRepository.GetUserAsync(userResponse.Uid);
            if (user == null)
            {
                user = new User
                {
                    UID = userResponse.Uid,
                    FirstName = userResponse.FirstName,
                    LastName = userResponse.LastName,
                    Type = (UserType)(userResponse.TypeId ?? (int)UserType.Parent),
                    Email = userResponse.Email,
                    Mobile = userResponse.Mobile,
                    IsMale = userResponse.IsMale ?? true,
                    Password = userResponse.Password,
                    Account = account
                };
                await userRepository.AddUserAsync(user);
            }

            // A course ID that the repository cannot find is not linked; IDs already on the user
            // are not added twice.
            foreach (int courseId in userResponse.Courses ?? [])
            {
                var course = await courseRepository.GetCourseAsync(courseId);
                if (course != null && user.Courses.All(c => c.ID != courseId))
                    user.Courses.Add(course);
            }

            if (account.Users.All(u => u.UID != user.UID))
                account.Users.Add(user);
        }

        // Read before saving, because saving clears the pending changes and HasChanges would then
        // be false.
        bool changed = db.ChangeTracker.HasChanges();
        await courseRepository.SaveChangesAsync();

        // With no courses there is nothing to ask dates for, so the first round's result stands.
        if (account.Courses.Count == 0)
            return changed;

        // A course is fetched when it was never fetched or the cloud's LastUpdate differs.
        var dates = await apiService.GetCourseDatesAsync(mainUser.Token, account.Courses.Select(c => c.ID).ToArray()) ?? [];
        // Example: a stored course with LastUpdate null, or with a value differing from the
        // cloud's, is fetched; one whose value is equal is skipped; a date whose ID is not among
        // the account's courses is ignored.
        int[] ids = dates.Where(d => account.Courses.Any(c => c.ID == d.ID && (c.LastUpdate == null || c.LastUpdate != d.LastUpdate)))
            .Select(d => d.ID).ToArray();
        if (ids.Length == 0)
            return changed;

        foreach (var cloudCourse in await apiService.GetCoursesAsync(mainUser.Token, ids) ?? [])
        {
            _logger.LogInformation("Storing course {Course} {Name}.", cloudCourse.ID, cloudCourse.Name);

            // Each level is mapped on its own and stored without its children, which are stored
            // one by one below, so no row is added twice.
            var storedCourse = await courseRepository.GetCourseAsync(cloudCourse.ID);
            var course = _mapper.Map<Course>(cloudCourse);
            course.Chapters = [];
            // Expires is not taken from this course response; the value stored from the account's
            // course list is carried over.
            course.Expires = storedCourse?.Expires;
            course.Gender = cloudCourse.GenderID;
            // The course's Settings are flattened onto the course row, so Settings must not be
            // null here.
            course.Background = cloudCourse.Settings.Background;
            course.Hero = cloudCourse.Settings.Hero;
            course.ViewMin = cloudCourse.Settings.ViewMin;
            course.ViewMax = cloudCourse.Settings.ViewMax;
            course.IsLinear = cloudCourse.Settings.IsLinear;
            course.Intro = cloudCourse.Settings.Intro;
            // SetValues also copies the new LastUpdate onto the stored row, so after the save
            // below the next pass finds equal dates and skips this course.
            await StoreAsync(db, storedCourse, course, courseRepository.AddCourseAsync);

            foreach (var cloudChapter in cloudCourse.Chapters)
            {
                var chapter = _mapper.Map<Chapter>(cloudChapter);
                chapter.Units = [];
                // Chapters are mapped on their own, so the parent key is set from the cloud
                // course.
                chapter.CourseId = cloudCourse.ID;
                await StoreAsync(db, await courseRepository.GetChapterAsync(chapter.ID), chapter, courseRepository.AddChapterAsync);

                foreach (var cloudUnit in cloudChapter.Units ?? [])
                {
                    // The stored unit is read before mapping so that its Synced value can be
                    // carried onto the new values.
                    var storedUnit = await courseRepository.GetUnitAsync(cloudUnit.ID);
                    var unit = _mapper.Map<Unit>(cloudUnit);
                    unit.Attachments = [];
                    unit.Video = null;
                    unit.ChapterId = cloudChapter.ID;
                    // Synced is this server's own mark that the unit's files are here; only the
                    // file sync sets it.
                    unit.Synced = storedUnit?.Synced ?? false;
                    await StoreAsync(db, storedUnit, unit, courseRepository.AddUnitAsync);

                    foreach (var cloudAttachment in cloudUnit.Attachments ?? [])
                    {
                        var attachment = _mapper.Map<Attachment>(cloudAttachment);
                        // The unit's ID from the mapped cloud unit links each attachment, matching
                        // the row stored above.
                        attachment.UnitId = unit.ID;
                        await StoreAsync(db, await courseRepository.GetAttachmentAsync(attachment.ID), attachment, courseRepository.AddAttachmentAsync);
                    }

                    if (cloudUnit.Video != null)
                    {
                        var video = _mapper.Map<Video>(cloudUnit.Video);
                        video.UnitId = unit.ID;
                        // Videos, articles and games are looked up by UID; exams and attachments
                        // are looked up by ID.
                        await StoreAsync(db, await courseRepository.GetVideoAsync(video.UID), video, courseRepository.AddVideoAsync);
                    }

                    if (cloudUnit.ArticleInfo is { } article)
                        await StoreAsync(db, await courseRepository.GetArticleAsync(article.UID),
                            new Article { UID = article.UID, Path = article.Path, UnitId = unit.ID }, courseRepository.AddArticleAsync);

                    if (cloudUnit.GameInfo is { } game)
                        await StoreAsync(db, await courseRepository.GetGameAsync(game.UID),
                            new Game { UID = game.UID, Path = game.Path, UnitId = unit.ID }, courseRepository.AddGameAsync);

                    if (cloudUnit.ExamInfo is { } exam)
                    {
                        await StoreAsync(db, await courseRepository.GetExamAsync(exam.ID),
                            new Exam { ID = exam.ID, Name = exam.Name, UnitId = unit.ID }, courseRepository.AddExamAsync);

                        // Exam settings have no key of their own and are stored per exam through
                        // ExamId.
                        if (exam.Settings is { } settings)
                            await StoreAsync(db, await courseRepository.GetExamSettingsAsync(exam.ID), new ExamSettings
                            {
                                ExamId = exam.ID,
                                PassingScore = settings.PassingScore,
                                IsLTR = settings.IsLTR,
                                ScrambleQuestions = settings.ScrambleQuestions,
                                DefaultQuestionTime = settings.DefaultQuestionTime,
                                CanReturn = settings.CanReturn
                            }, courseRepository.AddExamSettingsAsync);

                        // Questions are looked up by the pair of exam ID and question ID.
                        foreach (var question in exam.Questions)
                            await StoreAsync(db, await courseRepository.GetExamQuestionAsync(exam.ID, question.ID), new ExamQuestion
                            {
                                ID = question.ID,
                                ExamId = exam.ID,
                                Question = question.Question,
                                AnswersJson = question.AnswersJson,
                                Description = question.Description,
                                PictureData = question.PictureData,
                                Score = question.Score,
                                Feedback = question.Feedback,
                                Time = question.Time
                            }, courseRepository.AddExamQuestionAsync);
                    }
                }
            }
        }

        // Once any course was fetched, true is returned even if every stored value was already
        // equal.
        await courseRepository.SaveChangesAsync();
        return true;
    }

    /// <summary>
    /// Adds the row when none is stored, else copies its values onto the stored (tracked) row.
    /// </summary>
    private static async Task StoreAsync<T>(MainDbContext db, T? stored, T row, Func<T, Task> add) where T : class
    {
        // SetValues copies property values only, not navigations, so the children cleared after
        // mapping do not remove the stored children.
        if (stored == null)
            await add(row);
        else
            db.Entry(stored).CurrentValues.SetValues(row);
    }
}
