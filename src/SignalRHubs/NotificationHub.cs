/*
 * SignalR hub that puts each connection of a known actor into a group named by application and
 * user. UserNotificationBoastcaster targets that group with change signals.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;
using GALREVAN.Framework.ApiUtils.Utils;

namespace GALREVAN.NotificationService.Apis.SignalRHubs
{
    public class NotificationHub : Hub
    {
        private readonly IHttpRequestHelper _httpRequestHelper;

        public NotificationHub(IHttpRequestHelper httpRequestHelper)
        {
            _httpRequestHelper = httpRequestHelper;
        }

        public static string GroupName(Guid applicationId, string userId)
        {
            return $"{applicationId}:{userId}";
        }

        public override async Task OnConnectedAsync()
        {
            var actor = _httpRequestHelper.GetActor(Context.GetHttpContext());
            // Without an actor, the connection stays open but joins no group, so it receives no
            // signals.
            if (actor != null)
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, GroupName(actor.ApplicationId, actor.UserId.ToString()));
            }

            await base.OnConnectedAsync();
        }
    }
}
