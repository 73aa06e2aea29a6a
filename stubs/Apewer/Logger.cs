// Stands in for the Apewer library: Logger, written from BraviRio's calls.
using System;
using System.IO;
using System.Linq;

namespace Apewer
{

    /// <summary>日志：每次写入一行带时间的文本，到控制台和（启用后的）日志文件。</summary>
    public class Logger
    {

        static readonly object _lock = new object();

        public static Logger Default { get; } = new Logger();

        string _directory;

        /// <summary>在程序目录的 Logs 文件夹中按日期写日志文件。</summary>
        public void UseFile()
        {
            _directory = Path.Combine(RuntimeUtility.ApplicationPath, "Logs");
        }

        public static void Write(params object[] content)
        {
            var parts = (content ?? new object[0]).Select(x => x == null ? "" : x.ToString());
            var line = DateTime.Now.Lucid() + " " + string.Join(" | ", parts);
            lock (_lock)
            {
                Console.WriteLine(line);
                var directory = Default._directory;
                if (directory == null) return;
                try
                {
                    Directory.CreateDirectory(directory);
                    File.AppendAllText(Path.Combine(directory, DateTime.Now.ToString("yyyy-MM-dd") + ".log"), line + Environment.NewLine);
                }
                catch { }
            }
        }

    }

}
