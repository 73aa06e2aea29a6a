// Stands in for the Apewer library: Json, handing on to Newtonsoft.Json.
using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Apewer
{

    /// <summary>JSON 文本或对象；无法解析的文本得到空的实例，其布尔值为 false。</summary>
    public class Json
    {

        internal JToken Token { get; }

        internal Json(JToken token)
        {
            Token = token;
        }

        public static Json NewObject() => new Json(new JObject());

        public static Json From(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new Json(null);
            try
            {
                // 日期文本保持原样，不转换为 DateTime。
                using (var reader = new JsonTextReader(new System.IO.StringReader(text)) { DateParseHandling = DateParseHandling.None })
                    return new Json(JToken.ReadFrom(reader));
            }
            catch { return new Json(null); }
        }

        public static Json From(object entity) => From(entity, false, -1, true);

        /// <param name="lowerCase">属性名改为小写。</param>
        /// <param name="depth">-1 表示不限深度；此替代实现不截断更深的层级。</param>
        /// <param name="withNull">保留值为 null 的属性。</param>
        public static Json From(object entity, bool lowerCase, int depth, bool withNull)
        {
            if (entity == null) return new Json(null);
            var serializer = JsonSerializer.CreateDefault(new JsonSerializerSettings { NullValueHandling = withNull ? NullValueHandling.Include : NullValueHandling.Ignore });
            var token = JToken.FromObject(entity, serializer);
            return new Json(lowerCase ? Rename(token, name => name.ToLowerInvariant()) : token);
        }

        /// <summary>属性名首字母改为小写。</summary>
        public Json Camel() => new Json(Rename(Token, name => name.Length < 1 ? name : char.ToLowerInvariant(name[0]) + name.Substring(1)));

        static JToken Rename(JToken token, Func<string, string> rename)
        {
            if (token is JObject o) return new JObject(o.Properties().Select(p => new JProperty(rename(p.Name), Rename(p.Value, rename))));
            if (token is JArray a) return new JArray(a.Select(x => Rename(x, rename)));
            return token;
        }

        /// <summary>对象的属性文本；不是对象或没有该属性时为 null。</summary>
        public string this[string name]
        {
            get
            {
                var value = (Token as JObject)?[name];
                if (value == null || value.Type == JTokenType.Null) return null;
                return value is JValue v ? Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture) : value.ToString(Formatting.None);
            }
            set
            {
                if (Token is JObject o) o[name] = value;
            }
        }

        /// <summary>按属性名填充实例，名称不区分大小写；无法填充时返回 default。</summary>
        public T Object<T>() => Object<T>(true);

        /// <param name="ignoreCase">名称不区分大小写；Newtonsoft.Json 总是如此匹配。</param>
        public T Object<T>(bool ignoreCase)
        {
            if (Token == null || Token.Type == JTokenType.Null) return default(T);
            try { return Token.ToObject<T>(); }
            catch { return default(T); }
        }

        public override string ToString() => ToString(false);

        public string ToString(bool indented) => Token == null ? "" : Token.ToString(indented ? Formatting.Indented : Formatting.None);

        public static implicit operator bool(Json json) => json != null && json.Token != null && json.Token.Type != JTokenType.Null;

    }

}
