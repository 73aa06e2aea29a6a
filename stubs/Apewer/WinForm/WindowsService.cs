// Stands in for the Apewer library: Apewer.WinForm.WindowsService, a ServiceBase that mono-service (or the SCM) hosts.
using System;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace Apewer.WinForm
{

    public class WindowsService : ServiceBase
    {

        Action _start;
        Action _stop;

        /// <summary>在单独的线程中运行服务，并立即返回该服务。</summary>
        public static WindowsService Run(Action start, Action stop)
        {
            var service = new WindowsService { _start = start, _stop = stop };
            service.ServiceName = Assembly.GetEntryAssembly()?.GetName().Name ?? "Service";
            new Thread(() => ServiceBase.Run(service)).Start();
            return service;
        }

        protected override void OnStart(string[] args)
        {
            Logger.Write("WindowsService", ServiceName, "Start");
            _start?.Invoke();
        }

        protected override void OnStop()
        {
            Logger.Write("WindowsService", ServiceName, "Stop");
            _stop?.Invoke();
        }

    }

}
