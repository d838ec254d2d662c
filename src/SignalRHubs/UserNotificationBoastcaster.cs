/*
 * Signals one user's connections in one application by sending an argument-less
 * NotificationChanged message to that hub group.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace GALREVAN.NotificationService.Apis.SignalRHubs
{
    public class UserNotificationBoastcaster : IUserNotificationBoastcaster
    {
        private readonly IHubContext<NotificationHub> _hubContext;

        public UserNotificationBoastcaster(IHubContext<NotificationHub> hubContext)
        {
            _hubContext = hubContext;
        }

        public Task BoardcastNotificationChangedToSpecificUser(Guid applicationId, string userId)
        {
            // userId must match the UserId.ToString() form the hub uses, or the group name matches
            // no connection.
            return _hubContext.Clients.Group(NotificationHub.GroupName(applicationId, userId)).SendAsync("NotificationChanged");
        }
    }
}
