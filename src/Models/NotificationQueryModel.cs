/*
 * Filters and paging for notification queries. A null or empty field adds no filter, and Filter
 * ignores the ApplicationId here.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.NotificationService.Models
{
    public class NotificationQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public string OwnerId { get; set; }
        public string ObjectId { get; set; }
        public List<string> Modules { get; set; }
        public int PageSize { get; set; }
        public int CurrentPage { get; set; }
    }
}
