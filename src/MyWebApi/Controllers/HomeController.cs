/*
 * Serves the Error route and helpers that log failed requests to the database. Action methods
 * store their request object in HttpContext.Items["_request"]. Error reads it back along with the
 * exception from IExceptionHandlerFeature. With both present it logs through a pooled IDBService
 * and returns 500; otherwise it returns 500 with a payload and no database log.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc;
using MyWebApi.IServices;
using Newtonsoft.Json;

namespace MyWebApi.Controllers
{
    public class HomeController : ControllerBase
    {
        public readonly IServicePool<IDBService> _DBServicePool;
        public HomeController(IServicePool<IDBService> DBServicePool)
        {
            this._DBServicePool = DBServicePool;
        }
        private static readonly JsonSerializerSettings jsonSettings = new()
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        };

        public string GetRemoteIp()
        {
            var remoteIp = HttpContext.Connection.RemoteIpAddress?.ToString();
            // Check if the request came through a proxy
            if (HttpContext.Request.Headers.TryGetValue("X-Forwarded-For", out var forwardedFor))
            {
                // Takes the first header value; a single value holding a comma-separated chain is
                // kept whole.
                var ip = forwardedFor.FirstOrDefault();
                if (!string.IsNullOrEmpty(ip))
                {
                    remoteIp = ip;
                }
            }
            return remoteIp ?? "unknown";
        }
        public void LogRequestError(BaseRequest request, int respCode, object Error)
        {
            // The finally returns the service to the pool even if serialization or LogRequest
            // throws.
            var serv = _DBServicePool.Acquire();
            try
            {
                // Request and error are serialized with null members omitted and no indentation,
                // using jsonSettings.
                serv.LogRequest(request.Serialnum, request.endpoint, GetRemoteIp(), JsonConvert.SerializeObject(request, jsonSettings), JsonConvert.SerializeObject(Error, jsonSettings), respCode, true);
            }
            finally
            {
                serv.Release();
            }
        }



        public ObjectResult Result500AndLog(BaseRequest request, object Error)
        {
            LogRequestError(request, 500, Error);
            return new ObjectResult(Error) { StatusCode = 500 };

        }



        [Route("Error")]
        public IActionResult Error()
        {
            HttpContext.Items.TryGetValue("_request", out var reqObj);
            var request = reqObj as BaseRequest;
            // When the feature is absent, there is no exception to report and the generic message
            // is returned.
            var exceptionHandler = HttpContext.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerFeature>();
            if (exceptionHandler != null)
            {
                var exception = exceptionHandler.Error;
                var errorPayload = new
                {
                    Error = exception.GetType().Name,
                    Message = exception.Message
                };
                // Logging needs the request's Serialnum and endpoint, so without a stored request
                // the 500 is returned unlogged.
                if (request != null)
                {
                    return Result500AndLog(request, errorPayload);
                }
                return StatusCode(500, errorPayload);
            }
            var defaultErrorPayload = new { Message = "An unknown error occurred." };
            return StatusCode(500, defaultErrorPayload);
        }

    }
}
