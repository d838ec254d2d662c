/*
 * Exposes HTTP endpoints for notifications: creating them for one or many users, recording and
 * reading when a user last saw them, changing their read flag, and deleting them by query. Each
 * action hands its work to the base class's ExecuteFunction as a lambda, which receives the
 * calling actor and an optional application id. When that id is null, the actor's own
 * ApplicationId is used instead. Request models are turned into entities by the model factory, and
 * INotificationService then persists, finds or deletes them. No state is shared between requests
 * except the injected services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Controllers;
using GALREVAN.Framework.Common.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.NotificationService.Apis.SignalRHubs;
using GALREVAN.NotificationService.Business;
using GALREVAN.NotificationService.Business.ModelFactories;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Apis.Controllers
{
    [ApiController]
    [ApiVersion("1.0")]
    [Route("v{api-version:apiVersion}/notifications", Order = 1)]
    [Route("api/v{api-version:apiVersion}/notifications")]
    public class NotificationController : ApiControllerBase
    {
        private readonly INotificationModelFactory _notificationModelFactory;
        private readonly INotificationService _notificationService;
        private readonly IUserNotificationBoastcaster _userNotificationBroadcaster;

        public NotificationController(INotificationService notificationService,
            INotificationModelFactory notificationModelFactory,
            IUserNotificationBoastcaster userNotificationBroadcaster,
            IHttpRequestHelper httpRequestHelper,
            ILogger<NotificationController> logger) : base(httpRequestHelper, logger)
        {
            _notificationService = notificationService;
            _userNotificationBroadcaster = userNotificationBroadcaster;
            _notificationModelFactory = notificationModelFactory;
        }

        [HttpPost]
        [ProducesResponseType(typeof(ResponseObject<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> SaveAsync([FromBody] NotificationRequestModel model)
        {
            // ExecuteFunction supplies the actor and the optional appId. The lambda's return value
            // becomes the action's result, declared above as ResponseObject<NotificationEntity>.
            var ret = await ExecuteFunction<NotificationEntity>(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                // The resolved id is filled in only when the body left ApplicationId at its
                // default. An explicit value in the body is kept, and the save below uses
                // model.ApplicationId rather than applicationId.
                if (model.ApplicationId == default)
                {
                    model.ApplicationId = applicationId;
                }

                var entity = _notificationModelFactory.ConvertToNotificationEntity(model, actor);
                var ret = await _notificationService.SaveAsync(model.ApplicationId, entity);
                return ret;
            });
            return ret;
        }

        [HttpPut("make-as-seen")]
        [ProducesResponseType(typeof(ResponseList<NotificationUserLastSeenEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> MakeAsSeenAsync()
        {
            var ret = await ExecuteFunction<IEnumerable<NotificationUserLastSeenEntity>>(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                // Builds a one-element list stamped with the current UTC time. The entity stores
                // the application id as a string, while the service call receives the unconverted
                // value.
                var entity = new List<NotificationUserLastSeenEntity>
                    {new() {ApplicationId = applicationId.ToString(), UserId = actor.UserId, LastSeenAt = DateTime.UtcNow}};
                var ret = await _notificationService.SaveNotificationUserLastSeenAsync(applicationId, entity);
                return ret;
            });
            return ret;
        }

        [HttpGet("last-seen")]
        [ProducesResponseType(typeof(ResponseObject<NotificationUserLastSeenEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> FindLastSeenAsync()
        {
            var ret = await ExecuteFunction<NotificationUserLastSeenEntity>(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                // The service result is returned as is. Unlike PatchUpdateAsync, there is no null
                // check here.
                var ret = await _notificationService.FindLastSeenByUserAsync(applicationId, actor.UserId);
                return ret;
            });
            return ret;
        }

        [HttpPost("many-users")]
        [ProducesResponseType(typeof(ResponseList<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> SaveAsync([FromBody] NotificationsRequestModel model)
        {
            // No type argument is given, so the generic type is inferred from the lambda's return
            // type, List<NotificationEntity>.
            var ret = await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                if (model.ApplicationId == default)
                {
                    model.ApplicationId = applicationId;
                }

                var entities = _notificationModelFactory.ConvertToNotificationEntities(model, actor);
                var ret = await _notificationService.SaveAsync(model.ApplicationId, entities);
                // ToList evaluates the sequence returned by the service before it leaves the
                // lambda.
                return ret.ToList();
            });
            return ret;
        }

        [HttpPatch("{id}")]
        [ProducesResponseType(typeof(ResponseObject<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> PatchUpdateAsync(string id, [FromBody] NotificationPatchUpdateRequestModel model)
        {
            var ret = await ExecuteFunction<NotificationEntity>(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                if (model.ApplicationId == default)
                {
                    model.ApplicationId = applicationId;
                }

                // The lookup and the later save both use the resolved applicationId.
                var notification = await _notificationService.FindAsync(applicationId, id);
                if (notification is null)
                {
                    // An unknown id stops the request with a NotFoundException carrying the key
                    // "NotificationNotFound". Nothing is saved in that case.
                    throw new NotFoundException("NotificationNotFound");
                }

                // IsRead is the only field applied. When it is null, the flag is left unchanged,
                // yet the notification is still saved.
                if (model.IsRead.HasValue)
                {
                    notification.IsRead = model.IsRead.Value;
                }

                var ret = await _notificationService.SaveAsync(applicationId, notification);
                return ret;
            });
            return ret;
        }

        [HttpPatch("many")]
        [ProducesResponseType(typeof(ResponseList<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> PatchUpdateManyAsync(string id, [FromBody] List<NotificationPatchUpdateRequestModel> models)
        {
            var ret = await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;

                var updatedNotifications = new List<NotificationEntity>();

                foreach (var model in models)
                {
                    // Each item gets its own ApplicationId default, and that per-item value is
                    // used for its lookup.
                    if (model.ApplicationId == default)
                    {
                        model.ApplicationId = applicationId;
                    }

                    var notification = await _notificationService.FindAsync(model.ApplicationId, model.Id);
                    if (notification is null)
                    {
                        // Unknown ids are skipped instead of failing the batch. For example, three
                        // models with one unknown Id give two entities saved and returned.
                        continue;
                    }

                    if (model.IsRead.HasValue)
                    {
                        notification.IsRead = model.IsRead.Value;
                    }

                    updatedNotifications.Add(notification);
                }

                // All found notifications are saved in one batch call under the resolved
                // applicationId. If models is empty or no id was found, the list passed is empty.
                var ret = await _notificationService.SaveAsync(applicationId, updatedNotifications);
                return ret;
            });
            return ret;
        }


        /// <summary>
        /// Deletion uses POST so that the NotificationQueryModel filter can travel in the request
        /// body.
        /// </summary>
        [HttpPost("delete-many")]
        [ProducesResponseType(typeof(ResponseList<NotificationEntity>), StatusCodes.Status200OK)]
        public async Task<IActionResult> DeleteManyAsync([FromBody] NotificationQueryModel deleteModel)
        {
            var ret = await ExecuteFunction(async (actor, appId) =>
            {
                var applicationId = appId ?? actor.ApplicationId;
                // The query model goes to the service unchanged. Whatever the service returns is
                // the response, declared as ResponseList<NotificationEntity>.
                var ret = await _notificationService.DeleteManyAsync(applicationId, deleteModel);
                return ret;
            });
            return ret;
        }
    }
}
