/*
 * Hosts the local HTTP server that serves the API controller and static pages. Run starts at most
 * one MiniServer on Config.WebPort. Run(port) configures camel-cased JSON rendering with
 * StaticController as the fallback. It then polls for up to ten 100 ms intervals, about one
 * second, until a port is reported. The bound port is written back into Config.WebPort so every
 * URL built elsewhere follows it; if none is reported it throws.
 */
using System;
using Apewer;
using Apewer.Web;
using Local = BraviRio.Local;

namespace MesIV.Tray
{
    static class WebServer
    {

        private static MiniServer _mini;

        public static void Run()
        {
            // Repeated calls reuse the running server instead of binding again.
            if (_mini == null)
            {
                _mini = Run(Local.Config.WebPort);
            }
        }

        public static void Shutdown()
        {
            if (_mini != null)
            {
                _mini.Shutdown();
                _mini = null;
            }
        }

        public static MiniServer Run(int port)
        {
            var options = new ApiOptions();
            options.JsonIndent = true;
            options.WithAccessControl = true;
            options.WithClock = true;
            options.WithDuration = true;
            options.JsonRenderer = (context, json) => context.Response.Data = json.Camel();
            options.DefaultRenderer = (context, obj) => context.Response.Data = Json.From(obj).Camel();
            options.SetDefault<StaticController>();

            // 初始化。
            var invoker = new ApiInvoker();
            invoker.Options = options;

            // 初始化并配置 Mini Web 服务器并启动。
            var mini = new MiniServer();
            mini.Handler = context => invoker.Invoke(new MiniProvider(context));
            mini.Run(port);
            // If mini.Port stays 0 through all ten checks, startup is treated as failed and an
            // exception is thrown.
            for (var i = 0; i < 10; i++)
            {
                RuntimeUtility.Sleep(100);
                if (mini.Port > 0)
                {
                    Local.Config.WebPort = mini.Port;
                    Logger.Write($"Web {mini.Port}", "Mini Web 服务器已启动。");
                    return mini;
                }
            }
            var message = Local.Lang.T("无法启动 Mini Web 服务器。");
            Logger.Write($"Web {mini.Port}", message);
            throw new Exception(message);
        }
    }

}
