/*
 * Contract for storing and reading notifications and per-user last-seen times, with every call
 * scoped to one application id. NotificationService implements it over NotificationDbContext. The
 * query model carries optional owner, object and module filters plus one-based paging.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Business
{
    public interface INotificationService
    {
        /// <summary>
        /// Works like GetAllSync with the owner filter forced to ownerId. The implementation writes
        /// ownerId into the query object that is passed in.
        /// </summary>
        Task<ResponsePagination<NotificationEntity>> GetByOwnerAsync(Guid applicationId, string ownerId, NotificationQueryModel query);
        Task<ResponsePagination<NotificationEntity>> GetAllSync(Guid applicationId, NotificationQueryModel query);
        Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel query);
        Task<NotificationEntity> FindAsync(Guid applicationId, string id);
        Task<NotificationEntity> SaveAsync(Guid applicationId, NotificationEntity notification);
        Task<IEnumerable<NotificationEntity>> SaveAsync(Guid applicationId, IEnumerable<NotificationEntity> notifications);
        Task<IEnumerable<NotificationEntity>> DeleteManyAsync(Guid applicationId, NotificationQueryModel query);
        Task<IEnumerable<NotificationUserLastSeenEntity>> SaveNotificationUserLastSeenAsync(Guid applicationId, IEnumerable<NotificationUserLastSeenEntity> lastSeens);
        Task<NotificationUserLastSeenEntity> FindLastSeenByUserAsync(Guid applicationId, Guid userId);
    }
}
