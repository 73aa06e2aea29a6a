/*
 * Watches one station's image folder and handles each new image in turn. It looks up the image's
 * grade from its parent folder name, uploads the file over FTP, saves an ELRecord through
 * _server.SaveEL, and can also copy the file to a backup folder. The constructor checks the
 * configuration and, only if the check passes, starts Watch on a background thread. Watch polls
 * about once a second and calls Upload for every matching file newer than the last one handled.
 * Every outcome is logged and passed to Show, which keeps the latest message so that a MonitorForm
 * created later by ShowFloatForm on the tray's UI thread still displays it. Dispose sets a flag
 * that ends the loop and queues the form's close on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Apewer;

namespace BraviRio.Local
{
    /// <summary>
    /// 机台的 EL 图片上传：监视图片目录，上传新图片到 FTP，记录到 el_hist，并在悬浮窗中显示结果。
    /// </summary>
    public sealed class Payload : IDisposable
    {

        /// <summary>
        /// Supplies all settings read here: WksId, ImageDir, PIC_TYPE, FTP_SERVER, BACKUP_DIR,
        /// WKS_TYPE and the visibility flags.
        /// </summary>
        Instance _instance;
        L8DB _server;
        volatile MonitorForm _form;     // 在 UI 线程上创建，后台线程读取。
        Action<MonitorForm> _latest;    // 最近一条提示，悬浮窗创建后补显示。
        volatile bool _disposed = false;

        public Payload(Instance instance)
        {
            _instance = instance;
            _server = new L8DB(instance);

            // 检查配置。
            var error = Check();
            // When the check fails, Watch is never started, so this instance only shows the error;
            // Show keeps it for a float form opened later.
            if (error.NotEmpty())
            {
                ShowError(error, null);
                return;
            }

            // 启动监视。
            RuntimeUtility.InBackground(Watch);
        }

        /// <summary>
        /// Returns the first problem found as a translated message, or null when every check
        /// passes, so only one problem is reported at a time.
        /// </summary>
        string Check()
        {
            if (_instance.Database.IsEmpty()) return Lang.T("未配置数据库地址。");
            if (_instance.WksId.IsEmpty()) return Lang.T("未配置机台号地址。");
            if (_instance.ImageDir.IsEmpty()) return Lang.T("未配置图片目录。");
            if (!Directory.Exists(_instance.ImageDir)) return Lang.T("路径【{0}】不存在。", _instance.ImageDir);
            if (_instance.BACKUP_DIR.NotEmpty())
            {
                // CreateDirectory does nothing for an existing folder, so this both creates the
                // backup folder and proves the path can be used.
                try { Directory.CreateDirectory(_instance.BACKUP_DIR); }
                catch (Exception ex) { return Lang.T("无法创建或访问备份路径【{0}】: {1}", _instance.BACKUP_DIR, ex.Message); }
            }
            return null;
        }

        // 约每秒查找一次比上次处理的更新的图片，按时间从早到晚处理。
        void Watch()
        {
            // Wrapped in Class<DateTime> so the loop below can move it forward in place. Null
            // means it still has to be loaded, and the load is tried again on each pass if
            // GetLastRunTime throws.
            Class<DateTime> last = null;
            while (!_disposed && !CronAttribute.Breaking)
            {
                try
                {
                    // With no stored run time, DateTime.MinValue makes every matching file count
                    // as new. After this first load, only the in-memory value decides what is new.
                    if (last == null) last = _server.GetLastRunTime() ?? new Class<DateTime>(DateTime.MinValue);
                    // Extensions are compared without a leading dot and ignoring case, so a
                    // PIC_TYPE of ".JPG" or "jpg" both match a.jpg, while a null PIC_TYPE matches
                    // only files with no extension. The comparison is strictly newer, so a file
                    // stamped with exactly the last handled millisecond is not picked up.
                    var files = Directory.GetFiles(_instance.ImageDir, "*", SearchOption.AllDirectories)
                        .Where(x => string.Equals(Path.GetExtension(x).TrimStart('.'), (_instance.PIC_TYPE ?? "").TrimStart('.'), StringComparison.OrdinalIgnoreCase))
                        .Select(x => new { Path = x, Time = Truncate(File.GetLastWriteTime(x)) })
                        .Where(x => x.Time > last.Value)
                        .OrderBy(x => x.Time).ToArray();
                    foreach (var file in files)
                    {
                        // Checked for each file so that Dispose or a cron break stops the loop in
                        // the middle of a batch.
                        if (_disposed || CronAttribute.Breaking) break;
                        // 先记下时间：失败的图片在本次运行中不再重试。
                        last.Value = file.Time;
                        Upload(file.Path, file.Time);
                    }
                }
                catch (Exception ex)
                {
                    // A failure while listing or loading is logged and the loop continues after
                    // the sleep. last keeps its value, so files already handled are not repeated.
                    Logger.Write("Payload", _instance.WksId, "Watch", ex.GetType().Name, ex.Message);
                }
                RuntimeUtility.Sleep(1000);
            }
        }

        // LAST_RUN_TIME 只保存到毫秒。
        static DateTime Truncate(DateTime time)
        {
            // Example: a time ending in .1234567 seconds loses its 4567 sub-millisecond ticks and
            // becomes .123, keeping its Kind. This way it compares equal to the stored value.
            return new DateTime(time.Ticks - time.Ticks % TimeSpan.TicksPerMillisecond, time.Kind);
        }

        /// <summary>
        /// Runs four stages: validate, upload, record and back up. Each stage stops at its first
        /// failure through ShowError, so a failed upload never writes a record, and a failed record
        /// leaves the file uploaded but not backed up.
        /// </summary>
        void Upload(string path, DateTime time)
        {
            var name = Path.GetFileName(path);
            var sn = Path.GetFileNameWithoutExtension(path);
            // For a file at img\A\123.jpg, folder is "A" and sn is "123". sn is the key for every
            // later lookup.
            var folder = Path.GetFileName(Path.GetDirectoryName(path));
            // The remote path is WksId, then the write time as yyyyMMdd, then the file name, so
            // files on the server are grouped by station and by day.
            var remote = $"{_instance.WksId}/{time:yyyyMMdd}/{name}";

            // 数据验证。
            ELRecord record;
            try
            {
                // The file can vanish between the listing and this point.
                if (!File.Exists(path)) { ShowError(Lang.T("文件不存在。"), sn); return; }

                List<Model.ELGradeMappingConfig> mapping;
                // The mapping is fetched again for every file, so changes to it take effect
                // without a restart.
                try { mapping = _server.GetELGradeMapping(); }
                catch (Exception ex)
                {
                    Logger.Write("Payload", _instance.WksId, "GetELGradeMapping", ex.Message);
                    ShowError(Lang.T("无法获取机台文件夹对应等级配置。"), sn);
                    return;
                }
                // The match is exact and case-sensitive against dir_name, and the first matching
                // entry wins.
                var grade = mapping.Find(x => x.dir_name == folder);
                if (grade == null)
                {
                    Logger.Write("Payload", _instance.WksId, Lang.T("组件序列号{0}未找到文件夹【{1}】对应的等级配置，跳过该文件。", sn, folder));
                    ShowError(Lang.T("文件夹【{0}】未定义等级。", folder), sn);
                    return;
                }
                // CheckPack is only consulted when IsPackingControl is set.
                if (_instance.IsPackingControl && _server.CheckPack(sn))
                {
                    Logger.Write("Payload", _instance.WksId, Lang.T("组件序列号{0}已完成包装，不上传。", sn));
                    ShowError(Lang.T("组件已包装。"), sn);
                    return;
                }

                var host = _instance.FTP_SERVER.TrimEnd('/');
                record = new ELRecord();
                record.serial_nbr = sn;
                record.wks_id = _instance.WksId;
                record.wks_visit_date = time;
                record.el_grade = grade.el_grade;
                record.process_code = _instance.WKS_TYPE;
                record.el_path = (host.StartsWith("ftp://", StringComparison.OrdinalIgnoreCase) ? host : "ftp://" + host) + "/" + remote;
                record.@operator = Program.@operator;
                // If GetIVInfo returns null, the null-conditional chain leaves power_grade null.
                if (_instance.IsPowerLevelVisible || _instance.IsPowerAnnounce) record.power_grade = _server.GetIVInfo(sn)?.power_grade.ToString();
                if (_instance.IsVirtualIdVisible) record.virtual_id = _server.GetVidInfo(sn)?.vid;
                if (_instance.IsHJWksIdVisible) record.hj_wks_id = _server.GetHJWksIdInfo(sn)?.hj_wks_id;
            }
            catch (Exception ex)
            {
                ShowError(Lang.T("数据验证失败。") + " " + Lang.T("原因：{0}", ex.Message), sn);
                return;
            }

            // 上传。
            try
            {
                // Receives FTP_SERVER as configured, not the normalised host used for el_path.
                new FtpClient(_instance.FTP_SERVER, null, null).Upload(remote, path);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T("上传文件到远程服务器失败。") + " " + Lang.T("原因：{0}", ex.Message), sn);
                return;
            }

            // 记录。
            try
            {
                // SaveEL reports failure as non-empty text. That text is thrown so that it ends in
                // the same catch as an exception.
                var mesg = _server.SaveEL(record);
                if (mesg.NotEmpty()) throw new Exception(mesg);
            }
            catch (Exception ex)
            {
                ShowError(Lang.T("记录文件信息到数据库失败。") + " " + Lang.T("原因：{0}", ex.Message), sn);
                return;
            }

            // 备份。
            if (_instance.BACKUP_DIR.NotEmpty())
            {
                // Mirrors the path relative to ImageDir. For example, ImageDir D:\img and file
                // D:\img\A\1.jpg give BACKUP_DIR\A\1.jpg. An earlier copy at that path is
                // overwritten.
                var backup = Path.Combine(_instance.BACKUP_DIR, path.Substring(_instance.ImageDir.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(backup));
                File.Copy(path, backup, true);
            }

            // 完成。
            var message = Lang.T("上传成功");
            Logger.Write("Payload", _instance.WksId, sn, message, record.el_path);
            Show(form => form.ShowResult(record, message));
            // WinTray.Instance is null when there is no tray, so no tip is shown then.
            if (_instance.IsPowerAnnounce) WinTray.Instance?.ShowTip(Lang.T("功率{0}", record.power_grade), _instance.WksId);
        }

        void ShowError(string message, string sn)
        {
            // sn is null for configuration errors raised by the constructor.
            Logger.Write("Payload", _instance.WksId, sn, message);
            Show(form => form.ShowError(message, sn));
        }

        void Show(Action<MonitorForm> show)
        {
            // Stored before the form is checked, so a form created after this call still receives
            // the message.
            _latest = show;
            var form = _form;
            if (form != null) show(form);
        }

        /// <summary>
        /// 在托盘的 UI 线程上创建并显示悬浮窗；作为系统服务运行时没有托盘，也就没有悬浮窗。
        /// </summary>
        public void ShowFloatForm()
        {
            WinTray.Instance?.FormBeginInvoke(() =>
            {
                if (_disposed) return;
                // Creates a new form when none exists or the user has closed the previous one.
                if (_form == null || _form.IsDisposed)
                {
                    var form = new MonitorForm(_instance);
                    // Replays the latest message before publishing the form to _form, so it starts
                    // with the current state.
                    _latest?.Invoke(form);
                    _form = form;
                }
                _form.Show();
            });
        }

        public void HideFloatForm()
        {
            // Queued on the UI thread, and it does nothing if no form was ever created.
            WinTray.Instance?.FormBeginInvoke(() => _form?.Hide());
        }

        public void Dispose()
        {
            // Set first so that Watch and any ShowFloatForm still queued stop. The form is closed
            // on the UI thread that owns it.
            _disposed = true;
            var form = _form;
            if (form != null) WinTray.Instance?.FormBeginInvoke(() => form.Close());
        }

    }
}
