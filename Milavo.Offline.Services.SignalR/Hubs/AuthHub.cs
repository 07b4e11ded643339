/*
 * Exposes SignalR hub methods that a local app calls to sign in against the cloud service, read or
 * remove a cached account, toggle unit sync, and record task submissions, finished exams and unit
 * completions. Login pulls the account from the cloud, adds or updates the account and its users
 * in the local repositories, and returns an AutoMapper DTO whose chapters and units are ordered by
 * SortID. Submissions, exam results and completion changes are each written as a camel-case JSON
 * file into an event-q folder under the tenant's data directory, stored locally, then broadcast to
 * every connected client. ExamEnded ends by calling Completed, so a finished exam also marks its
 * unit complete.
 */
#nullable disable
using AutoMapper;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.CloudClient.Models;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.Common.Repositories;
using Milavo.Offline.Shared.Communication;
using Milavo.Offline.Shared.Communication.DTO;
using Milavo.Offline.Shared.Communication.DTO.Exams;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using UserType = Milavo.Offline.Services.Common.Entities.UserType;
using UserTaskStatuses = Milavo.Offline.Services.Common.Entities.UserTaskStatuses;

namespace Milavo.Offline.Services.SignalR.Hubs;

/// <summary>
/// In the login and delete paths, additions and deletions made through the user and course
/// repositories are followed only by SaveChangesAsync on the account repository.
/// </summary>
public class AuthHub : Hub
{
    private readonly ILogger<AuthHub> _logger;
    /// <summary>
    /// Cloud API client; its calls take an access token either straight from LoginAsync or from the
    /// stored token of the user that GetMainUser returns.
    /// </summary>
    private readonly IAPIService _service;
    private readonly IAccountRepository _accountRepository;
    private readonly IUserRepository _userRepository;
    private readonly ICourseRepository _courseRepository;
    private readonly IMapper _mapper;
    private readonly NotificationService _notificationService;
    /// <summary>
    /// Repositories for locally recorded exam results, completed units and task submissions; each
    /// has its own SaveChangesAsync, called right after its changes.
    /// </summary>
    private readonly ITakenExamsRepository _takenExamsRepository;
    private readonly ICompletedUnitsRepository _completedUnitsRepository;
    private readonly IUserTaskRepository _userTaskRepository;

