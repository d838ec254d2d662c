/*
 * Builds NotificationEntity objects from request models by property mapping. It then copies the
 * string metadata into a dynamic object and into a space-joined keyword string used for search.
 */
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Common;
using GALREVAN.NotificationService.Entities;
using GALREVAN.NotificationService.Models;

namespace GALREVAN.NotificationService.Business.ModelFactories
{
    public class NotificationModelFactory : INotificationModelFactory
    {
        public NotificationEntity ConvertToNotificationEntity(NotificationRequestModel model, Actor actor)
        {
            var entity = AutoMapperUtils.AutoMap<NotificationRequestModel, NotificationEntity>(model);
            return SetMetadata(entity, model.MetadataContent);
        }

        public IEnumerable<NotificationEntity> ConvertToNotificationEntities(NotificationsRequestModel model, Actor actor)
        {
            // Each receiver gets its own mapped entity, with OwnerId set to the receiver's Guid
            // text. ToList creates the entities once, so enumerating the result again returns the
            // same objects. A null Recievers list makes Select throw.
            return model.Recievers.Select(reciever =>
            {
                var entity = AutoMapperUtils.AutoMap<NotificationsRequestModel, NotificationEntity>(model);
                entity.OwnerId = reciever.ToString();
                return SetMetadata(entity, model.MetadataContent);
            }).ToList();
        }

        private static NotificationEntity SetMetadata(NotificationEntity entity, Dictionary<string, string> metadataContent)
        {
            if (metadataContent != null)
            {
                IDictionary<string, object> expando = new ExpandoObject();
                foreach (var (key, value) in metadataContent)
                {
                    expando.Add(key, value);
                }

                entity.MetadataContent = expando;
                // Example: {title: Hello, body: World} gives "Hello World". With null metadata,
                // both fields keep whatever the mapping gave them.
                entity.SearchKeywords = string.Join(' ', metadataContent.Values);
            }

            return entity;
        }
    }
}
