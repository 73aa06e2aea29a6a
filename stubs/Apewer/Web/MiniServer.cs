// Stands in for the Apewer library: Apewer.Web.MiniServer and MiniProvider, over HttpListener.
using System;
using System.IO;
using System.Net;

namespace Apewer.Web
{

    /// <summary>HTTP 服务器；请求在后台线程中交给 Handler。</summary>
    public class MiniServer
    {

        HttpListener _listener;

        public Action<HttpListenerContext> Handler { get; set; }

        /// <summary>正在监听的端口；未监听时为 0。</summary>
        public int Port { get; private set; }

        /// <summary>在后台开始监听指定端口。</summary>
        public void Run(int port)
        {
            RuntimeUtility.InBackground(() =>
            {
                var listener = new HttpListener();
                try
                {
                    listener.Prefixes.Add($"http://*:{port}/");
                    listener.Start();
                }
                catch (Exception ex)
                {
                    Logger.Write("MiniServer", port, ex.Message);
                    return;
                }
                _listener = listener;
                Port = port;
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch { break; }
                    RuntimeUtility.InBackground(() => Handle(context));
                }
            });
        }

        void Handle(HttpListenerContext context)
        {
            try { Handler?.Invoke(context); }
            catch (Exception ex)
            {
                Logger.Write("MiniServer", context.Request.Url.AbsolutePath, ex.Message);
                context.Response.StatusCode = 500;
            }
            finally
            {
                try { context.Response.Close(); } catch { }
            }
        }

        public void Shutdown()
        {
            Port = 0;
            _listener?.Close();
            _listener = null;
        }

    }

    /// <summary>把一个 MiniServer 请求交给 ApiInvoker。</summary>
    public class MiniProvider
    {

        readonly HttpListenerContext _context;

        internal ApiRequest Request { get; }

        public MiniProvider(HttpListenerContext context)
        {
            _context = context;
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, System.Text.Encoding.UTF8)) body = reader.ReadToEnd();
            Request = new ApiRequest { Path = context.Request.Url.AbsolutePath, Query = context.Request.Url.Query, Body = body };
        }

        internal void Send(int status, string contentType, byte[] bytes, bool accessControl)
        {
            var response = _context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            if (accessControl) response.AddHeader("Access-Control-Allow-Origin", "*");
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

    }

}
