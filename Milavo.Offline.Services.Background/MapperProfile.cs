/*
 * Declares AutoMapper maps from cloud client models to local entities: the courses response to
 * Course, and unit, chapter, video and attachment to their like-named entities, filled by matching
 * property names.
 */
using AutoMapper;
using Milavo.Offline.Services.CloudClient.Models;
using Milavo.Offline.Services.Common.Entities;

namespace Milavo.Offline.Services.Background;

public class MapperProfile : Profile
{
    public MapperProfile()
    {
        CreateMap<CoursesResponse, Common.Entities.Course>();
        CreateMap<CloudClient.Models.Unit, Common.Entities.Unit>();
        CreateMap<CloudClient.Models.Chapter, Common.Entities.Chapter>();
        CreateMap<CloudClient.Models.Video, Common.Entities.Video>();
        CreateMap<CloudClient.Models.Attachment, Common.Entities.Attachment>();
    }
}
