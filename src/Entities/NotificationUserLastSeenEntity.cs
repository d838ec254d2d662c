/*
 * The last time a user saw notifications, keyed by application id text and user id.
 */
using System;

namespace GALREVAN.NotificationService.Entities
{
    public class NotificationUserLastSeenEntity
    {
        public string ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public DateTime LastSeenAt { get; set; }
    }
}
