/*
 * Status codes for user tasks, numbered 1, 3 and 5 with gaps.
 */
using System.Text.Json.Serialization;

namespace Milavo.Offline.Services.Common.Entities
{
    public enum UserTaskStatuses 
    {
        Submited = 1,
        Rejected = 3,
        Approved = 5
    }
}
