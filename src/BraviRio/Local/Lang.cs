/*
 * Holds the UI language and translates fixed Chinese message keys into English. Language is set
 * directly or by Load from the config file. T looks a key up only when the language is "en" and
 * otherwise returns the key unchanged, so the Chinese key text is also the Chinese message. The
 * params overload then fills {0}-style placeholders in whichever text T chose.
 */
using System;
using System.Collections.Generic;

namespace BraviRio.Local
{
    public static class Lang
    {

        // 当前语言："zh" 或 "en"。
        public static string Language
        {
            get { return _language; }
            // Any value other than exactly "en", including null or "EN", becomes "zh", so
            // _language only ever holds one of these two values.
            set { _language = value == "en" ? "en" : "zh"; }
        }
        static string _language = "zh";

        // 从配置文件加载语言。
        public static void Load()
        {
            // Every exception is swallowed, so an unreadable config leaves the current language in
            // place.
            try
            {
                var config = Config.LoadConfig();
                // A null config also leaves the language unchanged.
                if (config != null) Language = config.Language;
            }
            catch { }
        }

        // 翻译键值对：中文 -> 英文。
        static readonly Dictionary<string, string> _en = new Dictionary<string, string>
        {
            { "未指定用户名。", "Username is required." },
            { "未指定密码。", "Password is required." },
            { "参数无效。", "Invalid parameters." },
            { "未加载服务器配置信息", "Server configuration not loaded" },
            { "未配置服务器地址。", "Server address is not configured." },
            { "无法连接服务器数据库：{0}", "Unable to connect to server database: {0}" },
            { "未配置服务器数据库地址。", "Server database address is not configured." },
            { "未配置机台号。", "No workstation ID configured." },
            { "未输入用户名。", "Username is required." },
            { "未输入密码。", "Password is required." },
            { "登录失败：{0}", "Login failed: {0}" },
            { "用户名【{0}】不存在。", "User [{0}] does not exist." },
            { "密码错误。", "Incorrect password." },
            { "本地未配置机台号。", "Local workstation ID is not configured." },
            { "获取机台配置失败：{0}", "Failed to get workstation config: {0}" },
            { "机台【{0}】无配置信息。", "No configuration found for workstation [{0}]." },
            { "无法保存无效记录。", "Cannot save an invalid record." },
            { "保存机台【{0}】的 LAST_RUN_TIME 失败：{1}", "Failed to save LAST_RUN_TIME for workstation [{0}]: {1}" },
            { "未配置数据库地址。", "Database address is not configured." },
            { "未配置机台号地址。", "Workstation ID is not configured." },
            { "未配置图片目录。", "Image directory is not configured." },
            { "无法创建或访问备份路径【{0}】: {1}", "Cannot create or access backup path [{0}]: {1}" },
            { "文件不存在。", "File does not exist." },
            { "无法获取机台文件夹对应等级配置。", "Cannot get the grade config for the workstation folder." },
            { "文件夹【{0}】未定义等级。", "No grade defined for folder [{0}]." },
            { "组件序列号{0}未找到文件夹【{1}】对应的等级配置，跳过该文件。", "No grade config found for folder [{1}] of component {0}. File skipped." },
            { "组件已包装。", "Component already packed." },
            { "组件序列号{0}已完成包装，不上传。", "Component {0} is already packed. Not uploading." },
            { "数据验证失败。", "Data validation failed." },
            { "上传文件到远程服务器失败。", "Failed to upload file to remote server." },
            { "记录文件信息到数据库失败。", "Failed to record file info to database." },
            { "原因：{0}", "Reason: {0}" },
            { "上传成功", "Upload OK" },
            { "功率{0}", "Power {0}" },
            { "远程路径冲突：路径段可能被同名文件占用，无法创建目录【{0}】。请检查 FTP 并移除冲突的文件或修改上传路径。FTP 最后错误: {1}", "Remote path conflict: a path segment may be occupied by a file with the same name; cannot create directory [{0}]. Please check FTP and remove the conflicting file or change the upload path. FTP last error: {1}" },
            { "远程目录【{0}】不存在且无法创建。FTP 最后错误: {1}", "Remote directory [{0}] does not exist and cannot be created. FTP last error: {1}" },
            { "FTP 上传失败: {0}", "FTP upload failed: {0}" },
            { "路径【{0}】不存在。", "Path [{0}] does not exist." },
            { "无法启动 Mini Web 服务器。", "Cannot start the Mini Web server." },
            { "显示{0}界面", "Show {0} Window" },
            { "关闭{0}界面", "Close {0} Window" },
            { "打开悬浮窗", "Show Floating Window" },
            { "关闭悬浮窗", "Hide Floating Window" },

            { "工具", "Tools" },
            { "清理内存", "Free Memory" },
            { "打开日志监控", "Open Log Monitor" },
            { "选项", "Options" },
            { "配置", "Settings" },
            { "设置开机启动", "Enable Auto Start" },
            { "取消开机启动", "Disable Auto Start" },
            { "注销", "Logout" },
            { "退出", "Exit" },
            { "版本：{0}", "Version: {0}" },
            { "打开登录界面", "Open Login Page" },
            { "配置编辑", "Edit Config" },
            { "配置文件无效。", "Invalid config file." },
            { "设置开机启动失败：{0}", "Failed to set auto start: {0}" },
            { "配置文件中未提供服务端信息。", "No server info found in the config file." },
            { "自动登录失败：{0}", "Auto login failed: {0}" },
            { "已自动登录。", "Auto login succeeded." },
            { "启动失败：{0}", "Startup failed: {0}" },
            { "登录【{0}】成功。", "Login [{0}] succeeded." },
            { "无法初始化服务端：{0}", "Cannot initialize server: {0}" },
            { "配置文件中缺少服务端信息。", "Server info is missing in the config file." },

            { "EL 记录无效", "Invalid EL record" },
            { "组件序列号无效", "Invalid component serial number" },

        };

        // T(key) 查表翻译。
        public static string T(string key)
        {
            // A null key is returned as null.
            if (key == null) return key;
            string en;
            // A key missing from the table falls back to itself, so an untranslated message still
            // appears in Chinese in English mode.
            if (_language == "en" && _en.TryGetValue(key, out en))
                return en;
            return key;
        }

        // T(key, args) 支持 {0} {1} 占位符。
        public static string T(string key, params object[] args)
        {
            // Translation happens before formatting, so the English text must keep the same
            // placeholders as its Chinese key.
            string text = T(key);
            // With no arguments the text is returned without formatting, so literal braces in it
            // stay as they are.
            if (args == null || args.Length < 1) return text;
            try
            {
                // If the text refers to a placeholder with no matching argument, for example "{1}"
                // with one argument, the FormatException is caught and the unformatted text is
                // returned.
                return string.Format(text, args);
            }
            catch
            {
                return text;
            }
        }

    }
}
