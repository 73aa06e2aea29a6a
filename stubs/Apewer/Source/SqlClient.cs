// Stands in for the Apewer library: Apewer.Source.SqlClient, which talks to SQL Server. Here it hands on to
// MySqlConnector against MariaDB, where each SQL Server database is a MariaDB database of the same name.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Apewer.Source
{

    /// <summary>
    /// Every statement runs on a MariaDB connection through MySqlConnector, whereas the public
    /// Apewer class talks to SQL Server. Quoting, type conversions and error texts therefore follow
    /// MariaDB.
    /// </summary>
    public class SqlClient : IDisposable
    {

        readonly string _address;
        readonly string _store;
        readonly string _user;
        readonly string _password;
        MySqlConnection _connection;

        public SqlClient(string address, string store, string user, string password)
        {
            _address = address;
            _store = store;
            _user = user;
            _password = password;
        }

        /// <summary>连接数据库；成功时返回空文本，失败时返回错误信息。</summary>
        public string Connect()
        {
            if (_connection != null) return "";
            try
            {
                // utf8mb4 is a MariaDB character set. The public class instead connects to SQL
                // Server.
                var builder = new MySqlConnectionStringBuilder { Server = _address, Database = _store, UserID = _user, Password = _password, CharacterSet = "utf8mb4" };
                var connection = new MySqlConnection(builder.ConnectionString);
                connection.Open();
                _connection = connection;
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>切换当前数据库；成功时返回空文本，失败时返回错误信息。</summary>
        public string Change(string store)
        {
            try
            {
                _connection.ChangeDatabase(store);
                return "";
            }
            catch (Exception ex) { return ex.Message; }
        }

        /// <summary>执行查询；失败时结果的 Success 为 false。</summary>
        public SqlResult Query(string sql, object parameters = null) => Run(sql, parameters, true);

        /// <summary>执行查询并按列名填充记录；失败时抛出异常。</summary>
        public T[] Query<T>(string sql, object parameters = null) where T : new()
        {
            using (var result = Query(sql, parameters))
            {
                if (!result.Success) throw new Exception(result.Message);
                return result.Fill<T>();
            }
        }

        /// <summary>第一行第一列的文本，没有行时为空文本；失败时抛出异常。</summary>
        public string Cell(string sql, object parameters = null)
        {
            using (var result = Query(sql, parameters))
            {
                if (!result.Success) throw new Exception(result.Message);
                return result.Rows > 0 ? result.Text(0, 0) : "";
            }
        }

        public SqlResult Execute(string sql, IDataParameter[] parameters = null) => Run(sql, parameters, false);

        /// <summary>以参数插入记录中标记了 ColumnAttribute 的属性；成功时返回空文本，失败时返回错误信息。</summary>
        /// <param name="ignoreNull">不插入值为 null 的属性。</param>
        public string Insert(object record, string table, bool ignoreNull)
        {
            if (record == null) return "record is null";
            var values = record.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(x => x.GetCustomAttributes(typeof(ColumnAttribute), false).Length > 0)
                .Select(x => new MySqlParameter("@" + x.Name, x.GetValue(record, null) ?? DBNull.Value))
                .Where(x => !ignoreNull || x.Value != DBNull.Value).ToArray();
            var columns = string.Join(", ", values.Select(x => "`" + x.ParameterName.Substring(1) + "`"));
            // Backtick quoting is MariaDB syntax. The SQL Server client of the public library does
            // not use it.
            var sql = $"insert into `{table}` ({columns}) values ({string.Join(", ", values.Select(x => x.ParameterName))})";
            using (var result = Execute(sql, values))
                return result.Success ? "" : result.Message;
        }

        /// <summary>把给定 SQL 中的 T-SQL 写法改为 MariaDB 的写法：三段名 db.dbo.table 和 select top N。</summary>
        internal static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\b(\w+)\.dbo\.(\w+)", "$1.$2", RegexOptions.IgnoreCase);
            var top = Regex.Match(sql, @"^\s*select\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
            if (top.Success) sql = "select " + sql.Substring(top.Length) + " limit " + top.Groups[1].Value;
            return sql;
        }

        SqlResult Run(string sql, object parameters, bool read)
        {
            var result = new SqlResult();
            try
            {
                using (var command = _connection.CreateCommand())
                {
                    command.CommandText = Translate(sql);
                    foreach (var parameter in Parameters(parameters)) command.Parameters.Add(parameter);
                    if (read)
                    {
                        using (var reader = command.ExecuteReader())
                        {
                            result.Columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                result.Values.Add(row);
                            }
                        }
                    }
                    else command.ExecuteNonQuery();
                }
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Message = ex.Message;
            }
            return result;
        }

        /// <summary>匿名对象的每个属性为一个 @参数；IDataParameter 数组沿用其名称和值。</summary>
        static IEnumerable<MySqlParameter> Parameters(object parameters)
        {
            if (parameters == null) yield break;
            if (parameters is IEnumerable<IDataParameter> list)
            {
                foreach (var p in list) yield return new MySqlParameter(p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName, p.Value ?? DBNull.Value);
                yield break;
            }
            foreach (var property in parameters.GetType().GetProperties())
                yield return new MySqlParameter("@" + property.Name, property.GetValue(parameters, null) ?? DBNull.Value);
        }

        public void Dispose()
        {
            _connection?.Dispose();
            _connection = null;
        }

    }

    /// <summary>查询或执行的结果。</summary>
    public class SqlResult : IDisposable
    {

        internal string[] Columns { get; set; } = new string[0];
        internal List<object[]> Values { get; } = new List<object[]>();

        public bool Success { get; internal set; }

        public string Message { get; internal set; } = "";

        public int Rows => Values.Count;

        public string Text(int row, string column) => Text(row, Array.FindIndex(Columns, x => string.Equals(x, column, StringComparison.OrdinalIgnoreCase)));

        internal string Text(int row, int column)
        {
            if (row < 0 || row >= Rows || column < 0 || column >= Columns.Length) return "";
            return Convert(Values[row][column]);
        }

        static string Convert(object value)
        {
            if (value == null || value is DBNull) return "";
            if (value is DateTime time) return time.Lucid();
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>按列名（不区分大小写）填充记录的可写属性；null 值保持属性的默认值。</summary>
        public T[] Fill<T>() where T : new()
        {
            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.CanWrite).ToArray();
            return Values.Select(row =>
            {
                var record = new T();
                for (var i = 0; i < Columns.Length; i++)
                {
                    var property = properties.FirstOrDefault(x => string.Equals(x.Name, Columns[i], StringComparison.OrdinalIgnoreCase));
                    var value = row[i];
                    if (property == null || value == null || value is DBNull) continue;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(record, type == typeof(string) ? Convert(value) : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture), null);
                }
                return record;
            }).ToArray();
        }

        public void Dispose()
        {
            Values.Clear();
        }

    }

}
