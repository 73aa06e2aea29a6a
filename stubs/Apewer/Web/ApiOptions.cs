// Stands in for the Apewer library: Apewer.Web.ApiOptions, written from BraviRio's use.
using System;

namespace Apewer.Web
{

    public class ApiOptions
    {

        /// <summary>缩进输出的 JSON。</summary>
        public bool JsonIndent { get; set; }

        /// <summary>输出 Access-Control-Allow-Origin 头。</summary>
        public bool WithAccessControl { get; set; }

        /// <summary>在响应中附带服务器时间。</summary>
        public bool WithClock { get; set; }

        /// <summary>在响应中附带处理耗时（毫秒）。</summary>
        public bool WithDuration { get; set; }

        /// <summary>API 方法返回 Json 时调用。</summary>
        public Action<ApiController, Json> JsonRenderer { get; set; }

        /// <summary>API 方法返回其它对象时调用。</summary>
        public Action<ApiController, object> DefaultRenderer { get; set; }

        internal Type Default { get; private set; }

        /// <summary>没有 API 类对应的路径交给此控制器。</summary>
        public void SetDefault<T>() where T : ApiController, new()
        {
            Default = typeof(T);
        }

    }

}
