// Stands in for the Apewer library: the extension methods BraviRio calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Apewer
{

    public static class Extensions
    {

        public static bool IsEmpty(this string text) => string.IsNullOrEmpty(text);

        public static bool NotEmpty(this string text) => !string.IsNullOrEmpty(text);

        public static bool IsNull(this string text) => text == null;

        public static string Lower(this string text) => text == null ? "" : text.ToLowerInvariant();

        public static byte[] Bytes(this string text) => text == null ? new byte[0] : Encoding.UTF8.GetBytes(text);

        /// <summary>解码 Base64 文本；不是 Base64 时返回空数组。</summary>
        public static byte[] Base64(this string text)
        {
            try { return Convert.FromBase64String(text ?? ""); }
            catch { return new byte[0]; }
        }

        public static string Base64(this byte[] bytes) => bytes == null ? "" : Convert.ToBase64String(bytes);

        /// <summary>按编码转为文本，默认 UTF-8，并去除 BOM。</summary>
        public static string Text(this byte[] bytes, Encoding encoding = null)
        {
            if (bytes == null) return "";
            return (encoding ?? Encoding.UTF8).GetString(bytes).TrimStart('\uFEFF');
        }

        /// <summary>解析时间；无法解析时返回 null。</summary>
        public static Class<System.DateTime> DateTime(this string text)
        {
            System.DateTime value;
            return System.DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? new Class<System.DateTime>(value) : null;
        }

        public static int Int32(this string text)
        {
            int value;
            return int.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static decimal Decimal(this string text)
        {
            decimal value;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static bool Boolean(this string text)
        {
            bool value;
            return bool.TryParse(text?.Trim(), out value) && value;
        }

        /// <summary>yyyy-MM-dd HH:mm:ss.fff</summary>
        public static string Lucid(this System.DateTime time) => time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        public static bool IsEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();

        /// <summary>第一项；没有时返回指定的默认值。</summary>
        public static T First<T>(this T[] items, T defaultValue) => items != null && items.Length > 0 ? items[0] : defaultValue;

    }

}
