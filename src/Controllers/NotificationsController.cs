/*
 * Serves HTTP endpoints that query, create and update user notifications, and also handles CAP
 * messages that create notifications. Each HTTP action does its work inside ExecuteFunction, which
 * passes a user object and an optional application id. The action uses the user's own application
 * id when none is supplied. Query actions build a NotificationQueryModel, fill in paging defaults
 * and pass it to INotificationService. Write actions turn request models into NotificationEntity
 * values through ConvertToNotification or ConvertToNotifications, save them, and then send a
 * change signal through IUserNotificationBoastcaster to the affected owners; the CAP handlers save
 * without sending that signal.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using DotNetCore.CAP;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.Services.CAP;
using GALREVAN.NotificationService.Apis.SignalRHubs;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Apis.Controllers
{
    [ApiController]
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/notifications")]
    public class NotificationsController : ApiControllerBase
    {
        private readonly INotificationService _notificationService;
        /// <summary>
        /// Notifies connected clients after a save. It is called only from the HTTP write actions,
        /// never from the CAP handlers.
        /// </summary>
        private readonly IUserNotificationBoastcaster _userNotificationBoastcaster;

        public NotificationsController(INotificationService notificationService,
        IUserNotificationBoastcaster userNotificationBoastcaster, 
            ILogger<NotificationsController> logger) : base(logger)
        {
            _notificationService = notificationService;
            _userNotificationBoastcaster = userNotificationBoastcaster;
        }

        /// <summary>
        /// Lists the calling user's notifications. The owner is u.UserId as a string, modules
        /// narrows the results, and paging defaults to page 1 with 20 items.
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(ResponsePagination<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetByOwnerAsync([FromQuery] List<string> modules,
            [FromQuery] int? pageSize, [FromQuery] int? currentPage, [FromQuery] string filter = "{}")
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                // A null appId falls back to the user's application, so the service call always
                // gets an application id.
                var applicationId = appId ?? u.ApplicationId;
                // The default filter "{}" gives an empty model; the lines below then overwrite
                // modules, application and paging from the query parameters.
                var filterObject = JsonConvert.DeserializeObject<NotificationQueryModel>(filter);
                filterObject.Modules = modules;
                filterObject.ApplicationId = appId;
                filterObject.PageSize = pageSize ?? 20;
                filterObject.CurrentPage = currentPage ?? 1;
                var notifications = await _notificationService.GetByOwnerAsync(applicationId, u.UserId.ToString(), filterObject);
                return notifications;
            });

            return result;
        }

        /// <summary>
        /// Counts unread notifications for the caller. The owner goes inside the filter model
        /// instead of being a separate argument, and no paging is applied.
        /// </summary>
        [HttpGet("unread/count")]
        [ProducesResponseType(typeof(ResponseObject<long>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetUnreadCountByOwnerAsync([FromQuery] List<string> modules)
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;
                var filterObject = new NotificationQueryModel {  Modules = modules,OwnerId=u.UserId.ToString() };
                var count = await _notificationService.GetUnreadNotificationCountAsync(applicationId, filterObject);
                return count;
            });

            return result;
        }

        /// <summary>
        /// The route's parentId is matched through ObjectId and goes to GetAllSync rather than the
        /// owner query, so results are not limited to the caller.
        /// </summary>
        [HttpGet("parent/{parentId}")]
        [ProducesResponseType(typeof(ResponsePagination<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetByParentIdAsync(string parentId,
            [FromQuery] int? pageSize, [FromQuery] int? currentPage, [FromQuery] string filter = "{}")
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;
                var filterObject = JsonConvert.DeserializeObject<NotificationQueryModel>(filter);
                filterObject.ApplicationId = appId;
                filterObject.ObjectId = parentId;
                filterObject.PageSize = pageSize ?? 20;
                filterObject.CurrentPage = currentPage ?? 1;
                var notifications = await _notificationService.GetAllSync(applicationId, filterObject);
                return notifications;
            });

            return result;
        }

        /// <summary>
        /// Same owner query as the parameterless GET, but for any ownerId given in the route
        /// instead of the caller; the id is set on the filter and is also passed as an argument.
        /// </summary>
        [HttpGet("owner/{ownerId}")]
        [ProducesResponseType(typeof(ResponsePagination<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> GetByOwnerAsync(string ownerId, [FromQuery] int? pageSize,
            [FromQuery] int? currentPage, [FromQuery] string filter = "{}")
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;
                var filterObject = JsonConvert.DeserializeObject<NotificationQueryModel>(filter);
                filterObject.ApplicationId = appId;
                filterObject.OwnerId = ownerId;
                filterObject.PageSize = pageSize ?? 20;
                filterObject.CurrentPage = currentPage ?? 1;
                var notifications = await _notificationService.GetByOwnerAsync(applicationId, ownerId, filterObject);
                return notifications;
            });

            return result;
        }

        /// <summary>
        /// Free filtering through a JSON string in the query; the POST variant below takes the same
        /// model from the request body.
        /// </summary>
        [HttpGet("filter")]
        [ProducesResponseType(typeof(ResponsePagination<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> FilterAsync([FromQuery] int? pageSize, [FromQuery] int? currentPage,
            [FromQuery] string filter = "{}")
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;
                var filterObject = JsonConvert.DeserializeObject<NotificationQueryModel>(filter);
                filterObject.ApplicationId = appId;
                filterObject.PageSize = pageSize ?? 20;
                filterObject.CurrentPage = currentPage ?? 1;
                var notifications = await _notificationService.GetAllSync(applicationId, filterObject);
                return notifications;
            });

            return result;
        }

        [HttpPost("filter")]
        [ProducesResponseType(typeof(ResponsePagination<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> PostFilterAsync([FromBody] NotificationQueryModel filter, [FromQuery] int? pageSize, [FromQuery] int? currentPage)
        {
            // The body model is changed in place for application and paging before it is passed to
            // the service.
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;
                filter.ApplicationId = appId;
                filter.PageSize = pageSize ?? 20;
                filter.CurrentPage = currentPage ?? 1;                
                var notifications = await _notificationService.GetAllSync(applicationId, filter);
                return notifications;
            });

            return result;
        }

        /// <summary>
        /// Creates one notification. The entity is saved first and the owner is signalled after, so
        /// a failing SaveAsync throws before any broadcast.
        /// </summary>
        [HttpPost]
        [ProducesResponseType(typeof(ResponseObject<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> SaveAsync([FromBody] NotificationRequestModel model)
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;

                // An empty ApplicationId in the body means the request's application is used; a
                // non-empty one is kept and is used for both the save and the broadcast.
                if (model.ApplicationId == Guid.Empty)
                {
                    model.ApplicationId = applicationId;
                }

                var notification = ConvertToNotification(model);

                var res = await _notificationService.SaveAsync(model.ApplicationId, notification);

                await _userNotificationBoastcaster.BoardcastNotificationChangedToSpecificUser(model.ApplicationId,
                    notification.OwnerId);

                return res;
            });

            return result;
        }

        /// <summary>
        /// Creates one notification per receiver listed in the model, saves them together, and
        /// signals each saved owner.
        /// </summary>
        [HttpPost("many-users")]
        [ProducesResponseType(typeof(ResponseList<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> SaveAsync([FromBody] NotificationsRequestModel model)
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;

                 if (model.ApplicationId == Guid.Empty)
                {
                    model.ApplicationId = applicationId;
                }
                var notifications = ConvertToNotifications(model);

                var res = await _notificationService.SaveAsync(model.ApplicationId, notifications);
                // One broadcast per saved item, not per distinct owner: three notifications for
                // the same user send three signals.
                foreach (var item in res)
                {
                   await _userNotificationBoastcaster.BoardcastNotificationChangedToSpecificUser(model.ApplicationId,
                    item.OwnerId); 
                }

                return res.ToList();
            });

            return result;
        }

        /// <summary>
        /// Only IsRead can be changed. When IsRead is null the entity is still saved unchanged and
        /// the owner is still signalled.
        /// </summary>
        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(ResponseObject<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> PatchUpdateAsync(string id, [FromBody] NotificationPatchUpdateRequestModel model)
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;

                if (model.ApplicationId == Guid.Empty)
                {
                    model.ApplicationId = applicationId;
                }

                // The lookup uses the request's application id rather than model.ApplicationId.
                var notification = await _notificationService.FindAsync(applicationId, id);
                if (notification == null)
                {
                    // An unknown id ends the action here, so nothing is saved or broadcast.
                    throw new NotFoundException("NotificationNotFound");
                }

                if (model.IsRead.HasValue)
                {
                    notification.IsRead = model.IsRead.Value;
                }

                var res = await _notificationService.SaveAsync(applicationId, notification);

                await _userNotificationBoastcaster.BoardcastNotificationChangedToSpecificUser(applicationId,
                    notification.OwnerId);

                return res;
            });

            return result;
        }

        /// <summary>
        /// Updates many notifications in one request. Each model names its own Id, and lookups use
        /// each model's ApplicationId, which falls back to the request's.
        /// </summary>
        [HttpPatch("many")]
        [ProducesResponseType(typeof(ResponseList<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> PatchUpdateManyAsync(string id, [FromBody] List<NotificationPatchUpdateRequestModel> models)
        {
            var result = await ExecuteFunction(async (u, appId) =>
            {
                var applicationId = appId ?? u.ApplicationId;

                var updatedNotifications = new List<NotificationEntity>();
                foreach (var model in models)
                {
                    if (model.ApplicationId == Guid.Empty)
                    {
                        model.ApplicationId = applicationId;
                    }

                    var notification = await _notificationService.FindAsync(model.ApplicationId, model.Id);
                    // Ids that are not found are skipped with no error; if none match, an empty
                    // list is saved.
                    if (notification != null)
                    {
                        if (model.IsRead.HasValue)
                        {
                            notification.IsRead = model.IsRead.Value;
                        }
                        updatedNotifications.Add(notification);
                    }
                }
                // All found entities are saved in one call under the request's application id.
                var res = await _notificationService.SaveAsync(applicationId, updatedNotifications);

                // Only the first saved notification's owner is signalled. For items owned by users
                // A and B, only A receives a broadcast.
                var firstNotification = res.FirstOrDefault();
                if (firstNotification != null)
                {
                    await _userNotificationBoastcaster.BoardcastNotificationChangedToSpecificUser(applicationId,
                        firstNotification.OwnerId);
                }

                return res;
            });

            return result;
        }

        /// <summary>
        /// CAP subscriber, hidden from routing by NonAction. It wraps the single entity in a list
        /// so it can use the batch SaveAsync overload. Unlike the HTTP save, it sends no broadcast.
        /// </summary>
        [NonAction]
        [CapSubscribe("send.notification.to.user.event")]
        public async Task ProcessSendNotification(CapBaseMessage<NotificationRequestModel> message)
        {
            var applicationId = message.ApplicationId;
            var model = message.Content;
            // The model's own application id wins; the message envelope's id fills it only when it
            // is empty. The save itself always uses the envelope's id.
            if (model.ApplicationId == Guid.Empty)
            {
                model.ApplicationId = applicationId;
            }
            var notification = ConvertToNotification(model);

            await _notificationService.SaveAsync(applicationId, new List<NotificationEntity> { notification });
        }

        /// <summary>
        /// CAP subscriber for one message that targets several receivers; it expands to one entity
        /// per receiver and saves them without broadcasting.
        /// </summary>
        [NonAction]
        [CapSubscribe("send.notification.to.list.of.users.event")]
        public async Task ProcessSendNotifications(CapBaseMessage<NotificationsRequestModel> message)
        {
            var applicationId = message.ApplicationId;
            var models = message.Content;
            if (models.ApplicationId == Guid.Empty)
            {
                models.ApplicationId = applicationId;
            }
            var notifications = ConvertToNotifications(models);

            await _notificationService.SaveAsync(applicationId, notifications);
        }

        /// <summary>
        /// Maps the request with AutoMapper, then rebuilds the metadata as an ExpandoObject and
        /// flattens its values into searchable text.
        /// </summary>
        private NotificationEntity ConvertToNotification(NotificationRequestModel model)
        {
            var entity = AutoMapperUtils.AutoMap<NotificationRequestModel, NotificationEntity>(model);
            if (model.MetadataContent != null)
            {
                // Each key/value is copied into an ExpandoObject through its dictionary view. A
                // key that appears twice makes Add throw.
                dynamic expando = model.MetadataContent.Aggregate(new ExpandoObject() as IDictionary<string, object>,
                    (a, p) =>
                    {
                        a.Add(p.Key, p.Value);
                        return a;
                    });

                entity.MetadataContent = expando;

                // Values are joined with single spaces, for example {title:"Due", body:"Report"}
                // gives "Due Report". Keys are not included.
                entity.SearchKeywords = string.Join(' ', model.MetadataContent.Select(d => d.Value));
            }

            return entity;
        }

        /// <summary>
        /// Turns one multi-receiver request into one entity per receiver; an empty Recievers list
        /// gives an empty result.
        /// </summary>
        private List<NotificationEntity> ConvertToNotifications(NotificationsRequestModel models)
        {
            var notifications = new List<NotificationEntity>();
            foreach (var reciever in models.Recievers)
            {
                // Mapping again for each receiver gives every entity its own instance instead of
                // sharing one.
                var entity = AutoMapperUtils.AutoMap<NotificationsRequestModel, NotificationEntity>(models);
                // The receiver value becomes OwnerId through ToString, which is the form the
                // broadcasts and owner queries use.
                entity.OwnerId = reciever.ToString();

                if (models.MetadataContent != null)
                {
                    // The expando is rebuilt for every receiver, so entities never share a single
                    // metadata object.
                    dynamic expando = models.MetadataContent.Aggregate(new ExpandoObject() as IDictionary<string, object>,
                        (a, p) =>
                        {
                            a.Add(p.Key, p.Value);
                            return a;
                        });

                    entity.MetadataContent = expando;
                    entity.SearchKeywords = string.Join(' ', models.MetadataContent.Select(d => d.Value));
                }

                notifications.Add(entity);
            }

            return notifications;
        }
    }
}
