// Stands in for the Apewer library: CronAttribute, written from BraviRio's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Apewer
{

    /// <summary>
    /// 标记一个类为后台任务：Start 在后台线程中构造它（构造函数即任务本身）；构造函数返回或抛出异常且未中断时，
    /// 间隔指定的秒数后再次构造。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class CronAttribute : Attribute
    {

        static readonly Dictionary<Type, Thread> _threads = new Dictionary<Type, Thread>();
        static volatile bool _breaking = false;

        /// <summary>两次构造之间的间隔，单位为秒。</summary>
        public int Interval { get; }

        public CronAttribute(int interval)
        {
            Interval = interval;
        }

        /// <summary>正在中断所有任务。</summary>
        public static bool Breaking => _breaking;

        /// <summary>启动程序中所有标记的类；已在运行的不再启动。</summary>
        public static void Start()
        {
            lock (_threads)
            {
                _breaking = false;
                foreach (var type in RuntimeUtility.LoadedTypes())
                {
                    var attribute = type.GetCustomAttributes(typeof(CronAttribute), false).FirstOrDefault() as CronAttribute;
                    if (attribute == null || type.IsAbstract) continue;
                    Thread running;
                    if (_threads.TryGetValue(type, out running) && running.IsAlive) continue;
                    _threads[type] = RuntimeUtility.InBackground(() => Loop(type, attribute.Interval));
                }
            }
        }

        static void Loop(Type type, int interval)
        {
            while (!_breaking)
            {
                try { Activator.CreateInstance(type); }
                catch (Exception ex) { Logger.Write("Cron", type.Name, (ex.InnerException ?? ex).Message); }
                for (var waited = 0; waited < interval * 1000 && !_breaking; waited += 100) Thread.Sleep(100);
            }
        }

        /// <summary>中断所有任务，最多等待指定的毫秒数。</summary>
        public static void Break(int milliseconds)
        {
            _breaking = true;
            Thread[] threads;
            lock (_threads) threads = _threads.Values.ToArray();
            var deadline = DateTime.Now.AddMilliseconds(milliseconds);
            foreach (var thread in threads)
            {
                var left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                if (left > 0) thread.Join(left);
            }
        }

    }

}
