/*
 * Gives a workstation program access to the MES SQL Server databases. It checks user logins, reads
 * the workstation's settings and EL grade mappings, looks up IV, assembly, packing and visit data
 * by serial number, and stores EL records. Every database call goes through UseDBServer or UseDB,
 * which open a new connection, switch to the named store, run a callback and dispose the
 * connection afterwards. Login calls take the server address from the ConfigFile passed to Init,
 * while level-2 calls take it from the Instance passed to the constructor. Workstation settings
 * and grade mappings are cached for 30 seconds, and SaveEL writes LAST_RUN_TIME back to the table
 * and to the cached settings.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using Apewer;
using Apewer.Source;

namespace BraviRio.Local
{
    /// <summary>
    /// Implements IServer for one workstation; one object holds the login state and both caches.
    /// </summary>
    public sealed class L8DB : IServer
    {

        /// <summary>
        /// Set only by Init; its server address is used by UseAuth.
        /// </summary>
        ConfigFile _config;
        /// <summary>
        /// Set only by the constructor that takes an Instance; every level-2 query takes its
        /// database address and WksId from here.
        /// </summary>
        Instance _instance;
        /// <summary>
        /// These three are filled only by a successful Login; _password holds the uppercase hex
        /// SHA-256 hash, not the typed text.
        /// </summary>
        string _username;
        string _password;
        string _nickname;
        /// <summary>
        /// Cached result of GetWorkstationConfig; it is cleared and reloaded together with
        /// _wks_last.
        /// </summary>
        Model.WorkstationConfig _wks_config;
        List<Model.ELGradeMappingConfig> _elgrade_mapping_config;
        Class<DateTime> _wks_last;      // WorkstationConfig 上次加载时间
        Class<DateTime> _elgrade_mapping_last; // elgrade_config 上次加载时间


        // 使用数据库连接。
        void UseAuth(Action<SqlClient> callback)
        {
            // The callback result is dropped and null is returned to fit the generic helper. With
            // a null callback the connection is still opened and the store is still selected, and
            // Init relies on that check.
            UseDBServer<object>("mes_auth", delegate (SqlClient source)
            {
                if (callback != null) callback(source);
                return null;
            });
        }
        /// <summary>
        /// Same pattern as UseAuth, but against the instance database and the mes_level2_iface
        /// store.
        /// </summary>
        void UseLevel2(Action<SqlClient> callback)
        {
            UseDB<object>("mes_level2_iface", delegate (SqlClient source)
            {
                if (callback != null) callback(source);
                return null;
            });
        }
        /// <summary>
        /// Generic form of UseLevel2 that passes the callback's result back to the caller.
        /// </summary>
        T UseLevel2<T>(Func<SqlClient, T> callback)
        {
            return UseDB("mes_level2_iface", callback);
        }

        /// <summary>
        /// Opens a connection to the server from _config with the fixed account mes and the initial
        /// database mes_main, then switches to the requested store. Connect and Change return an
        /// empty message on success, and any non-empty text is raised as an exception. The using
        /// block disposes the connection even when the callback throws.
        /// </summary>
        T UseDBServer<T>(string store, Func<SqlClient, T> callback)
        {

            if (_config.Server == null) throw new Exception(Lang.T("未加载服务器配置信息"));
            if (_config.Server.DataBase.IsEmpty()) throw new Exception(Lang.T("未配置服务器地址。"));

            // The account password is stored Base64-encoded and is decoded to text before
            // connecting.
            string encode = @"<db-password-base64>";
            encode = encode.Base64().Text(null);

            using (SqlClient db = new SqlClient(_config.Server.DataBase, "mes_main", "mes", encode))
            {

                // 连接。
                string mesg = db.Connect();
                if (mesg.NotEmpty()) throw new Exception(Lang.T("无法连接服务器数据库：{0}", mesg));

                // 选择 Store。
                string mesg1 = db.Change(store);
                if (mesg1.NotEmpty()) throw new Exception(Lang.T("无法连接服务器数据库：{0}", mesg1));

                // 回调。
                return callback == null ? default(T) : callback(db);

            };

        }
        /// <summary>
        /// Same steps as UseDBServer, but the address comes from _instance.Database. It therefore
        /// needs the Instance constructor but not Init.
        /// </summary>
        T UseDB<T>(string store, Func<SqlClient, T> callback)
        {

            if (_instance == null) throw new Exception(Lang.T("未加载服务器配置信息"));
            if (_instance.Database.IsEmpty()) throw new Exception(Lang.T("未配置服务器地址。"));

            string encode = @"<db-password-base64>";
            encode = encode.Base64().Text(null);

            using (SqlClient db = new SqlClient(_instance.Database, "mes_main", "mes", encode))
            {

                // 连接。
                string mesg = db.Connect();
                if (mesg.NotEmpty()) throw new Exception(Lang.T("无法连接服务器数据库：{0}", mesg));

                // 选择 Store。
                string mesg1 = db.Change(store);
                if (mesg1.NotEmpty()) throw new Exception(Lang.T("无法连接服务器数据库：{0}", mesg1));

                // 回调。
                return callback == null ? default(T) : callback(db);

            };

        }


        // 构造函数。
        public L8DB(Instance instance)
        {
            _instance = instance;
        }
        /// <summary>
        /// Leaves _instance null, so no level-2 call can succeed; only Init and Login are usable.
        /// </summary>
        public L8DB()
        {
        }


        // 加密密码。
        static string CalculateHashedPassword(string password)
        {
            // Builds the hash by appending a fixed salt to the password, hashing its UTF-16 bytes
            // with SHA-256 and writing each of the 32 bytes as two uppercase hex digits. The
            // result is 64 characters, which Login compares with the stored pwd column.
            string hashedPassword = string.Empty;
            using (var sha256 = SHA256.Create())
            {
                // Encoding.Unicode is UTF-16 little-endian; a hash made elsewhere matches only if
                // it uses the same encoding and salt.
                byte[] password_bytes = sha256.ComputeHash(System.Text.Encoding.Unicode.GetBytes(password + "<password-salt>"));
                for (int i = 0; i < password_bytes.Length; i++)
                {
                    // X2 pads every byte to two digits, so byte 0x0A becomes "0A" and not "A".
                    hashedPassword += string.Format("{0:X2}", password_bytes[i]);
                }
                return hashedPassword;
            }
        }


        // 实现 IServer 。


        #region IServer 授权

        public void Init(ConfigFile config)
        {
            // The address and at least one instance must be present before config is stored. After
            // storing it, UseAuth with no callback opens mes_auth, so an unreachable server makes
            // Init itself fail.
            if (config == null) throw new ArgumentNullException("config");
            if (config.Server.DataBase.IsEmpty()) throw new ArgumentNullException("DataBase", Lang.T("未配置服务器数据库地址。"));
            if (config.Instances.Count() == 0) throw new ArgumentNullException("Type", Lang.T("未配置机台号。"));

            // 加载配置。
            _config = config;

            // 连接校验数据库。
            UseAuth(null);

        }

        public void Login(string username, string password)
        {
            // Username and password are checked before any connection is opened.
            if (username.IsEmpty()) throw new ArgumentNullException("username", Lang.T("未输入用户名。"));
            if (password.IsEmpty()) throw new ArgumentNullException("password", Lang.T("未输入密码。"));

            // The hash is computed before connecting, so the plain password never reaches the
            // query.
            string hash = CalculateHashedPassword(password);

            UseAuth(delegate (SqlClient db)
            {

                // Only active users are matched. If several rows match, only row 0 is read below.
                const string sql = @"select nickname, pwd from mes_auth.dbo.df_user where isactive = 1 and username = @username";
                using (var query = db.Query(sql, new
                {
                    username
                }))
                {

                    // 数据库错误。
                    if (!query.Success)
                        throw new Exception(Lang.T("登录失败：{0}", query.Message));

                    // 用户名不存在。
                    if (query.Rows < 1)
                        throw new Exception(Lang.T("用户名【{0}】不存在。", username));

                    // 校验。
                    string nickname = query.Text(0, "nickname");
                    string pwd = query.Text(0, "pwd");
                    // Plain case-sensitive string comparison, so the stored pwd must be in the
                    // same uppercase hex form.
                    if (hash != pwd)
                        throw new Exception(Lang.T("密码错误。"));

                    // 赋值。
                    _username = username;
                    // The fields are set only after every check passes, so a failed login keeps
                    // the previous user's state.
                    _nickname = nickname;
                    _password = hash;

                }

            });

        }

        /// <summary>
        /// Returns the cached settings if they were loaded less than 30 seconds ago; otherwise it
        /// reloads them from config_wks_attribute.
        /// </summary>
        public Model.WorkstationConfig GetWorkstationConfig()
        {
            if (_instance.WksId.IsEmpty()) throw new Exception(Lang.T("本地未配置机台号。"));

            // 检查配置是否失效。
            // 每隔一段时间，判断是否失效
            DateTime now = DateTime.Now;
            {
                if (_wks_config != null && _wks_last != null)
                {
                    // Example: loaded at 10:00:00, a call at 10:00:29 gets the cache, while a call
                    // at 10:00:30 is not earlier than the limit and reloads.
                    DateTime update = _wks_last.Value.AddSeconds(30);
                    if (now < update)
                        return _wks_config;
                }
                // The cache is cleared before the query, so if the reload throws, the next call
                // tries again instead of serving old data.
                _wks_last = null;
                _wks_config = null;
            }

            Model.WorkstationConfig config = UseLevel2(delegate (SqlClient db)
            {

                // 查询机台配置。
                const string sql = @"select parm_name, parm_value_string from config_wks_attribute where wks_id = @wksid";
                using (var query = db.Query(sql, new
                {
                    wksid = _instance.WksId,
                }))
                {

                    // 数据库错误。
                    if (!query.Success)
                        throw new Exception(Lang.T("获取机台配置失败：{0}", query.Message));

                    // 检查数据。
                    if (query.Rows < 1)
                        throw new Exception(Lang.T("机台【{0}】无配置信息。", _instance.WksId));

                    // 读取所有属性。
                    PropertyInfo[] properties = typeof(Model.WorkstationConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty | BindingFlags.SetProperty);

                    // 缓存属性。
                    Model.WorkstationConfig result = new Model.WorkstationConfig();
                    // WksId comes from the instance, but a row named WksId would overwrite it in
                    // the loop.
                    result.WksId = _instance.WksId;

                    // Each row is a name/value pair. A row whose parm_name exactly matches a
                    // public property name (case included) sets that property to the string value,
                    // and names with no match are ignored. A later row with the same name
                    // overwrites an earlier one.
                    for (int i = 0; i < query.Rows; i++)
                    {
                        // 获取参数信息。
                        string name = query.Text(i, "parm_name");
                        string value = query.Text(i, "parm_value_string");
                        // 遍历属性。
                        foreach (var prop in properties)
                        {
                            if (name == prop.Name)
                            {
                                prop.GetSetMethod().Invoke(result, new object[]
                                {
                                    value
                                });
                            }
                        }
                    }

                    return result;

                }

            });

            // The timestamp is the time taken before the query, so the 30-second window starts at
            // the call, not when the query finished.
            _wks_last = new Class<DateTime>(now);
            _wks_config = config;
            Logger.Write(GetType().Name, "WorkstationConfig", Json.From(_wks_config));

            return config;

        }
        /// <summary>
        /// Uses the same 30-second cache scheme as GetWorkstationConfig, keyed on
        /// _elgrade_mapping_last.
        /// </summary>
        public List<Model.ELGradeMappingConfig> GetELGradeMapping()
        {
            if (_instance.WksId.IsEmpty()) throw new Exception(Lang.T("本地未配置机台号。"));

            DateTime now = DateTime.Now;
            {
                // 判断配置是否失效。
                // 每隔一段时间，判断是否失效
                if (_elgrade_mapping_config != null && _elgrade_mapping_last != null)
                {
                    DateTime update = _elgrade_mapping_last.Value.AddSeconds(30);
                    if (now < update)
                        return _elgrade_mapping_config;
                }
                // Cleared first so that a failed or empty query leaves no mapping cached and the
                // next call retries.
                _elgrade_mapping_last = null;
                _elgrade_mapping_config = null;
            }

            // 更新配置。
            List<Model.ELGradeMappingConfig> mesConf = UseLevel2(delegate (SqlClient db)
            {

                // 查询机台配置。
                const string sql = @"select * from mes_level2_iface.dbo.config_elgrade_mapping where wks_id = @wksid";
                // Fill maps the selected columns onto ELGradeMappingConfig by name. No rows counts
                // as an error, not as an empty list.
                using (var query = db.Query(sql, new
                {
                    wksid = _instance.WksId
                }))
                {

                    // 数据库错误。
                    if (!query.Success)
                        throw new Exception(Lang.T("获取机台配置失败：{0}", query.Message));

                    // 检查数据。
                    if (query.Rows < 1)
                        throw new Exception(Lang.T("机台【{0}】无配置信息。", _instance.WksId));

                    // 结果
                    return query.Fill<Model.ELGradeMappingConfig>().ToList();

                }

            });

            // 置位。
            _elgrade_mapping_last = new Class<DateTime>(now);
            // Stored only after a successful query, paired with the timestamp set just above.
            _elgrade_mapping_config = mesConf;

            return mesConf;

        }

        public ELRecord LatestIV()
        {
            return UseLevel2(delegate (SqlClient db)
            {
                // The subquery finds the highest aiid for this workstation. The left join then
                // always returns one row, and every column is null when there is no history.
                const string sql = @"select b.* from (select max(aiid) as aiid from iv_hist where wks_id = @wksid) a left join iv_hist b on a.aiid = b.aiid";
                return db.Query<ELRecord>(sql, new
                {
                    wksid = _instance.WksId,
                }).First(null);
            });
        }

        public Model.IVRecord GetIVInfo(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
            {
                // Returns the newest iv row for the serial by wks_visit_date, or null when none
                // exists.
                const string sql = @"select top 1 * from iv where serial_nbr = @serial_nbr order by wks_visit_date desc";
                var iv = db.Query<Model.IVRecord>(sql, new
                {
                    serial_nbr
                });
                if (iv.Count() == 0) return null;
                return iv.First(null);
            });
        }

        public Model.IVRecord GetVidInfo(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
            {
                // Only vid is selected, so the other IVRecord properties stay at their defaults.
                const string sql = @"select vid from mes_main.dbo.assembly_status where serial_nbr = @serial_nbr";
                var iv = db.Query<Model.IVRecord>(sql, new
                {
                    serial_nbr
                });
                if (iv.Count() == 0) return null;
                return iv.First(null);
            });
        }

        public Model.IVRecord GetHJWksIdInfo(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
            {
                // The alias hj_wks_id fills the property of the same name; only visits with
                // process code M10 count.
                const string sql = @"select wks_id hj_wks_id from mes_main.dbo.trace_workstation_visit where ProcessCode = 'M10' and serial_nbr = @serial_nbr";
                var iv = db.Query<Model.IVRecord>(sql, new
                {
                    serial_nbr
                });
                if (iv.Count() == 0) return null;
                return iv.First(null);
            });
        }

        private bool InAssemblyStatus(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
                {
                    // Any failure inside the query gives false. Connection errors are raised in
                    // UseDB outside this try and still reach the caller.
                    try
                    {
                        string sql = @"select serial_nbr from mes_main.dbo.assembly_status where serial_nbr = @sn";
                        return db.Cell(sql, new { sn = serial_nbr }).NotEmpty();
                    }
                    catch
                    {
                        return false;
                    }
                });
        }

        public bool CheckPack(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
            {
                try
                {
                    string sql = @"select pallet_nbr from mes_main.dbo.assembly_status
                where serial_nbr = @sn";
                    // True only when the assembly row has a non-empty pallet_nbr. A missing row,
                    // an empty pallet or a query error gives false.
                    return db.Cell(sql, new { sn = serial_nbr }).NotEmpty();
                }
                catch
                {
                    return false;
                }
            });
        }

        public int GetELUploadCount(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
                {
                    try
                    {
                        // Counts el_hist rows for the serial whose process code belongs to this
                        // workstation in config_workstation. A query error gives 0.
                        string sql = @"select count(*) from el_hist where serial_nbr = @sn and process_code in (select process_code from mes_main.dbo.config_workstation where wks_id = @wksid)";
                        return db.Cell(sql, new { sn = serial_nbr, wksid = _instance.WksId }).Int32();
                    }
                    catch
                    {
                        return 0;
                    }
                });
        }

        private Decimal GetQtime(string serial_nbr)
        {
            return UseLevel2(delegate (SqlClient db)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(serial_nbr))
                    {
                        return -1;
                    }
                    // Hours since the M45 visit: for example 5400 seconds × 1.0 / 3600 gives 1.5.
                    // Descending order picks the largest value, which is the earliest visit.
                    string sql = @"select top 1 DATEDIFF(SECOND, b.wks_visit_date,GETDATE())*1.0/3600 qtime
                            from mes_main.dbo.trace_workstation_visit b
                            left join mes_main.dbo.config_workstation c on b.wks_id = c.wks_id
                            where b.serial_nbr = @serial_nbr and c.process_code = 'M45' order by qtime desc";
                    string value = db.Cell(sql, new { serial_nbr = serial_nbr });
                    if (value.IsEmpty())
                    {
                        // -1 means a blank serial, no M45 visit or a query error; callers must not
                        // read it as an elapsed time.
                        return -1;
                    }

                    return value.Decimal();

                }
                catch (Exception ex)
                {
                    Apewer.Logger.Write(GetType().Name, "GetQtime", serial_nbr, ex.GetType().Name, ex.Message);
                    return -1;
                }
            });
        }

        public string SaveEL(ELRecord el)
        {
            if (el == null)
                throw new ArgumentNullException("el", Lang.T("无法保存无效记录。"));
            return UseLevel2(delegate (SqlClient db)
            {
                // A non-empty message means the insert failed; that message is logged and returned
                // instead of thrown.
                string mesg = db.Insert(el, "el_hist", true);
                if (mesg.NotEmpty())
                {
                    Logger.Write("L8DB", "SaveEL", "InsertError", mesg, Json.From(el));
                    return mesg;
                }
                else
                {
                    // Runs only after a successful insert. If saving LAST_RUN_TIME throws, the
                    // exception reaches the caller even though the EL row was already inserted.
                    SetLastRunTime(el.wks_visit_date);
                    Logger.Write("L8DB", "SaveEL", "OK", Json.From(el));
                    return null;
                }
            });
        }

        #endregion


        #region 机台

        // 获取 LAST_RUN_TIME。
        public Class<DateTime> GetLastRunTime()
        {
            // The stored LAST_RUN_TIME text is tried first. If it gives no value, the visit date
            // of the latest iv_hist row is used, and null is returned when neither exists.
            Class<DateTime> time = GetWorkstationConfig().LAST_RUN_TIME.DateTime();
            if (time != null) return time;
            ELRecord el = LatestIV();
            // 没有 iv_hist 记录时 LatestIV 返回各列为 null 的一行，没有访问时间。
            if (el != null && el.wks_visit_date != default(DateTime)) return new Class<DateTime>(el.wks_visit_date);
            return null;
        }
        void SetLastRunTime(DateTime time)
        {
            string wks = _instance.WksId;
            // The same text is written to both the string column and, on update, the date column,
            // so its format must be one the database can read as a date.
            string value = time.Lucid();
            UseLevel2(delegate (SqlClient db)
            {
                // If the attribute row exists it is updated; otherwise a new row is inserted with
                // only the string column filled.
                if (db.Cell("select count(*) from config_wks_attribute where wks_id = @wksid and parm_name = 'LAST_RUN_TIME'", new { wksid = wks }).Int32() > 0)
                {
                    var write = db.Execute("update config_wks_attribute set parm_value_string = @value,parm_value_date = @value where wks_id = @wksid and parm_name = 'LAST_RUN_TIME'", new System.Data.IDataParameter[]
                    {
                        new System.Data.SqlClient.SqlParameter("@value", value),
                        new System.Data.SqlClient.SqlParameter("@wksid", wks)
                    });
                    if (write.Success) Logger.Write("L8DB", "SaveLastRunTime", "WksId = " + _instance.WksId, "Value = " + value, "Update", "OK");
                    else
                    {
                        Logger.Write("L8DB", "SaveLastRunTime", "WksId = " + _instance.WksId, "Value = " + value, "Update", "Error", write.Message);
                        // The failure is logged first and then thrown, so it reaches SaveEL's
                        // caller.
                        throw new Exception(Lang.T("保存机台【{0}】的 LAST_RUN_TIME 失败：{1}", wks, write.Message));
                    }
                }
                else
                {
                    var write = db.Execute("insert into config_wks_attribute(wks_id, parm_name, parm_value_string) values(@wksid, 'LAST_RUN_TIME', @value)", new System.Data.IDataParameter[]
                    {
                        new System.Data.SqlClient.SqlParameter("@wksid", wks),
                        new System.Data.SqlClient.SqlParameter("@value", value)
                    });
                    if (write.Success) Logger.Write("L8DB", "SaveLastRunTime", "WksId = " + _instance.WksId, "Value = " + value, "Insert", "OK");
                    else
                    {
                        Logger.Write("L8DB", "SaveLastRunTime", "WksId = " + _instance.WksId, "Value = " + value, "Insert", "Error", write.Message);
                        throw new Exception(Lang.T("保存机台【{0}】的 LAST_RUN_TIME 失败：{1}", wks, write.Message));
                    }
                }
                // Patches the cached settings so GetLastRunTime sees the new value without waiting
                // for the 30-second reload.
                if (_wks_config != null) _wks_config.LAST_RUN_TIME = value;
            });
        }


        #endregion


    }
}
