/*
 * Runs the background loop that starts one Payload for each enabled instance in the saved settings
 * and keeps them running until a restart, pause or shutdown. The constructor is itself the loop.
 * Each pass disposes the running payloads, reloads the settings through Config.LoadConfig, starts
 * the instances again, and then polls every 500 ms. Other threads steer it through the static
 * Restart, Stop and Resume methods, which set the live instance's PendingRestart flag or the
 * shared _stopped flag. Every payload that starts gets show and hide entries in the tray menu.
 */
using Apewer;
using System;
using System.Collections.Generic;
using Win = Apewer.WinForm;

namespace BraviRio.Local
{
    [CronAttribute(5)]
    public class Cron
    {
        /// <summary>
        /// The most recently constructed loop, so that the static Restart can reach it.
        /// </summary>
        static Cron _cron = null;
        static List<Payload> _payloads = new List<Payload>();
        static bool _started = false;
        /// <summary>
        /// Volatile because Stop and Resume write it from other threads while the loop polls it.
        /// </summary>
        static volatile bool _stopped = false;

        public static void Restart()
        {
            // Does nothing before a loop has been constructed. Otherwise the wait loop sees the
            // flag within about 500 ms and begins a fresh pass.
            if (_cron != null) _cron.PendingRestart = true;
        }

        public static bool IsStarted { get { return _started; } }
        public static void Stop() { _stopped = true; }
        public static void Resume() { _stopped = false; }

        L8DB _server;

        public bool PendingRestart { get; private set; }

        /// <summary>
        /// Never returns until CronAttribute.Breaking is set, and it stops all payloads on every
        /// way out.
        /// </summary>
        public Cron()
        {
            _cron = this;
            _started = true;
            _stopped = false;
            while (true)
            {
                // 中断时退出。
                if (CronAttribute.Breaking)
                {
                    StopInstances();
                    break;
                }

                // 检测暂停。
                while (_stopped && !CronAttribute.Breaking)
                {
                    StopInstances();
                    PendingRestart = false;
                    RuntimeUtility.Sleep(500);
                }
                if (CronAttribute.Breaking)
                {
                    StopInstances();
                    break;
                }

                // 重启：先停止已启动的实例。
                StopInstances();
                PendingRestart = false;

                // 得到配置。
                var config = Config.LoadConfig();
                // An unparsable Config.json ends the loop with an exception instead of running
                // with no settings.
                if (config == null) throw new Exception(Lang.T("配置文件无效。"));
                var instances = config.Instances;
                if (instances.Length > 0) StartInstances(instances);
                while (!_stopped && !CronAttribute.Breaking && !PendingRestart)
                {
                    RuntimeUtility.Sleep(500);
                }
            }
        }
        /// <summary>
        /// Instances whose workstation config cannot be read are logged and skipped. Each of the
        /// others gets a payload, two tray entries labelled with its WksId, and an attempt to show
        /// its float form. The tray menu is replaced only when at least one payload started.
        /// </summary>
        public void StartInstances(Instance[] instances)
        {
            var menu = new List<Win.MenuItem>();
            foreach (var instance in instances)
            {
                if (instance.Enabled)
                {
                    try
                    {
                        _server = new L8DB(instance);
                        var wksconfig = _server.GetWorkstationConfig();
                        instance.BACKUP_DIR = wksconfig.BACKUP_DIR;
                        instance.FTP_SERVER = wksconfig.FTP_SERVER;
                        instance.LAST_RUN_TIME = wksconfig.LAST_RUN_TIME;
                        instance.PIC_TYPE = wksconfig.PIC_TYPE;
                        instance.WKS_TYPE = wksconfig.WKS_TYPE;
                    }
                    catch (Exception e)
                    {
                        Logger.Write("Cron", "StartInstances", "Load Instance Config Failed", e.Message);
                        continue;
                    }
                    var payload = Start(instance);
                    if (payload != null)
                    {
                        _payloads.Add(payload);
                        // The payload travels in Data so that the static menu handlers can find
                        // the form to show or hide.
                        menu.Add(new Win.MenuItem(Lang.T("显示{0}界面", instance.WksId), MenuShowPayloadFloatForm) { Data = payload });
                        menu.Add(new Win.MenuItem(Lang.T("关闭{0}界面", instance.WksId), MenuHidePayloadFloatForm) { Data = payload });
                        try { payload.ShowFloatForm(); }
                        catch { /* 悬浮窗可能会在此时违法关闭。 */ }
                    }
                }
            }
            if (menu.Count > 0) Program.SetTrayMenu(menu.ToArray());
        }
        Payload Start(Instance instance)
        {
            return new Payload(instance);
        }
        /// <summary>
        /// Disposes every payload started so far and empties the list, so the next StartInstances
        /// begins with none running.
        /// </summary>
        public void StopInstances()
        {
            foreach (var p in _payloads) RuntimeUtility.Dispose(p, false);
            _payloads.Clear();
        }
        static void MenuShowPayloadFloatForm(Win.MenuItem menuItem)
        {
            ((Payload)menuItem.Data).ShowFloatForm();
        }
        static void MenuHidePayloadFloatForm(Win.MenuItem menuItem)
        {
            ((Payload)menuItem.Data).HideFloatForm();
        }
    }
}