    /// <summary>
    /// Each dependency is required: a null argument throws ArgumentNullException naming that
    /// parameter.
    /// </summary>
    public AuthHub(ILogger<AuthHub> logger, IAPIService service, IAccountRepository accountRepository, IUserRepository userRepository, ICourseRepository courseRepository, IMapper mapper, NotificationService notificationService, ITakenExamsRepository takenExamsRepository, ICompletedUnitsRepository completedUnitsRepository, IUserTaskRepository userTaskRepository)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _accountRepository = accountRepository ?? throw new ArgumentNullException(nameof(accountRepository));
        _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
        _courseRepository = courseRepository ?? throw new ArgumentNullException(nameof(courseRepository));
        _takenExamsRepository = takenExamsRepository ?? throw new ArgumentNullException(nameof(takenExamsRepository));
        _completedUnitsRepository = completedUnitsRepository ?? throw new ArgumentNullException(nameof(completedUnitsRepository));
        _userTaskRepository = userTaskRepository ?? throw new ArgumentNullException(nameof(userTaskRepository));
        _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        _notificationService = notificationService ?? throw new ArgumentNullException(nameof(notificationService));
    }

    /// <summary>
    /// Full login that also copies course content: after adding or updating the account, its
    /// courses and its users, it fetches every linked course from the cloud one ID at a time and
    /// adds or updates course, chapter, unit, attachment and video rows. Returns null when login or
    /// the account fetch yields nothing, or when any step outside the per-course fetch throws; that
    /// error is logged.
    /// </summary>
    public async Task<AccountDTO> AccountLogin_old(string username, string password)
    {
        try
        {
            // The access token, refresh token and LoginUser of this response are all used below,
            // so a null response stops here.
            var response = await _service.LoginAsync(username, password);
            if (response is null)
                return null;

            // The account, its users and its course IDs are read with the token just issued, not
            // with a stored one.
            var accountResponse = await _service.GetAccountAsync(response.AccessToken);
            if (accountResponse is null)
                return null;

            // Load account and related users and courses from the database
            var existingAccount = await _accountRepository.GetAccountAsync(accountResponse.Uid);

            // Holds either the newly added account or the instance the repository returned; the
            // rest of the method changes this instance.
            Account account;
            if (existingAccount == null)
            {
                // New accounts start with empty Courses and Users lists so the Add calls below
                // never meet a null collection.
                account = new Account
                {
                    UID = accountResponse.Uid,
                    Name = accountResponse.Name,
                    Type = accountResponse.TypeId,
                    Courses = new(),
                    Users = new()
                };

                await _accountRepository.AddAccountAsync(account);
            }
            else
            {
                account = existingAccount;
            }

            // Sync courses
            foreach (Milavo.Offline.Services.CloudClient.Models.Course courseResponse in accountResponse.Courses)
            {
                var existingCourse = await _courseRepository.GetCourseAsync(courseResponse.ID);
                if (existingCourse == null)
                {
                    // A course not yet stored is created with only its ID, expiry and this
                    // account; name, settings and content are filled later from the detailed
                    // course data.
                    var newCourse = new Milavo.Offline.Services.Common.Entities.Course
                    {
                        ID = courseResponse.ID,
                        Expires = courseResponse.Expiry,
                        Accounts = new() { account }
                    };

                    await _courseRepository.AddCourseAsync(newCourse);
                }
                else
                {
                    // Linking only when no course with this ID is present keeps a repeated login
                    // from adding the same course to the account twice.
                    if (account.Courses.All(c => c.ID != courseResponse.ID))
                        account.Courses.Add(existingCourse);
                }
            }

            // Sync users
            foreach (AccountUser userResponse in accountResponse.Users)
            {
                Milavo.Offline.Services.Common.Entities.User user;
                // An existing user is reused as stored; names, email and other profile fields are
                // not refreshed from the cloud response.
                var existingUser = await _userRepository.GetUserAsync(userResponse.Uid);
                if (existingUser == null)
                {
                    // A missing TypeId defaults to UserType.Parent and a missing IsMale to true.
                    user = new()
                    {
                        UID = userResponse.Uid,
                        FirstName = userResponse.FirstName,
                        LastName = userResponse.LastName,
                        Type = (UserType)(userResponse.TypeId ?? (int)UserType.Parent),
                        Email = userResponse.Email,
                        Mobile = userResponse.Mobile,
                        IsMale = userResponse.IsMale ?? true,
                        Password = userResponse.Password,
                        Account = account,
                        Courses = new()
                    };

                    await _userRepository.AddUserAsync(user);
                }
                else
                {
                    user = existingUser;
                }

                // Only the user who logged in gets the new access and refresh tokens; the
                // account's other users keep whatever tokens they had.
                if (user.UID == response.LoginUser.UID)
                {
                    user.Token = response.AccessToken;
                    user.RefreshToken = response.RefreshToken;
                }

                // Course IDs that GetCourseAsync does not find are skipped, and the ID check stops
                // a user gaining the same course twice.
                if (userResponse.Courses != null)
                    foreach (int courseId in userResponse.Courses)
                    {
                        var course = await _courseRepository.GetCourseAsync(courseId);
                        if (course != null && user.Courses.All(c => c.ID != courseId))
                            user.Courses.Add(course);
                    }

                if (account.Users.All(u => u.UID != user.UID))
                    account.Users.Add(user);
            }

            // First commit: account, courses, users and their links are saved before the
            // per-course downloads start.
            await _accountRepository.SaveChangesAsync();

            // Every course download below is authorized with the stored token of the user
            // GetMainUser returns for this account.
            var mainUser = _userRepository.GetMainUser(account.UID);
            // Get all course IDs
            var courseIds = account.Users
                .SelectMany(u => u.Courses)
                .Union(account.Courses)
                .Select(c => c.ID)
                .ToArray();

            // Get detailed course data from cloud
            var courseData = new List<CoursesResponse>();
            // IDs from the users' courses and the account's courses are merged with Union before
            // projecting to IDs; each is requested in its own call, so a failure on one course is
            // logged and skipped while the others still download.
            foreach (var courseId in courseIds)
            {
                try
                {
                    var courseResponse = await _service.GetCoursesAsync(mainUser.Token, [courseId]);
                    if (courseResponse is not null)
                        courseData.AddRange(courseResponse);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"An error occurred while getting course data for course ID {courseId}.");
                }
            }

            // Sync courses, chapters, units, attachments and videos
            foreach (var cloudCourse in courseData)
            {
                // Sync course
                var course = await _courseRepository.GetCourseAsync(cloudCourse.ID);
                // The flag picks AddCourseAsync or UpdateCourseAsync after the fields are copied,
                // since both paths share the same assignments.
                bool isNewCourse = false;
                if (course == null)
                {
                    course = new Milavo.Offline.Services.Common.Entities.Course();
                    course.ID = cloudCourse.ID;
                    isNewCourse = true;
                }

                course.Name = cloudCourse.Name;
                course.Gender = cloudCourse.GenderID;
                course.CreatorName = cloudCourse.CreatorName;
                course.Tags = cloudCourse.Tags;
                course.Description = cloudCourse.Description;
                course.LastUpdate = cloudCourse.LastUpdate;
                // Background, view range, linear flag, hero and intro come from the course's
                // Settings object rather than from the course itself.
                course.Background = cloudCourse.Settings.Background;
                course.ViewMin = cloudCourse.Settings.ViewMin;
                course.ViewMax = cloudCourse.Settings.ViewMax;
                course.IsLinear = cloudCourse.Settings.IsLinear;
                course.Hero = cloudCourse.Settings.Hero;
                course.Intro = cloudCourse.Settings.Intro;
                course.Tags = cloudCourse.Tags;

                if (isNewCourse)
                {
                    await _courseRepository.AddCourseAsync(course);
                }
                else
                {
                    await _courseRepository.UpdateCourseAsync(course);
                }

                // Saving after each course, chapter, unit, attachment and video keeps rows already
                // saved when a later step fails; the outer catch then returns null even though
                // part of the content is stored.
                await _accountRepository.SaveChangesAsync(); // Save changes here

                // Sync chapters
                foreach (var cloudCourseChapter in cloudCourse.Chapters)
                {
                    var chapter = await _courseRepository.GetChapterAsync(cloudCourseChapter.ID);
                    bool isNewChapter = false;
                    if (chapter is null)
                    {
                        chapter = new Milavo.Offline.Services.Common.Entities.Chapter();
                        chapter.ID = cloudCourseChapter.ID;
                        isNewChapter = true;
                    }

                    chapter.Name = cloudCourseChapter.Name;
                    // The chapter is bound to its course by ID on every pass, so a chapter listed
                    // under another course in the cloud is moved here.
                    chapter.CourseId = course.ID;

                    if (isNewChapter)
                    {
                        await _courseRepository.AddChapterAsync(chapter);
                    }
                    else
                    {
                        await _courseRepository.UpdateChapterAsync(chapter);
                    }

                    await _accountRepository.SaveChangesAsync(); // Save changes here

                    // Chapters without units stop here; attachment and video data are likewise
                    // checked for null before use.
                    if (cloudCourseChapter.Units == null) continue;
                    // Sync units
                    foreach (var cloudUnit in cloudCourseChapter.Units)
                    {
                        var unit = await _courseRepository.GetUnitAsync(cloudUnit.ID);
                        bool isNewUnit = false;
                        if (unit is null)
                        {
                            unit = new Milavo.Offline.Services.Common.Entities.Unit();
                            unit.ID = cloudUnit.ID;
                            isNewUnit = true;
                        }

                        unit.TypeID = cloudUnit.TypeID;
                        unit.RefID = cloudUnit.RefID;
                        unit.Title = cloudUnit.Title;
                        unit.Passcode = cloudUnit.Passcode;
                        unit.CompleteTaskAfterReview = cloudUnit.CompleteTaskAfterReview;
                        // Units are linked to the chapter by ID, and attachments and videos below
                        // are linked to the unit the same way.
                        unit.ChapterId = chapter.ID;
                        unit.Author = cloudUnit.Author;
                        unit.Summary = cloudUnit.Summary;
                        unit.Text = cloudUnit.Text;
                        unit.Synced = cloudUnit.Synced;

                        if (isNewUnit)
                        {
                            await _courseRepository.AddUnitAsync(unit);
                        }
                        else
                        {
                            await _courseRepository.UpdateUnitAsync(unit);
                        }

                        await _accountRepository.SaveChangesAsync(); // Save changes here

                        // Sync attachments
                        if (cloudUnit.Attachments is not null)
                        {
                            foreach (var cloudAttachment in cloudUnit.Attachments)
                            {
                                var attachment = await _courseRepository.GetAttachmentAsync(cloudAttachment.ID);
                                bool isNewAttachment = false;
                                if (attachment is null)
                                {
                                    attachment = new Milavo.Offline.Services.Common.Entities.Attachment();
                                    attachment.ID = cloudAttachment.ID;
                                    isNewAttachment = true;
                                }

                                attachment.Title = cloudAttachment.Title;
                                attachment.Text = cloudAttachment.Text;
                                attachment.Path = cloudAttachment.Path;
                                attachment.Url = cloudAttachment.Url;
                                attachment.MD5 = cloudAttachment.MD5;
                                attachment.Length = cloudAttachment.Length;
                                attachment.TypeID = cloudAttachment.TypeID;
                                attachment.UnitId = unit.ID;

                                if (isNewAttachment)
                                {
                                    await _courseRepository.AddAttachmentAsync(attachment);
                                }
                                else
                                {
                                    await _courseRepository.UpdateAttachmentAsync(attachment);
                                }

                                await _accountRepository.SaveChangesAsync(); // Save changes here
                            }
                        }

                        // Sync videos
                        if (cloudUnit.Video is not null)
                        {
                            // Videos are looked up by UID rather than an integer ID, and each
                            // cloud unit carries at most one.
                            var video = await _courseRepository.GetVideoAsync(cloudUnit.Video.UID);
                            bool isNewVideo = false;
                            if (video is null)
                            {
                                video = new Milavo.Offline.Services.Common.Entities.Video();
                                video.UID = cloudUnit.Video.UID;
                                isNewVideo = true;
                            }

                            video.Asset = cloudUnit.Video.Asset;
                            video.Duration = cloudUnit.Video.Duration;
                            video.Picture = cloudUnit.Video.Picture;
                            video.Length = cloudUnit.Video.Length;
                            video.MD5 = cloudUnit.Video.MD5;
                            video.Path = cloudUnit.Video.Path;
                            video.Url = cloudUnit.Video.Url;
                            video.TypeID = cloudUnit.Video.TypeID;
                            video.UnitId = unit.ID;

                            if (isNewVideo)
                            {
                                await _courseRepository.AddVideoAsync(video);
                            }
                            else
                            {
                                await _courseRepository.UpdateVideoAsync(video);
                            }

                            await _accountRepository.SaveChangesAsync();
                        }
                    }
                }
            }

            await _accountRepository.SaveChangesAsync(); // Save changes here

            // No SortID ordering is applied on this path, unlike AccountLogin and GetAccount.
            return _mapper.Map<AccountDTO>(account);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while logging in.");
            return null;
        }
    }


    /// <summary>
    /// Login without a content download: it adds or updates the account and users as the method
    /// above does, skips the course loops, and returns the courses, chapters and units the local
    /// store already holds for the account, ordered by SortID.
    /// </summary>
    public async Task<AccountDTO> AccountLogin(string username, string password)
    {
        try
        {
            var response = await _service.LoginAsync(username, password);
            if (response is null)
                return null;

            var accountResponse = await _service.GetAccountAsync(response.AccessToken);
            if (accountResponse is null)
                return null;

            // Load account and related users and courses from the database
            var existingAccount = await _accountRepository.GetAccountAsync(accountResponse.Uid);

            Account account;
            if (existingAccount == null)
            {
                account = new Account
                {
                    UID = accountResponse.Uid,
                    Name = accountResponse.Name,
                    Type = accountResponse.TypeId,
                    Courses = new(),
                    Users = new()
                };

                await _accountRepository.AddAccountAsync(account);
            }
            else
            {
                account = existingAccount;
            }

            // Sync users
            foreach (AccountUser userResponse in accountResponse.Users)
            {
                Milavo.Offline.Services.Common.Entities.User user;
                var existingUser = await _userRepository.GetUserAsync(userResponse.Uid);
                if (existingUser == null)
                {
                    user = new()
                    {
                        UID = userResponse.Uid,
                        FirstName = userResponse.FirstName,
                        LastName = userResponse.LastName,
                        Type = (UserType)(userResponse.TypeId ?? (int)UserType.Parent),
                        Email = userResponse.Email,
                        Mobile = userResponse.Mobile,
                        IsMale = userResponse.IsMale ?? true,
                        Password = userResponse.Password,
                        Account = account,
                        Courses = new()
                    };

                    await _userRepository.AddUserAsync(user);
                }
                else
                {
                    user = existingUser;
                }

                if (user.UID == response.LoginUser.UID)
                {
                    user.Token = response.AccessToken;
                    user.RefreshToken = response.RefreshToken;
                }

                // Only courses already in the local store can be linked; unknown IDs from the
                // cloud are skipped, since this method never creates courses.
                if (userResponse.Courses != null)
                    foreach (int courseId in userResponse.Courses)
                    {
                        var course = await _courseRepository.GetCourseAsync(courseId);
                        if (course != null && user.Courses.All(c => c.ID != courseId))
                            user.Courses.Add(course);
                    }

                if (account.Users.All(u => u.UID != user.UID))
                    account.Users.Add(user);
            }

            // The save runs before the reordering below, so the new lists built there are not
            // written by this call.
            await _accountRepository.SaveChangesAsync();

            // Sorting only in memory, not in the database
            foreach (var course in account.Courses)
            {
                foreach (var chapter in course.Chapters)
                {
                    // Units with SortID 3, 1, 2 come out as 1, 2, 3, and a null Units list stays
                    // null; chapters are then reordered the same way, so the DTO follows display
                    // order.
                    chapter.Units = chapter.Units?.OrderBy(u => u.SortID).ToList();
                }
                course.Chapters = course.Chapters.OrderBy(c => c.SortID).ToList();
            }
            return _mapper.Map<AccountDTO>(account);
        }
        catch (Exception ex)
        {
            // Any failure, including a save error, is logged and reported to the caller as null
            // rather than raised as a hub error.
            _logger.LogError(ex, "Error while logging in.");
            return null;
        }
    }

    /// <summary>
    /// Removes the account and its users from the local store; an unknown UID does nothing. Users
    /// are deleted before the account, and everything is committed in a single SaveChangesAsync.
    /// </summary>
    public async Task AccountLogout(Guid accountUID)
    {
        var account = await _accountRepository.GetAccountAsync(accountUID);
        if (account == null)
            return;

        // Delete users related to the account

        foreach (var user in account.Users)
        {
            await _userRepository.DeleteUserAsync(user);
        }

        // Delete the account
        await _accountRepository.DeleteAccountAsync(account);

        await _accountRepository.SaveChangesAsync(); // Save changes here
    }

    /// <summary>
    /// Records a task submission twice: as a JSON file in the tenant's tasks event-q folder, named
    /// by a fresh GUID and carrying the file data, and as a local UserTask row without that data,
    /// which is then broadcast to all clients.
    /// </summary>
    public async Task SubmitTask(int courseId, Guid accountUID, int unit, Guid user, string fileData, string fileName, string text)
    {
        try
        {
            Guid uid = Guid.NewGuid();
            // The folder is CommonApplicationData/Data/tenants/{TenantID}/tasks/event-q;
            // CreateDirectory does nothing when it already exists.
            string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "tasks");
            string qDir = System.IO.Path.Combine(root, "event-q");
            System.IO.Directory.CreateDirectory(qDir);

            // fileData is stored as given in FileBase64; a null text becomes an empty string, so
            // both the file and the local row carry a string.
            var payload = new UserTaskFromLocalApp
            {
                Uid = uid,
                UnitID = unit,
                UserUid = user,
                Created = DateTime.UtcNow,
                Text = text ?? string.Empty,
                Filename = fileName,
                FileBase64 = fileData
            };

            // Property names are written in camel case, so UserUid becomes userUid, and the JSON
            // is indented.
            string json = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
                WriteIndented = true
            });

            // The file is named by the payload's Uid, the same GUID written inside it.
            string jsonPath = System.IO.Path.Combine(qDir, $"{uid}.json");
            await System.IO.File.WriteAllTextAsync(jsonPath, json);

            // Masking keeps the low 31 bits of the tick count and negating gives a value from
            // -2147483647 to 0; low bits of 1000 give ID -1000.
            int tempId = -(int)(DateTime.UtcNow.Ticks & 0x7fffffff);

            var localTask = new UserTask
            {
                ID = tempId,                            // local/temp
                UnitID = unit,
                UserUid = user,
                Text = payload.Text,
                Filename = payload.Filename,
                Created = payload.Created,
                StatusID = UserTaskStatuses.Submited    // 1
            };

            // The row is saved before the broadcast, so clients are told of a submission that is
            // already stored.
            await _userTaskRepository.AddUserTaskAsync(localTask);
            await _userTaskRepository.SaveChangesAsync();

            // Immediately update local UI via SignalR (local DTO, no Path or content)
            await Clients.All.SendAsync("UpdateUserTask", _mapper.Map<UserTaskDTO>(localTask));
        }
        catch (Exception ex)
        {
            // Unlike ExamEnded, the error is logged and rethrown, so the calling client receives a
            // hub error.
            _logger.LogError(ex, "Error while sending SubmitTask event.");
            throw;
        }
    }

    /// <summary>
    /// Turns cloud sync for one unit on or off with the main user's stored token: true calls
    /// PostSyncs, false calls DeleteSyncs. A missing account or main user ends the call silently;
    /// cloud errors are not caught here.
    /// </summary>
    public async Task SetUnitSync(Guid accountUID, int unit, bool status)
    {
        var account = await _accountRepository.GetAccountAsync(accountUID);
        if (account == null)
            return;

        var mainUser = _userRepository.GetMainUser(account.UID);

        if (mainUser == null)
            return;

        if (status == true)
        {
            await _service.PostSyncs(mainUser.Token, unit);
        }
        else
        {
            await _service.DeleteSyncs(mainUser.Token, unit);
        }
    }

    /// <summary>
    /// Reads a cached account without contacting the cloud and sorts its chapters and units by
    /// SortID in memory, as AccountLogin does. An unknown UID skips the sorting and hands null to
    /// the mapper.
    /// </summary>
    public async Task<AccountDTO> GetAccount(Guid accountUID)
    {
        var account = await _accountRepository.GetAccountAsync(accountUID);
        if (account != null)
            foreach (var course in account.Courses)
            {
                foreach (var chapter in course.Chapters)
                {
                    chapter.Units = chapter.Units?.OrderBy(u => u.SortID).ToList();
                }
                course.Chapters = course.Chapters.OrderBy(c => c.SortID).ToList();
            }

        return _mapper.Map<AccountDTO>(account);
    }

    /// <summary>
    /// Same steps as AccountLogout: each user of the account is deleted, then the account, with one
    /// save at the end; an unknown UID is ignored.
    /// </summary>
    public async Task DeleteAccount(Guid accountUID)
    {
        var account = await _accountRepository.GetAccountAsync(accountUID);
        if (account == null)
            return;

        // Delete users related to the account

        foreach (var user in account.Users)
        {
            await _userRepository.DeleteUserAsync(user);
        }

        // Delete the account
        await _accountRepository.DeleteAccountAsync(account);

        await _accountRepository.SaveChangesAsync(); // Save changes here
    }

    /// <summary>
    /// Stores a finished exam: a JSON copy goes to the tenant's exams event-q folder, a TakenExam
    /// row is saved, all clients get UpdateTakenExam, and the unit is then marked complete through
    /// Completed. A null exam does nothing, and any error is only logged, so the caller never sees
    /// it.
    /// </summary>
    public async Task ExamEnded(Guid accountUID, UserExamFromLocalApp exam)
    {
        try
        {
            if (exam is not null)
            {
                // The file is named by exam.Uid, so ending the same exam twice overwrites the
                // earlier file.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "exams", "event-q", $"{exam.Uid}.json");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                await File.WriteAllTextAsync(path, JsonSerializer.Serialize(exam, new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                    WriteIndented = true,
                }));

                // The ID comes from GetNextLocalID. FinalScore and TotalDuration are sums over the
                // answers: scores 3, 5 and 2 give 10. A null Answers list throws and lands in the
                // catch.
                var takenExam = new TakenExam()
                {
                    ID = await _takenExamsRepository.GetNextLocalID(),
                    AccountUID = accountUID,
                    CourseID = exam.CourseID,
                    UnitID = exam.UnitID,
                    ExamID = exam.ExamID,
                    UserUID = exam.UserUid,
                    PassScore = exam.PassScore,
                    FinalScore = exam.Answers.Sum(a => a.Score),
                    TotalDuration = exam.Answers.Sum(a => a.Duration),
                    Created = exam.Created
                };

                // The row is saved before clients are notified, so the broadcast describes stored
                // data.
                await _takenExamsRepository.AddTakenExamAsync(takenExam);
                await _takenExamsRepository.SaveChangesAsync();

                #region Updates

                await Clients.All.SendAsync("UpdateTakenExam", _mapper.Map<TakenExamDTO>(takenExam));
                
                // Passing true makes Completed add a CompletedUnit, queue its own completion file
                // and broadcast UpdateCompletedUnit; no check against PassScore happens before
                // this call.
                await Completed(exam.CourseID, accountUID, exam.UnitID, exam.UserUid, true);
                #endregion
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error while sending UpdateTakenExam event.");
        }
    }

    /// <summary>
    /// Marks a unit complete or not complete for a user: writes a command file, then adds or
    /// deletes a local CompletedUnit and notifies all clients with UpdateCompletedUnit or
    /// RemoveCompletedUnit.
    /// </summary>
    public async Task Completed(int courseId, Guid accountUID, int unit, Guid user, bool value)
    {
        // Each call names its file with a fresh GUID, so repeated calls for the same unit and user
        // write separate files.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Data", "tenants", TenantTools.TenantID.ToString(), "completed", "event-q", $"{Guid.NewGuid()}.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(new CompletedCommand
        {
            Unit = unit,
            User = user,
            Value = value
        }, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        }));

        // Created uses local time through DateTime.Now, while SubmitTask stamps its task in UTC.
        var cu = new CompletedUnit()
        {
            AccountUID = accountUID,
            UnitID = unit,
            UserUID = user,
            CourseID = courseId,
            Created = DateTime.Now
        };

        if (value)
        {
            await _completedUnitsRepository.AddCompletedUnitAsync(cu);
#pragma warning disable CS8604 // Possible null reference argument.
            await Clients.All.SendAsync("UpdateCompletedUnit", _mapper.Map<CompletedUnitDTO>(cu));
#pragma warning restore CS8604 // Possible null reference argument.
        }
        else
        {
            // The delete receives a newly built object carrying account, user, unit and course;
            // which stored row it removes is decided inside DeleteCompletedUnitAsync.
            await _completedUnitsRepository.DeleteCompletedUnitAsync(cu);
#pragma warning disable CS8604 // Possible null reference argument.
            await Clients.All.SendAsync("RemoveCompletedUnit", _mapper.Map<CompletedUnitDTO>(cu));
#pragma warning restore CS8604 // Possible null reference argument.
        }

        // Both branches broadcast before this save, so clients hear of the change before it is
        // committed; a save failure propagates to the caller, or into ExamEnded's catch when
        // called from there.
        await _completedUnitsRepository.SaveChangesAsync();
    }
}
