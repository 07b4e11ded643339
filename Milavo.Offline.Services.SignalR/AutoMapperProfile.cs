/*
 * Registers one-way AutoMapper maps from each common entity type to its matching DTO, so that an
 * IMapper built from this profile can convert these entities for sending over SignalR.
 */
using AutoMapper;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Shared.Communication.DTO;

namespace Milavo.Offline.Services.SignalR
{
    public class AutoMapperProfile : Profile
    {
        public AutoMapperProfile()
        {
            // No member configuration is given, so each map relies on AutoMapper's name-matching
            // conventions, and nothing maps DTOs back to entities.
            CreateMap<User, UserDTO>();
            CreateMap<Course, CourseDTO>();
            CreateMap<Chapter, ChapterDTO>();
            CreateMap<Unit, UnitDTO>();
            CreateMap<Video, VideoDTO>();
            CreateMap<Article, ArticleDTO>();
            CreateMap<Attachment, AttachmentDTO>();
            CreateMap<Account, AccountDTO>();
            CreateMap<Game, GameDTO>();
            CreateMap<Exam, ExamDTO>();
            CreateMap<ExamSettings, ExamSettingsDTO>();
            CreateMap<ExamQuestion, ExamQuestionDTO>();
            CreateMap<CompletedUnit, CompletedUnitDTO>();
            CreateMap<TakenExam, TakenExamDTO>();
            CreateMap<UserTask, UserTaskDTO>();
        }
    }
}
