// Stands in for the Apewer library: Apewer.Web.ApiInvoker, routing /{api}/{method} to the [Api] classes.
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Apewer.Web
{

    public class ApiInvoker
    {

        public ApiOptions Options { get; set; } = new ApiOptions();

        /// <summary>调用 /{api}/{method} 对应的公开方法（不区分大小写），以 JSON 回复；其它路径交给默认控制器。</summary>
        public void Invoke(MiniProvider provider)
        {
            var watch = Stopwatch.StartNew();
            var request = provider.Request;
            var response = new ApiResponse();
            var segments = request.Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var method = segments.Length == 2 ? FindMethod(segments[0], segments[1]) : null;
            if (method == null)
            {
                if (Options.Default == null) response.Status = 404;
                else Create(Options.Default, request, response).Default();
                provider.Send(response.Status, response.ContentType ?? "text/plain; charset=utf-8", response.Binary ?? Encoding.UTF8.GetBytes(((System.Net.HttpStatusCode)response.Status).ToString()), Options.WithAccessControl);
                return;
            }

            var reply = new JObject();
            try
            {
                var controller = Create(method.DeclaringType, request, response);
                var result = method.Invoke(controller, null);
                if (result is Json json)
                {
                    if (Options.JsonRenderer != null) Options.JsonRenderer(controller, json);
                    else response.Data = json;
                }
                else if (result != null)
                {
                    if (Options.DefaultRenderer != null) Options.DefaultRenderer(controller, result);
                    else response.Data = Json.From(result);
                }
                reply["status"] = "ok";
                reply["message"] = "";
            }
            catch (Exception ex)
            {
                var error = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                Logger.Write("ApiInvoker", request.Path, error.GetType().Name, error.Message);
                reply["status"] = "error";
                // ArgumentException 的消息附带参数名，只取第一行。
                reply["message"] = error is ArgumentException ? error.Message.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0] : error.Message;
            }
            if (Options.WithClock) reply["clock"] = DateTime.Now.Lucid();
            if (Options.WithDuration) reply["duration"] = watch.ElapsedMilliseconds;
            if (response.Data) reply["data"] = response.Data.Token;
            var text = reply.ToString(Options.JsonIndent ? Formatting.Indented : Formatting.None);
            provider.Send(200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(text), Options.WithAccessControl);
        }

        static ApiController Create(Type type, ApiRequest request, ApiResponse response)
        {
            var controller = (ApiController)Activator.CreateInstance(type);
            controller.Request = request;
            controller.Response = response;
            return controller;
        }

        static MethodInfo FindMethod(string api, string name)
        {
            foreach (var type in RuntimeUtility.LoadedTypes())
            {
                if (!typeof(ApiController).IsAssignableFrom(type) || type.IsAbstract) continue;
                var attribute = type.GetCustomAttributes(typeof(ApiAttribute), false).FirstOrDefault() as ApiAttribute;
                if (attribute == null || !string.Equals(attribute.Name, api, StringComparison.OrdinalIgnoreCase)) continue;
                return type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) && x.GetParameters().Length == 0);
            }
            return null;
        }

    }

}
