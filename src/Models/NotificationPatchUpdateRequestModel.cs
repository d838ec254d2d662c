/*
 * Patch body naming one notification and an optional new read flag.
 */
using System;

namespace GALREVAN.NotificationService.Models
{
    public class NotificationPatchUpdateRequestModel
    {
        public string Id { get; set; }
        public Guid ApplicationId { get; set; }
        public bool? IsRead { get; set; }
    }
}
