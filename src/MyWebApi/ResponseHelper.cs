/*
 * Serialises a response with the controller's JSON settings and writes the request/response pair
 * to the request log. It then returns the same JSON as the HTTP content.
 */
#nullable disable
using Microsoft.AspNetCore.Mvc;
using MyWebApi.Controllers;
using Newtonsoft.Json;

namespace MyWebApi
{
    public static class ResponseHelper
    {
        public static ContentResult OkResultAndLog(MyController controller, BaseRequest request, BaseResponse response)
        {
            string json = JsonConvert.SerializeObject(response, MyController.jsonSettings);
            // This path is logged as code 200 and as not coming from a catch block; the request is
            // serialised here with the same settings as the response.
            LogRequest(controller, request.Serialnum, request.endpoint, JsonConvert.SerializeObject(request, MyController.jsonSettings), json, 200, false);
            return controller.Content(json, "application/json");
        }

        public static void LogRequest(MyController controller, string serialnum, logEndpoint endpoint, string request, string response, int respCode, bool from_catch_block)
        {
            // A HomeController sharing this controller's pool and context is made only to read the
            // remote address through GetRemoteIp.
            var home = new HomeController(controller._DBServicePool) { ControllerContext = controller.ControllerContext };
            var serv = controller._DBServicePool.Acquire();
            try
            {
                serv.LogRequest(serialnum, endpoint, home.GetRemoteIp(), request, response, respCode, from_catch_block);
            }
            finally
            {
                // Release in finally returns the pooled object even when the log insert throws, so
                // a failed insert does not use up the pool.
                serv.Release();
            }
        }
    }
}
