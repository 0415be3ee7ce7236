// Stand-in for the host's shared library: the application log.
using System;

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
