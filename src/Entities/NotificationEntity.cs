/*
 * A stored notification row. Id defaults to a new Guid string for each instance, and CreatedAt is
 * set on insert and drives newest-first ordering.
 */
using System;

namespace GALREVAN.NotificationService.Entities
{
    public class NotificationEntity
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public Guid ApplicationId { get; set; }
        public string OwnerId { get; set; }
        public string Module { get; set; }
        public string ObjectId { get; set; }
        public bool IsRead { get; set; }
        public dynamic MetadataContent { get; set; }
        public string SearchKeywords { get; set; }
        public DateTime CreatedAt { get; set; }
    }
}
