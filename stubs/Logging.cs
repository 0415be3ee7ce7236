// Stand-in for the host's shared library: the application log.
using System;
using System.IO;

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Writes timestamped lines to the writer the host joins to it; before that they go nowhere.
    /// </summary>
    public static class ApplicationLog
    {
        public static Action<string> Writer { get; set; }

        public static void WriteInfo(string format, params object[] args) => Write("INFO", args.Length == 0 ? format : string.Format(format, args));

        public static void WriteDebug(string message) => Write("DEBUG", message);

        public static void WriteDebug(Exception ex) => Write("DEBUG", ex.ToString());

        public static void WriteError(Exception ex) => Write("ERROR", ex.ToString());

        private static void Write(string level, string message) => Writer?.Invoke($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}");
    }
}

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// Appends each line to the log file, creating its folder first.
    /// </summary>
    public class FileLoggerWriter
    {
        public FileLoggerWriter(string path)
        {
            Path = path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
        }

        public string Path { get; }

        public void WriteLine(string line)
        {
            lock (this)
                File.AppendAllText(Path, line + Environment.NewLine);
        }
    }
}
