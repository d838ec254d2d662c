/*
 * Request for the same notification to several users. The factory creates one entity per Guid in
 * Recievers, owned by that Guid.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.NotificationService.Models
{
    public class NotificationsRequestModel
    {
        public Guid ApplicationId { get; set; }
        public List<Guid> Recievers { get; set; }
        public string Module { get; set; }
        public string ObjectId { get; set; }
        public Dictionary<string, string> MetadataContent { get; set; }
    }
}
