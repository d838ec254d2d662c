/*
 * Turns API request models into notification entities: one entity for a single-owner request, and
 * one per receiver for a many-user request.
 */
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Business.ModelFactories
{
    public interface INotificationModelFactory
    {
        NotificationEntity ConvertToNotificationEntity(NotificationRequestModel model, Actor actor);
        IEnumerable<NotificationEntity> ConvertToNotificationEntities(NotificationsRequestModel model, Actor actor);
    }
}
