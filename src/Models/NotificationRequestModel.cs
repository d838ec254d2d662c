/*
 * Request for one notification to one owner. The metadata strings become the entity's dynamic
 * content and its search keywords.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.NotificationService.Models
{
    public class NotificationRequestModel
    {
        public Guid ApplicationId { get; set; }
        public string OwnerId { get; set; }
        public string Module { get; set; }
        public string ObjectId { get; set; }
        public Dictionary<string, string> MetadataContent { get; set; }
    }
}
