/*
 * Keeps the application's settings in Config.json beside the executable and the saved login in
 * Login.json. LoadConfig reads, parses and caches the settings, and on first run creates, saves
 * and returns an empty set. Save makes every instance use the server's database, then writes the
 * same bytes both to Config.json and to a copy named after the entry assembly's version. SaveLogin
 * stores the password encrypted for the current Windows user, and ReadLogin decrypts it, falling
 * back to plain Base64 for older files.
 */
using System;
using System.Security.Cryptography;
using Apewer;


namespace BraviRio.Local
{
    public class Config
    {
        public static int WebPort { get { return _web_port; } set { _web_port = value; } }
        /// <summary>
        /// Holds 800 until a caller assigns another port.
        /// </summary>
        static int _web_port = 800;

        static Instance[] Instances { get; set; }
        static ConfigFile _config = null;

        /// <summary>
        /// Returns the parsed settings and caches them in _config. When the file is missing, this
        /// sets IsFirstRun, writes an empty set through Save and returns that set; when the file
        /// exists but cannot be parsed, it returns null and leaves the file as it is.
        /// </summary>
        public static ConfigFile LoadConfig()
        {
            var path = StorageUtility.CombinePath(RuntimeUtility.ApplicationPath, "Config.json");
            if (StorageUtility.FileExists(path))
            {
                var config = Json.From(StorageUtility.ReadFile(path).Text()).Object<ConfigFile>();
                if (config != null) { _config = config; return config; }

                // 无法解析时保留原文件，不以空配置覆盖。
                return null;
            }

            IsFirstRun = true;
            // The empty Instances array lets the foreach in Save and callers that read
            // Instances.Length run without a null check.
            var none = new ConfigFile() { Server = new Server(), Instances = new Instance[0], };
            Save(none);
            return none;
        }
        public static void Save(ConfigFile config)
        {
            if (config == null) return;
            // Empty, null and differing values are all overwritten, so every instance leaves here
            // with Database equal to Server.DataBase.
            foreach (var i in config.Instances)
                if (i.Database.IsEmpty() || i.Database.IsNull() || i.Database != config.Server.DataBase)
                    i.Database = config.Server.DataBase;
            var json = Json.From(config, false, -1, false).Camel().ToString(true).Bytes();
            StorageUtility.WriteFile(StorageUtility.CombinePath(RuntimeUtility.ApplicationPath, "Config.json"), false, json);
            // The same bytes go to a second file whose name carries the entry assembly's version,
            // which leaves one copy per version beside Config.json.
            StorageUtility.WriteFile(StorageUtility.CombinePath(RuntimeUtility.ApplicationPath, $"Config-{System.Reflection.Assembly.GetEntryAssembly().GetName().Version}.json"), false, json);
            _config = config;
        }

        public static void SaveLogin(string username, string password)
        {
            // An empty or null password is stored as an empty string, without encryption.
            if (password.NotEmpty())
            {
                // 以当前用户的 DPAPI 加密，只有同一用户能解密。
                password = ProtectedData.Protect(password.Bytes(), null, DataProtectionScope.CurrentUser).Base64();
            }
            var json = Json.NewObject();
            json["username"] = username ?? "";
            json["password"] = password ?? "";
            var bytes = json.ToString(true).Bytes();
            StorageUtility.WriteFile(StorageUtility.CombinePath(RuntimeUtility.ApplicationPath, "Login.json"), bytes);
        }
        /// <summary>
        /// Returns true only when both the user name and the decoded password are non-empty; the
        /// out values are set on every path.
        /// </summary>
        public static bool ReadLogin(out string username, out string password)
        {
            var json = Json.From(StorageUtility.ReadFile(StorageUtility.CombinePath(RuntimeUtility.ApplicationPath, "Login.json")).Text());
            // When the parsed Json value tests false, both outs become empty strings and the
            // method returns false.
            if (json)
            {
                username = json["username"] ?? "";
                password = json["password"] ?? "";
                if (password.NotEmpty())
                {
                    // 以前的版本只以 Base64 保存，照旧读取。
                    try { password = ProtectedData.Unprotect(password.Base64(), null, DataProtectionScope.CurrentUser).Text(); }
                    catch { password = password.Base64().Text(); }
                }
                return username.NotEmpty() && password.NotEmpty();
            }
            username = "";
            password = "";
            return false;
        }

        public static bool IsFirstRun { get; private set; } = false;
    }
}
