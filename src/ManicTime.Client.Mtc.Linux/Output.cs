/*
 * A static fan-out that forwards every write and buffer call to each registered IOutput in list
 * order. The list starts empty, so calls made before Program adds outputs reach nothing.
 */
using System.Collections.Generic;
using ManicTime.Client.Mtc.Linux.Outputs;

namespace ManicTime.Client.Mtc.Linux
{
    public static class Output
    {
        /// <summary>
        /// Callers add outputs to this list directly, and an addition takes effect from the next
        /// call onward.
        /// </summary>
        public static List<IOutput> Outs { get; private set; }

        static Output()
        {
            Outs = new List<IOutput>();
        }

        public static void WriteLine()
        {
            WriteLine("");
        }

        public static void WriteLine(string format, params object[] args)
        {
            EachOutput(o => o.WriteLine(format, args));
        }

        public static void StartBuffer()
        {
            EachOutput(o => o.StartBuffer());
        }

        public static void FlushBuffer()
        {
            EachOutput(o => o.FlushBuffer());
        }

        public static void SetConsoleMode(bool consoleMode)
        {
            EachOutput(o => o.SetConsoleMode(consoleMode));
        }

        private static void EachOutput(System.Action<IOutput> action)
        {
            foreach (var o in Outs)
            {
                action(o);
            }
        }
    }
}
