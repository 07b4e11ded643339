/*
 * Runs a hosted background loop that keeps each account's local copy of course usage in step with
 * the cloud, and pushes every change to connected clients through the notification service. While
 * the notification service reports offline, each cycle only re-sends the local completed units and
 * taken exams, every five seconds. While online, each cycle walks every account and course and
 * fetches usage with the account's main-user token. It then reconciles taken exams, completed
 * units and user tasks in that order, saving each kind before the next. All cycles share one
 * scope, one DbContext and one set of repositories.
 */
using AutoMapper;
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.CloudClient;
using Milavo.Offline.Services.Common.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Milavo.Offline.Services.SignalR;

namespace Milavo.Offline.Services.Background
{
	/// <summary>
	/// Holds only the injected logger, scope factory, notification service and mapper; the
	/// repositories, the DbContext and the API client come from the scope created in ExecuteAsync.
	/// </summary>
	public class UsageSyncService : BackgroundService
	{
		private readonly ILogger<UsageSyncService> _logger;

		private readonly IServiceScopeFactory _scopeFactory;
		private readonly NotificationService _notificationService;
		private readonly IMapper _mapper;

		public UsageSyncService(ILogger<UsageSyncService> logger, IServiceScopeFactory scopeFactory,
			NotificationService notification,
			IMapper mapper
			)
		{
			_logger = logger ?? throw new ArgumentNullException(nameof(logger));
			_scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
			// The notification service chooses the mode of each cycle through IsOnline, and it
			// also carries every update and removal to clients.
			_notificationService = notification ?? throw new ArgumentNullException(nameof(notification));
			_mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
		}

