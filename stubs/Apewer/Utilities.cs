// Stands in for the Apewer library: the utility classes and Class<T>, written from BraviRio's calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Apewer
{

    /// <summary>引用类型的值容器。</summary>
    public class Class<T>
    {
        public T Value { get; set; }

        public Class(T value = default(T))
        {
            Value = value;
        }
    }

    public static class StorageUtility
    {

        public static string CombinePath(params string[] names) => Path.Combine(names);

        public static bool FileExists(string path) => !string.IsNullOrEmpty(path) && File.Exists(path);

        /// <summary>读取文件；文件不存在或无法读取时返回空数组。</summary>
        public static byte[] ReadFile(string path)
        {
            try { return File.ReadAllBytes(path); }
            catch { return new byte[0]; }
        }

        public static bool WriteFile(string path, byte[] bytes) => WriteFile(path, false, bytes);

        /// <param name="bom">在内容前写入 UTF-8 BOM。</param>
        public static bool WriteFile(string path, bool bom, byte[] bytes)
        {
            try
            {
                var directory = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var preamble = bom ? Encoding.UTF8.GetPreamble() : new byte[0];
                File.WriteAllBytes(path, preamble.Concat(bytes ?? new byte[0]).ToArray());
                return true;
            }
            catch (Exception ex)
            {
                Logger.Write("StorageUtility", "WriteFile", path, ex.Message);
                return false;
            }
        }

        /// <summary>只读打开，允许其它进程同时读写；调用者只以只读方式打开。</summary>
        public static Stream OpenFile(string path, bool readOnly)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        }

    }

    public static class RuntimeUtility
    {

        /// <summary>程序所在的目录。</summary>
        public static string ApplicationPath => AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        /// <summary>入口程序集的路径；没有入口程序集时（例如测试宿主）为进程的主模块。</summary>
        public static string ExecutablePath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule.FileName;

        public static void Sleep(int milliseconds) => Thread.Sleep(milliseconds);

        /// <summary>在后台线程执行；异常写入日志。</summary>
        public static Thread InBackground(Action action)
        {
            var thread = new Thread(() =>
            {
                try { action?.Invoke(); }
                catch (ThreadAbortException) { }
                catch (Exception ex) { Logger.Write("RuntimeUtility", "InBackground", ex.GetType().Name, ex.Message); }
            });
            thread.IsBackground = true;
            thread.Start();
            return thread;
        }

        /// <summary>释放对象；调用者不要求先刷新。</summary>
        public static void Dispose(object target, bool flush)
        {
            (target as IDisposable)?.Dispose();
        }

        /// <param name="publicOnly">只取公开的类型。</param>
        public static Type[] GetTypes(Assembly assembly, bool publicOnly)
        {
            if (assembly == null) return new Type[0];
            return publicOnly ? assembly.GetExportedTypes() : assembly.GetTypes();
        }

        public static void Exit() => Environment.Exit(0);

        /// <summary>当前程序域中已加载程序集的全部类型。</summary>
        internal static IEnumerable<Type> LoadedTypes()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic) continue;
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(x => x != null).ToArray(); }
                foreach (var type in types) yield return type;
            }
        }

    }

    public static class CollectionUtility
    {

        public static T Find<T>(IEnumerable<T> items, Func<T, bool> predicate) => items == null ? default(T) : items.FirstOrDefault(predicate);

        public static T[] FindAll<T>(IEnumerable<T> items, Func<T, bool> predicate) => items == null ? new T[0] : items.Where(predicate).ToArray();

        public static TResult[] Map<T, TResult>(IEnumerable<T> items, Func<T, TResult> selector) => items == null ? new TResult[0] : items.Select(selector).ToArray();

    }

    public static class WindowsUtility
    {

        /// <summary>用系统关联的程序打开网址或文件；失败写入日志。</summary>
        /// <remarks>Mono 在 Unix 上的 ShellExecute 打不开网址，交给桌面的 xdg-open（Debian 的 xdg-utils）。</remarks>
        public static Process StartProcess(string target)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix) return Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false });
                return Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Logger.Write("WindowsUtility", "StartProcess", target, ex.Message);
                return null;
            }
        }

    }

}
