/*
 * Gives the stored course content (courses, chapters, units, attachments, articles, videos, games,
 * exams, exam settings and questions) get, add and update methods over one MainDbContext, with
 * deletes for the first six. Every method works on the same context, so changes staged through
 * several methods, or through other code sharing that context, are written together by a single
 * SaveChangesAsync. Games, exams, exam settings and questions have no delete here.
 */
using Milavo.Offline.Services.Common.Contexts;
using Milavo.Offline.Services.Common.Entities;
using Microsoft.EntityFrameworkCore;

namespace Milavo.Offline.Services.Common.Repositories
{
    /// <summary>
    /// Writes are only staged in the context and are persisted by SaveChangesAsync. Lookups return
    /// tracked rows, or null when the key is unknown.
    /// </summary>
    public class CourseRepository : ICourseRepository
    {
        /// <summary>
        /// The repository only uses this context and never disposes it.
        /// </summary>
        readonly MainDbContext _context;

        public CourseRepository(MainDbContext context) => _context = context;

        /// <summary>
        /// FindAsync returns an already tracked course without a query; Chapters and other lists
        /// hold only rows the context already tracks, since nothing is included.
        /// </summary>
        public async Task<Course?> GetCourseAsync(int courseId) => await _context.Courses.FindAsync(courseId);
        public async Task<IEnumerable<Course>> GetAllCoursesAsync() => await _context.Courses.ToListAsync();
        /// <summary>
        /// AddAsync also marks every untracked entity reachable from the course, such as new
        /// chapters and units, as Added.
        /// </summary>
        public async Task AddCourseAsync(Course course) => await _context.Courses.AddAsync(course);
        /// <summary>
        /// Update marks the whole reachable graph for saving, so every column is written, not only
        /// the changed ones; it runs synchronously and returns a completed task.
        /// </summary>
        public async Task UpdateCourseAsync(Course course) => _context.Courses.Update(course);
        /// <summary>
        /// Removing an entity that is still only Added detaches it, so nothing is sent to the
        /// database for it.
        /// </summary>
        public async Task DeleteCourseAsync(Course course) => _context.Courses.Remove(course);

        public async Task<Chapter?> GetChapterAsync(int chapterId) => await _context.Chapters.FindAsync(chapterId);
        public async Task AddChapterAsync(Chapter chapter) => await _context.Chapters.AddAsync(chapter);
        public async Task UpdateChapterAsync(Chapter chapter) => _context.Chapters.Update(chapter);
        public async Task DeleteChapterAsync(Chapter chapter) => _context.Chapters.Remove(chapter);

        public async Task<Unit?> GetUnitAsync(int unitId) => await _context.Units.FindAsync(unitId);
        public async Task AddUnitAsync(Unit unit) => await _context.Units.AddAsync(unit);
        public async Task UpdateUnitAsync(Unit unit) => _context.Units.Update(unit);
        public async Task DeleteUnitAsync(Unit unit) => _context.Units.Remove(unit);

        public async Task<Attachment?> GetAttachmentAsync(int attachmentId) => await _context.Attachments.FindAsync(attachmentId);
        public async Task AddAttachmentAsync(Attachment attachment) => await _context.Attachments.AddAsync(attachment);
        public async Task UpdateAttachmentAsync(Attachment attachment) => _context.Attachments.Update(attachment);
        public async Task DeleteAttachmentAsync(Attachment attachment) => _context.Attachments.Remove(attachment);

        public async Task<Article?> GetArticleAsync(Guid articleId) => await _context.Articles.FindAsync(articleId);
        public async Task AddArticleAsync(Article article) => await _context.Articles.AddAsync(article);
        public async Task UpdateArticleAsync(Article article) => _context.Articles.Update(article);
        public async Task DeleteArticleAsync(Article article) => _context.Articles.Remove(article);

        public async Task<Video?> GetVideoAsync(Guid videoId) => await _context.Videos.FindAsync(videoId);
        public async Task AddVideoAsync(Video video) => await _context.Videos.AddAsync(video);
        public async Task UpdateVideoAsync(Video video) => _context.Videos.Update(video);
        public async Task DeleteVideoAsync(Video video) => _context.Videos.Remove(video);

        /// <summary>
        /// Writes everything staged in the shared context; if it throws, the staged changes stay in
        /// the context.
        /// </summary>
        public async Task SaveChangesAsync()
        {
            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// The courses linked to the user, provided the user belongs to that account.
        /// </summary>
        public async Task<IEnumerable<Course>> GetUserCoursesAsync(Guid accountUID, Guid userUID) =>
            await _context.Users.Where(u => u.UID == userUID && u.AccountId == accountUID)
                .SelectMany(u => u.Courses).ToListAsync();

        public async Task<Game?> GetGameAsync(Guid gameID) => await _context.Games.FindAsync(gameID);
        public async Task AddGameAsync(Game game) => await _context.Games.AddAsync(game);
        public async Task UpdateGameAsync(Game game) => _context.Games.Update(game);

        public async Task<Exam?> GetExamAsync(int examID) => await _context.Exams.FindAsync(examID);
        public async Task AddExamAsync(Exam exam) => await _context.Exams.AddAsync(exam);
        public async Task UpdateExamAsync(Exam exam) => _context.Exams.Update(exam);

        /// <summary>
        /// FindAsync uses the primary key, so ExamSettings is keyed by its exam's ID.
        /// </summary>
        public async Task<ExamSettings?> GetExamSettingsAsync(int examID) => await _context.ExamSettings.FindAsync(examID);
        public async Task AddExamSettingsAsync(ExamSettings settings) => await _context.ExamSettings.AddAsync(settings);
        public async Task UpdateExamSettingsAsync(ExamSettings settings) => _context.ExamSettings.Update(settings);

        /// <summary>
        /// Yields an empty list, not null, for an exam without questions or an unknown exam ID.
        /// </summary>
        public async Task<IEnumerable<ExamQuestion>> GetExamQuestionsAsync(int examID) =>
            await _context.ExamQuestions.Where(q => q.ExamId == examID).ToListAsync();
        /// <summary>
        /// Both IDs must match: question 7 asked under exam 4 returns null if it belongs to exam 3.
        /// This query goes to the database, so questions added but not yet saved are not found.
        /// </summary>
        public async Task<ExamQuestion?> GetExamQuestionAsync(int examID, int questionID) =>
            await _context.ExamQuestions.FirstOrDefaultAsync(q => q.ExamId == examID && q.ID == questionID);
        public async Task AddExamQuestionAsync(ExamQuestion question) => await _context.ExamQuestions.AddAsync(question);
        public async Task UpdateExamQuestionAsync(ExamQuestion question) => _context.ExamQuestions.Update(question);
    }
}