		protected override async Task ExecuteAsync(CancellationToken stoppingToken)
		{
			_logger.LogInformation("UsageSyncService is starting.");

			// One scope lives for the whole service lifetime, so the repositories and the
			// DbContext are shared across every cycle.
			using var scope = _scopeFactory.CreateScope();
			var accountRepository = scope.ServiceProvider.GetRequiredService<IAccountRepository>();
			var courseRepository = scope.ServiceProvider.GetRequiredService<ICourseRepository>();
			var userRepository = scope.ServiceProvider.GetRequiredService<IUserRepository>();
			var takenExamsRepository = scope.ServiceProvider.GetRequiredService<ITakenExamsRepository>();
			var completedUnitsRepository = scope.ServiceProvider.GetRequiredService<ICompletedUnitsRepository>();

			var userTaskRepository = scope.ServiceProvider.GetRequiredService<IUserTaskRepository>();

			var db = scope.ServiceProvider.GetRequiredService<MainDbContext>();

			var apiService = scope.ServiceProvider.GetRequiredService<IAPIService>();


			// Each pass is one cycle, and the mode is chosen afresh at its start from IsOnline, so
			// a change in connectivity takes effect on the next cycle.
			while (!stoppingToken.IsCancellationRequested)
			{
				// If we are offline - just send messages for local data and skip remote sync.
				if (!_notificationService.IsOnline)
				{
					try
					{
						_logger.LogInformation("UsageSyncService is working in offline mode - sending local data notifications.");

						// In offline mode no repository is written or saved, so the same local
						// rows are announced again on every cycle for every account and course
						// pair.
						var offlineAccounts = await accountRepository.GetAllAccountsAsync();
						foreach (var account in offlineAccounts)
						{
							var offlineCourses = await courseRepository.GetAllCoursesAsync();
							foreach (var course in offlineCourses)
							{
								var offlineCompleted = await completedUnitsRepository.GetCompletedUnitsAsync(account.UID, course.ID);
								foreach (var cu in offlineCompleted)
								{
									await _notificationService.UpdateCompletedUnitAsync(cu);
								}

								var offlineTakenExams = await takenExamsRepository.GetTakenExamsAsync(account.UID, course.ID);
								foreach (var te in offlineTakenExams)
								{
									await _notificationService.UpdateTakenExamAsync(te);
								}
							}
						}

						_logger.LogInformation("UsageSyncService offline cycle completed - sent notifications for local data.");
					}
					catch (Exception ex)
					{
						_logger.LogError(ex, "An error occurred while sending offline notifications.");
					}

					// The delay sits outside the try, so once the token is cancelled it throws
					// here and ends ExecuteAsync instead of being logged as an error.
					await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
					continue;
				}

				try
				{
					_logger.LogInformation("UsageSyncService is doing background work.");
					// Forget the last cycle's rows, so tokens and rows changed elsewhere are read anew.
					db.ChangeTracker.Clear();

					// The full course list from GetAllCoursesAsync is fetched again for each
					// account and paired with it.
					var accounts = await accountRepository.GetAllAccountsAsync();
					foreach (var account in accounts)
					{
						var courses = await courseRepository.GetAllCoursesAsync();
						foreach (var course in courses)
						{
							// The main user is looked up per course, and its Token authorises the
							// cloud call; an account without one skips every course, because
							// continue moves on to the next course.
							var mainUser = userRepository.GetMainUser(account.UID);
							if (mainUser == null)
							{
								_logger.LogWarning("No main user found for account {Account}", account.Name);
								continue;
							}
							else
							{
								_logger.LogInformation("Main user for account {Account}: {First} {Last}", account.Name, mainUser.FirstName, mainUser.LastName);
							}

							// A null usage skips only this course, and its local rows stay as they
							// are, neither deleted nor re-announced.
							var usage = await apiService.GetUsages(mainUser.Token, course.ID);
							if (usage == null)
							{
								_logger.LogWarning("No usage found for course {Course}", course.Name);
								continue;
							}

							// Sync Taken Exams
							var takenExams = await takenExamsRepository.GetTakenExamsAsync(account.UID, course.ID);
							// mark as delete
							foreach (var takenExam in takenExams)
							{
								// Flagging every local exam turns the list into deletion
								// candidates, and clients learn of the flag at once; the flag is
								// cleared below for each exam the cloud still reports.
								takenExam.FlagForDelete = true;
								await _notificationService.UpdateTakenExamAsync(takenExam);							
							}

							foreach (var te in usage.TakenExams ?? Enumerable.Empty<CloudClient.Models.TakenExamResponse>())
							{
								// Exams are matched by ID alone; for example, with local IDs 1 and
								// 2 against remote IDs 2 and 3, exam 2 is updated and unflagged, 3
								// is added, and 1 stays flagged.
								var localTE = takenExams.FirstOrDefault(t => t.ID == te.ID);

								if (localTE == null)
								{
									// New rows start with FlagForDelete false by default, and it is
									// set false below as well.
									localTE = new Common.Entities.TakenExam { ID = te.ID };
									await takenExamsRepository.AddTakenExamAsync(localTE);
								}

								localTE.AccountUID = account.UID;
								localTE.CourseID = course.ID;
								localTE.ExamID = te.ExamID;
								localTE.UnitID = te.UnitID;
								localTE.UserUID = te.UserUID;
								localTE.Created = te.Created;
								localTE.PassScore = te.PassScore;
								localTE.FinalScore = te.FinalScore;
								localTE.TotalDuration = te.TotalDuration;
								localTE.FlagForDelete = false;
							}

							// Only the loaded list is walked, so in the example exam 1 is deleted
							// and removed from clients, 2 is announced as updated, and 3 is not
							// announced until the next cycle loads it.
							foreach (var te in takenExams)
							{
								if (te.FlagForDelete)
								{
									await takenExamsRepository.DeleteTakenExamAsync(te);
									await _notificationService.RemoveTakenExamAsync(te);
								} else
								{
									await _notificationService.UpdateTakenExamAsync(te);
								}
							}

							// Saving per course commits the adds, field changes and deletes made
							// above; if it fails, the outer catch takes over and the rest of the
							// cycle is abandoned.
							await takenExamsRepository.SaveChangesAsync();

							// Sync Completed Units
							var completedUnits = await completedUnitsRepository.GetCompletedUnitsAsync(account.UID, course.ID);
							// mark as delete
							foreach (var completeUnit in completedUnits)
							{
								completeUnit.FlagForDelete = true;
								await _notificationService.UpdateCompletedUnitAsync(completeUnit);
							}
							foreach (var cu in usage.Completed ?? Enumerable.Empty<CloudClient.Models.CompletedResponse>())
							{
								// Completed units are matched on the pair of UnitID and UserUID,
								// which acts as their key here.
								var localCU = completedUnits.FirstOrDefault(c => c.UnitID == cu.UnitID && c.UserUID == cu.UserUID);

								if (localCU == null)
								{
									// Like new exams, these new units are not in completedUnits,
									// so neither loop over it notifies clients about them.
									localCU = new CompletedUnit { AccountUID = account.UID, CourseID = course.ID, UnitID = cu.UnitID, UserUID = cu.UserUID };
									await completedUnitsRepository.AddCompletedUnitAsync(localCU);
								}

								// Only Created is copied onto an existing unit, because its other
								// fields are the matching key or are fixed by the account and
								// course.
								localCU.Created = cu.Created;
								localCU.FlagForDelete = false;
							}

							foreach (var cu in completedUnits)
							{
								if (cu.FlagForDelete)
								{
									await completedUnitsRepository.DeleteCompletedUnitAsync(cu);
									await _notificationService.RemoveCompletedUnitAsync(cu);
								}
								else
								{
									await _notificationService.UpdateCompletedUnitAsync(cu);
								}
							}
							await completedUnitsRepository.SaveChangesAsync();

							// Sync User Tasks for this course & user (reconcile deletes/additions)
							try
							{
								// The user-task step has its own catch, so a failure in it is
								// logged and the loop goes on to the next course instead of ending
								// the cycle.
								var remoteTasks = usage.UserTasks ?? Enumerable.Empty<CloudClient.Models.UserTaskResponse>();

								// Tasks are scoped to the course through their unit's chapter.
								// Remote tasks for units outside this course are skipped below
								// and are not counted as deletions.
								var courseUnitIds = await db.Units.Where(u => u.Chapter.CourseId == course.ID).Select(u => u.ID).ToListAsync(stoppingToken);
								// Candidates are limited to the main user's tasks on this course's
								// units, so tasks of other users are neither loaded here nor
								// deleted.
								var localCourseTasks = await db.UserTasks.Where(t => t.UserUid == mainUser.UID && courseUnitIds.Contains(t.UnitID)).ToListAsync(stoppingToken);

								// Keyed by task ID, every loaded task starts as a deletion
								// candidate and is struck off once the remote list names it;
								// ToDictionary throws on a repeated ID, which the inner catch
								// logs.
								var toDelete = localCourseTasks.ToDictionary(t => t.ID);

								// For example, with local tasks A and B, and remote tasks A plus
								// one on a unit outside the course, A is updated and struck off,
								// the outside task is skipped, and B is left to be deleted.
								foreach (var rt in remoteTasks)
								{
									if (!courseUnitIds.Contains(rt.UnitID)) continue;

									// A task missing from the course list is also looked up by ID
									// through the repository, so a task stored under another unit
									// or user is reused and overwritten with the remote fields.
									var local = localCourseTasks.FirstOrDefault(t => t.ID == rt.ID) ?? await userTaskRepository.GetUserTaskAsync(rt.ID);
									if (local == null)
									{
										local = new UserTask { ID = rt.ID };
										await userTaskRepository.AddUserTaskAsync(local);
										localCourseTasks.Add(local); // ensure it's considered when checking deletions
									}

									// update fields
									local.UnitID = rt.UnitID;
									local.UserUid = rt.UserUid;
									local.Text = rt.Text;
									local.Filename = rt.Filename;
									local.Created = rt.Created;
									local.StatusID = rt.StatusID;
									local.Reviewed = rt.Reviewed;
									local.ReviewNotes = rt.ReviewNotes;
									local.FinalScore = rt.FinalScore;

									// remove from deletion candidates
									toDelete.Remove(local.ID);

									// notify change
									await _notificationService.UpdateUserTaskAsync(local);
								}

								// any remaining local tasks not present remotely -> delete
								foreach (var dead in toDelete.Values)
								{
									await userTaskRepository.DeleteUserTaskAsync(dead);
									await _notificationService.RemoveUserTaskAsync(dead);
								}

								// Here every leftover candidate is deleted without any flag, and
								// the save commits those deletes together with the adds and
								// updates.
								await userTaskRepository.SaveChangesAsync();
							}
							catch (Exception ex)
							{
								_logger.LogError(ex, "UserTasks sync failed for account {Account} course {Course}", account.Name, course.Name);
							}
						}
					}

					// A successful cycle waits one second before the next, and a failed one waits
					// five in the catch below.
					await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
				}
				catch (Exception ex)
				{
					// Any error not caught inside, such as from the cloud call or a save, ends the
					// cycle at that point, and the next cycle starts again from the first account.
					_logger.LogError(ex, "An error occurred while doing background work.");
					await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
				}

				_logger.LogInformation("UsageSyncService cycle completed.");
			}

			_logger.LogInformation("UsageSyncService is stopping.");
		}
	}
}
