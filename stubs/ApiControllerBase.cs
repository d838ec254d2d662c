// Stand-in for the maker's GALREVAN.Framework: runs a controller's function for the signed-in actor and wraps its result.
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Exceptions;
using GALREVAN.Framework.Common.Responses;

namespace GALREVAN.Framework.ApiUtils.Controllers
{
    public abstract class ApiControllerBase : ControllerBase
    {
        private readonly IHttpRequestHelper _httpRequestHelper;
        private readonly ILogger _logger;

        protected ApiControllerBase(IHttpRequestHelper httpRequestHelper, ILogger logger)
        {
            _httpRequestHelper = httpRequestHelper;
            _logger = logger;
        }

        protected ApiControllerBase(ILogger logger) : this(null, logger)
        {
        }

        protected async Task<IActionResult> ExecuteFunction<T>(Func<Actor, Guid?, Task<T>> function)
        {
            var helper = _httpRequestHelper ?? HttpContext.RequestServices.GetRequiredService<IHttpRequestHelper>();
            var actor = helper.GetActor(HttpContext);
            if (actor == null)
            {
                return Unauthorized();
            }

            try
            {
                var result = await function(actor, helper.GetApplicationId(HttpContext));
                var isResponse = result != null && result.GetType().Namespace == typeof(ResponseObject<>).Namespace;
                return Ok(isResponse ? result : new ResponseObject<T> { Data = result });
            }
            catch (NotFoundException e)
            {
                return NotFound(new ResponseObject<T> { Message = e.Message });
            }
            catch (Exception e)
            {
                _logger.LogError(e, "{Message}", e.Message);
                return StatusCode(500, new ResponseObject<T> { Message = e.Message });
            }
        }
    }
}
