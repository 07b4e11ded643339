/*
 * Declares the asynchronous data contract for course content: courses, chapters, units,
 * attachments, articles, videos, games, and exams with their settings and questions. Each entity
 * kind has get, add and update methods. Courses through videos also have delete, while games and
 * the exam types do not. A single SaveChangesAsync is declared apart from the add, update and
 * delete calls.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.Common.Repositories
{
    public interface ICourseRepository
    {
        Task<Course> GetCourseAsync(int courseId);
        Task<IEnumerable<Course>> GetAllCoursesAsync();
        Task AddCourseAsync(Course course);
        Task UpdateCourseAsync(Course course);
        Task DeleteCourseAsync(Course course);

        Task<Chapter> GetChapterAsync(int chapterId);
        Task AddChapterAsync(Chapter chapter);
        Task UpdateChapterAsync(Chapter chapter);
        Task DeleteChapterAsync(Chapter chapter);

        Task<Unit> GetUnitAsync(int unitId);
        Task AddUnitAsync(Unit unit);
        Task UpdateUnitAsync(Unit unit);
        Task DeleteUnitAsync(Unit unit);

        Task<Attachment> GetAttachmentAsync(int attachmentId);
        Task AddAttachmentAsync(Attachment attachment);
        Task UpdateAttachmentAsync(Attachment attachment);
        Task DeleteAttachmentAsync(Attachment attachment);

        /// <summary>
        /// Articles, videos and games are looked up by Guid, whereas courses, chapters, units,
        /// attachments and exams use int ids.
        /// </summary>
        Task<Article> GetArticleAsync(Guid articleId);
        Task AddArticleAsync(Article article);
        Task UpdateArticleAsync(Article article);
        Task DeleteArticleAsync(Article article);

        Task<Video> GetVideoAsync(Guid videoId);
        Task AddVideoAsync(Video video);
        Task UpdateVideoAsync(Video video);
        Task DeleteVideoAsync(Video video);

        Task SaveChangesAsync();


        /// <summary>
        /// Filters courses by both an account UID and a user UID, unlike GetAllCoursesAsync, which
        /// takes no filter.
        /// </summary>
        Task<IEnumerable<Course>> GetUserCoursesAsync(Guid accountUID, Guid userUID);

        Task<Game> GetGameAsync(Guid gameID);
        Task AddGameAsync(Game game);
        Task UpdateGameAsync(Game game);


        Task<Exam> GetExamAsync(int examID);
        Task AddExamAsync(Exam exam);
        Task UpdateExamAsync(Exam exam);

        /// <summary>
        /// Settings are fetched by the exam id rather than by an id of their own.
        /// </summary>
        Task<ExamSettings> GetExamSettingsAsync(int examID);
        Task AddExamSettingsAsync(ExamSettings settings);
        Task UpdateExamSettingsAsync(ExamSettings settings);

        Task<IEnumerable<ExamQuestion>> GetExamQuestionsAsync(int examID);
        /// <summary>
        /// A single question is addressed by the exam id together with the question id.
        /// </summary>
        Task<ExamQuestion> GetExamQuestionAsync(int examID, int questionID);
        Task AddExamQuestionAsync(ExamQuestion question);
        Task UpdateExamQuestionAsync(ExamQuestion question);
    }
}
