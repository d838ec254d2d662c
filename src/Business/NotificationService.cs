/*
 * Reads and writes notifications and last-seen records through NotificationDbContext, always
 * restricted to one application id. Listing, counting and deleting share the private Filter query,
 * which adds owner, object and module conditions only when they are given. Listing then orders
 * newest first and pages the result. Saving inserts only entities the context does not yet track
 * and sets their application id and creation time. Tracked entities are written through change
 * tracking, so the same call also serves updates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Business
{
    public class NotificationService : INotificationService
    {
        private readonly NotificationDbContext _context;

        public NotificationService(NotificationDbContext context)
        {
            _context = context;
        }

        public Task<ResponsePagination<NotificationEntity>> GetByOwnerAsync(Guid applicationId, string ownerId, NotificationQueryModel query)
        {
            // This mutates the caller's query object, so the owner filter stays on it after the
            // call.
            query.OwnerId = ownerId;
            return GetAllSync(applicationId, query);
        }

        public async Task<ResponsePagination<NotificationEntity>> GetAllSync(Guid applicationId, NotificationQueryModel query)
        {
            var notifications = Filter(applicationId, query);
            // Pages count from 1: CurrentPage 3 with PageSize 10 skips 20 rows and takes 10.
            // TotalCount counts every match before paging. The two queries are awaited one after
            // the other, because a single DbContext allows only one operation at a time.
            return new ResponsePagination<NotificationEntity>
            {
                Data = await notifications.OrderByDescending(n => n.CreatedAt)
                    .Skip((query.CurrentPage - 1) * query.PageSize).Take(query.PageSize).ToListAsync(),
                CurrentPage = query.CurrentPage,
                PageSize = query.PageSize,
                TotalCount = await notifications.LongCountAsync()
            };
        }

        public Task<long> GetUnreadNotificationCountAsync(Guid applicationId, NotificationQueryModel query)
        {
            return Filter(applicationId, query).LongCountAsync(n => !n.IsRead);
        }

        public Task<NotificationEntity> FindAsync(Guid applicationId, string id)
        {
            return _context.Notifications.FirstOrDefaultAsync(n => n.ApplicationId == applicationId && n.Id == id);
        }

        public async Task<NotificationEntity> SaveAsync(Guid applicationId, NotificationEntity notification)
        {
            return (await SaveAsync(applicationId, new[] { notification })).Single();
        }

        public async Task<IEnumerable<NotificationEntity>> SaveAsync(Guid applicationId, IEnumerable<NotificationEntity> notifications)
        {
            var saved = notifications.ToList();
            // Detached means the context does not track the entity yet, so it is new. An entity
            // loaded through FindAsync in the same scoped context and then changed stays tracked
            // and keeps its CreatedAt. SaveChangesAsync updates it.
            foreach (var notification in saved.Where(n => _context.Entry(n).State == EntityState.Detached))
            {
                notification.ApplicationId = applicationId;
                notification.CreatedAt = DateTime.UtcNow;
                _context.Notifications.Add(notification);
            }

            await _context.SaveChangesAsync();
            return saved;
        }

        public async Task<IEnumerable<NotificationEntity>> DeleteManyAsync(Guid applicationId, NotificationQueryModel query)
        {
            // With no owner, object or module in the query, this removes every notification of the
            // application. The returned entities are the removed ones.
            var deleted = await Filter(applicationId, query).ToListAsync();
            _context.Notifications.RemoveRange(deleted);
            await _context.SaveChangesAsync();
            return deleted;
        }

        public async Task<IEnumerable<NotificationUserLastSeenEntity>> SaveNotificationUserLastSeenAsync(Guid applicationId,
            IEnumerable<NotificationUserLastSeenEntity> lastSeens)
        {
            var saved = lastSeens.ToList();
            foreach (var lastSeen in saved)
            {
                lastSeen.ApplicationId = applicationId.ToString();
                // Find checks entities the context already tracks before querying the database. So
                // a second entry for the same user in one batch updates the first one instead of
                // adding a duplicate key, and the last LastSeenAt wins.
                var existing = await _context.NotificationUserLastSeens.FindAsync(lastSeen.ApplicationId, lastSeen.UserId);
                if (existing == null)
                {
                    _context.NotificationUserLastSeens.Add(lastSeen);
                }
                else
                {
                    existing.LastSeenAt = lastSeen.LastSeenAt;
                }
            }

            await _context.SaveChangesAsync();
            return saved;
        }

        public Task<NotificationUserLastSeenEntity> FindLastSeenByUserAsync(Guid applicationId, Guid userId)
        {
            return _context.NotificationUserLastSeens.FindAsync(applicationId.ToString(), userId).AsTask();
        }

        private IQueryable<NotificationEntity> Filter(Guid applicationId, NotificationQueryModel query)
        {
            var notifications = _context.Notifications.Where(n => n.ApplicationId == applicationId);
            if (query.OwnerId != null)
            {
                notifications = notifications.Where(n => n.OwnerId == query.OwnerId);
            }

            if (query.ObjectId != null)
            {
                notifications = notifications.Where(n => n.ObjectId == query.ObjectId);
            }

            if (query.Modules?.Count > 0)
            {
                notifications = notifications.Where(n => query.Modules.Contains(n.Module));
            }

            return notifications;
        }
    }
}
