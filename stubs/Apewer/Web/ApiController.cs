// Stands in for the Apewer library: Apewer.Web.ApiController with its request and response.
using System;
using System.Net;

namespace Apewer.Web
{

    public abstract class ApiController
    {

        public ApiRequest Request { get; internal set; }

        public ApiResponse Response { get; internal set; }

        /// <summary>处理没有 API 方法对应的请求。</summary>
        internal protected virtual void Default()
        {
            Response.Status = 404;
        }

    }

    public class ApiRequest
    {

        internal string Path { get; set; }
        internal string Query { get; set; }
        internal string Body { get; set; }

        /// <summary>请求正文作为 JSON。</summary>
        public Json Data => Json.From(Body);

        /// <summary>依次从查询字符串和 JSON 正文的顶层属性中取参数。</summary>
        public string Parameter(string name)
        {
            var value = Field(Query, name);
            if (value != null) return value;
            var data = Data;
            return data ? data[name] : null;
        }

        static string Field(string query, string name)
        {
            foreach (var pair in (query ?? "").TrimStart('?').Split('&'))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                if (WebUtility.UrlDecode(kv[0]) == name) return kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "";
            }
            return null;
        }

    }

    public class ApiResponse
    {

        public Json Data { get; set; }

        internal int Status { get; set; } = 200;
        internal string ContentType { get; set; }
        internal byte[] Binary { get; set; }

    }

}
