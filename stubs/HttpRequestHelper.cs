// Stand-in for the maker's GALREVAN.Framework sign-in: the actor is read from the X-User-Id and X-Application-Id headers.
using System;
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Common;

namespace GALREVAN.Framework.ApiUtils.Utils
{
    public interface IHttpRequestHelper
    {
        Actor GetActor(HttpContext context);
        Guid? GetApplicationId(HttpContext context);
    }

    public class HttpRequestHelper : IHttpRequestHelper
    {
        public Actor GetActor(HttpContext context)
        {
            if (!Guid.TryParse(context.Request.Headers["X-User-Id"], out var userId))
            {
                return null;
            }

            return new Actor { UserId = userId, ApplicationId = GetApplicationId(context) ?? Guid.Empty };
        }

        public Guid? GetApplicationId(HttpContext context)
        {
            return Guid.TryParse(context.Request.Headers["X-Application-Id"], out var applicationId) ? applicationId : null;
        }
    }
}
