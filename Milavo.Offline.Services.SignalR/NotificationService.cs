/*
 * Pushes change notifications from outside the hub to every client connected to AuthHub, through
 * an injected hub context. Each entity method maps its argument to a DTO with IMapper, which needs
 * maps for those types such as the ones AutoMapperProfile registers, then broadcasts it under a
 * fixed event name. Every send method catches and logs its own failure, so callers never see an
 * exception from a broadcast or a mapping. OnlineStatus also records the last status it was given
 * in IsOnline.
 */
using AutoMapper;
using Milavo.Offline.Services.Common.Entities;
using Milavo.Offline.Services.SignalR.Hubs;
using Milavo.Offline.Shared.Communication.DTO;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;

namespace Milavo.Offline.Services.SignalR
{
    public class NotificationService
    {
        private readonly IHubContext<AuthHub> _hubContext;
        private readonly ILogger<NotificationService> _logger;
        private readonly IMapper _mapper;

        /// <summary>
        /// Each dependency is required: a null argument throws ArgumentNullException here rather
        /// than failing later during a send.
        /// </summary>
        public NotificationService(IHubContext<AuthHub> hubContext, ILogger<NotificationService> logger, IMapper mapper)
        {
            _hubContext = hubContext ?? throw new ArgumentNullException(nameof(hubContext));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
        }

        public async Task UpdateAccountAsync(Account account)
        {
            try
            {
                // Mapping sits inside the try, so a missing or failing map is logged the same way
                // as a failed send.
                var acc = _mapper.Map<AccountDTO>(account);
                // Clients.All targets every connection on the hub with no per-user filtering, and
                // the event name must match what client handlers listen for.
                await _hubContext.Clients.All.SendAsync("UpdateAccount", acc);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending UpdateAccount event.");
            }
        }

        public async Task UpdateTakenExamAsync(TakenExam takenExam)
        {
            try
            {
                var te = _mapper.Map<TakenExamDTO>(takenExam);
                await _hubContext.Clients.All.SendAsync("UpdateTakenExam", te);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending UpdateTakenExam event.");
            }
        }

        public async Task RemoveTakenExamAsync(TakenExam takenExam)
        {
            try
            {
                var te = _mapper.Map<TakenExamDTO>(takenExam);
                // Removal sends the full mapped DTO rather than a key alone, using the same map as
                // UpdateTakenExamAsync; only the event name differs.
                await _hubContext.Clients.All.SendAsync("RemoveTakenExam", te);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending RemoveTakenExam event.");
            }
        }

        public async Task UpdateUserTaskAsync(UserTask userTask)
        {
            try
            {
                var ut = _mapper.Map<UserTaskDTO>(userTask);
                await _hubContext.Clients.All.SendAsync("UpdateUserTask", ut);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending UpdateUserTask event.");
            }
        }

        public async Task RemoveUserTaskAsync(UserTask userTask)
        {
            try
            {
                var ut = _mapper.Map<UserTaskDTO>(userTask);
                await _hubContext.Clients.All.SendAsync("RemoveUserTask", ut);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending RemoveUserTask event.");
            }
        }

        public async Task UpdateCompletedUnitAsync(CompletedUnit completedUnit)
        {
            try
            {
                var cu = _mapper.Map<CompletedUnitDTO>(completedUnit);
                await _hubContext.Clients.All.SendAsync("UpdateCompletedUnit", cu);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending UpdateCompletedUnit event.");
            }
        }

        public async Task RemoveCompletedUnitAsync(CompletedUnit completedUnit)
        {
            try
            {
                var cu = _mapper.Map<CompletedUnitDTO>(completedUnit);
                await _hubContext.Clients.All.SendAsync("RemoveCompletedUnit", cu);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending RemoveCompletedUnit event.");
            }
        }

        public async Task UpdateFileSyncUpdate(string message)
        {
            try
            {
                // Unlike the other methods, the string goes out unmapped.
                await _hubContext.Clients.All.SendAsync("FileSyncUpdate", message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending FileSyncUpdate event.");
            }
        }

        /// <summary>
        /// Holds the last value passed to OnlineStatus and stays false until that method is first
        /// called; the private setter means only OnlineStatus changes it.
        /// </summary>
        public bool IsOnline { get; private set; }

        public async Task OnlineStatus(bool online)
        {
            try
            {
                // Set before the send, so IsOnline reflects the requested status even when the
                // broadcast fails and is only logged.
                IsOnline = online;
                await _hubContext.Clients.All.SendAsync("OnlineStatus", online);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error while sending OnlineStatus event.");
            }
        }
    }
}
