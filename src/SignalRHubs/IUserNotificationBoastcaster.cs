/*
 * Contract for signalling one user in an application that their notifications changed.
 */
using System;
using System.Threading.Tasks;

namespace GALREVAN.NotificationService.Apis.SignalRHubs
{
    public interface IUserNotificationBoastcaster
    {
        Task BoardcastNotificationChangedToSpecificUser(Guid applicationId, string userId);
    }
}
